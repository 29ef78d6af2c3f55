/*
 * Maps a SecurityQuestion row of an ID and question text, with static loaders for one question by
 * ID and for all questions.
 */
using RedefineImpossible;
using System.Collections.Generic;

namespace Express_Core
{
    [DBClass("SecurityQuestion")]
    public class SecurityQuestion : BaseDBObject
    {
		[DBProp("SecurityQuestionID", IsPrimaryKey = true, AllowNull = false)]
		public long SecurityQuestionID { get; set; } = long.MinValue;

		[DBProp("Question", AllowNull = false, MaxLength = 2000)]
		public string Question { get; set; } = string.Empty;

		public static SecurityQuestion Load(long ID)
		{
			return Load<SecurityQuestion>(ID);
		}

		public static List<SecurityQuestion> LoadAll()
		{
			return LoadAll<SecurityQuestion>();
		}

		/// <summary>
		/// Each access calls LoadAll again and returns a new list every time.
		/// </summary>
		private static List<SecurityQuestion> List
		{
			get
			{
				return LoadAll();
			}
		}
	}
}
