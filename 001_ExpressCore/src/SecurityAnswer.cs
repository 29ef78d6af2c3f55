/*
 * Maps a SecurityAnswer row that links a user to a security question, storing the answer as bytes
 * alongside a salt and work factor. The related SecurityQuestion is loaded on first access and
 * cached on the instance. A user's answers come through a nested query class that runs its MySQL
 * statement in its constructor and returns at most three rows.
 */
using RedefineImpossible;
using System.Collections.Generic;

namespace Express_Core
{
    [DBClass("SecurityAnswer")]
    public class SecurityAnswer : BaseDBObject
    {
		[DBProp("SecurityAnswerID", IsPrimaryKey = true, AllowNull = false)]
		public long SecurityAnswerID { get; set; } = long.MinValue;

		[DBProp("UserID", AllowNull = false)]
		public long UserID { get; set; } = long.MinValue;

		[DBProp("SecurityQuestionID", AllowNull = false)]
		public long SecurityQuestionID { get; set; } = long.MinValue;

		private byte[] _Salt;

		[DBProp("Salt", AllowNull = false, MaxLength = 25)]
		public byte[] Salt
		{
			get { return _Salt; }
			set { _Salt = value; }
		}

		private byte[] _Answer;

		[DBProp("Answer", AllowNull = false, MaxLength = 255)]
		public byte[] Answer
		{
			get { return _Answer; }
			set { _Answer = value; }
		}

		private int _WorkFactor = 0;

		[DBProp("WorkFactor", AllowNull = false, DefaultValue = 0)]
		public int WorkFactor
		{
			get { return _WorkFactor; }
			set { _WorkFactor = value; }
		}

		private SecurityQuestion _SecurityQuestion = null;

		public SecurityQuestion SecurityQuestion
		{
			// Loaded from SecurityQuestionID on the first read and reused afterwards, so changing
			// SecurityQuestionID later does not refresh it; if Load returns null, each read tries
			// again.
			get
			{
				if (_SecurityQuestion == null)
				{
					_SecurityQuestion = SecurityQuestion.Load(this.SecurityQuestionID);
				}

				return _SecurityQuestion;
			}
		}

		public static SecurityAnswer Load(long ID)
		{
			return Load<SecurityAnswer>(ID);
		}

		public static List<SecurityAnswer> LoadAll()
        {
			return LoadAll<SecurityAnswer>();
        }

		/// <summary>
		/// Calls LoadAll on every access, so each read goes back to the store and returns a new
		/// list.
		/// </summary>
		private static List<SecurityAnswer> List
		{
			get
			{
				return LoadAll();
			}
		}

		/// <summary>
		/// Sorts by SecurityAnswerID descending with LIMIT 3, so the three answers with the highest
		/// IDs come back.
		/// </summary>
		[DBMethod("SecurityAnswer_LoadByUserID")]
		[DBMethodBody(DBMS.MySQL, "SELECT * FROM SecurityAnswer WHERE UserID = @UserID ORDER BY SecurityAnswerID DESC LIMIT 3;")]
		internal class SecurityAnswer_LoadByUserID : BaseDBMethod
		{
			[DBMethodParam("UserID", typeof(long))]
			public long UserID { get; private set; }
			public List<SecurityAnswer> Result { get; private set; }


			public SecurityAnswer_LoadByUserID(long userID)
			{
				UserID = userID;

				Result = Load<SecurityAnswer>(this.ToDataTable());
			}
		}

		public static List<SecurityAnswer> LoadByUserID(long userID)
        {
			return new SecurityAnswer_LoadByUserID(userID).Result;
        }
	}
}
