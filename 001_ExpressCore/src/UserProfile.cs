/*
 * Maps a User row and builds the claims principal used for cookie sign-in. Users are looked up by
 * email through the List property, which reloads all users on each access and compares emails
 * case-insensitively. A failed lookup returns a new, unsaved profile rather than null. Sign-in
 * checks either a salted hash through ExpressUtil or a stored plain password. Recipient lists are
 * kept as emails joined by '|', and each email is decoded back to a profile through FindEmail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Security.Claims;

using RedefineImpossible;

namespace Express_Core
{
	/// <summary>
	/// Provides membership services to the project.
	/// </summary>
	[DBClass("User")]

	public class UserProfile : BaseDBObject
	{
		[DBProp("UserID", IsPrimaryKey = true, AllowNull = false)]
		public long UserID { get; set; } = long.MinValue;

		[DBProp("Email", AllowNull = false, MaxLength = 255)]
		public string Email { get; set; } = string.Empty;

		[DBProp("Password", AllowNull = false, MaxLength = 255)]
		[System.ComponentModel.DataAnnotations.DataType(System.ComponentModel.DataAnnotations.DataType.Password)]
		public string Password { get; set; }
		[DBProp("IsAdmin")]
		public bool IsAdmin { get; set; }
		private byte[] _Salt;
		[DBProp("Salt", AllowNull = false, MaxLength = 25)]
		public byte[] Salt
		{
			get { return _Salt; }
			set { _Salt = value; }
		}

		private byte[] _SaltedPassword;
		[DBProp("SaltedPassword", AllowNull = false, MaxLength = 255)]
		public byte[] SaltedPassword
		{
			get { return _SaltedPassword; }
			set { _SaltedPassword = value; }
		}

		private int _WorkFactor = 0;
		[DBProp("WorkFactor", AllowNull = false, DefaultValue = 0)]
		public int WorkFactor
		{
			get { return _WorkFactor; }
			set { _WorkFactor = value; }
		}

		public string ReturnUrl { get; set; }

		/// <summary>
		/// Claims carry UserID, Email and Admin as strings, with Admin as "True" or "False"; giving
		/// the identity the "Cookies" authentication type makes it count as authenticated.
		/// </summary>
		public static ClaimsPrincipal CreatePrincipal(UserProfile user)
		{
			List<Claim> claims = new List<Claim>()
			{
				new Claim("UserID", user.UserID.ToString()),
				new Claim("Email", user.Email),
				new Claim("Admin", user.IsAdmin.ToString())
			};

			ClaimsPrincipal principal = new ClaimsPrincipal();
			principal.AddIdentity(new ClaimsIdentity(claims, "Cookies"));

			return principal;
		}

		public static UserProfile Load(long ID)
		{
			return Load<UserProfile>(ID);
		}

		public static List<UserProfile> LoadAll()
		{
			return LoadAll<UserProfile>();
		}

		private static List<UserProfile> List
		{
			get
			{
				return LoadAll();
			}
		}

		public override void Save()
		{
			// FindEmail never returns null; with no stored match it returns a new profile carrying
			// only the email.
			UserProfile user = UserProfile.FindEmail(this.Email);

			if (this.PrimaryKeyValue != user.PrimaryKeyValue)
			{
				List.Add(this);
			}

			base.Save();
		}

		public override void Delete()
		{
			base.Delete();
		}

		public static UserProfile FindEmail(string email)
		{
			// ToLower on both sides makes the match case-insensitive; if several users share an
			// email, the first one found is used.
			UserProfile user = List.Where(cd => cd.Email.ToLower() == email.ToLower()).FirstOrDefault();

			if (user == null)
			{
				user = new UserProfile();
				user.Email = email;
			}

			return user;
		}

		public static UserProfile LoadByEmailAndPassword(string email, string password)
		{
			UserProfile user = List.Where(cd => cd.Email.ToLower() == email.ToLower()).FirstOrDefault();

			// A password still stored in plain text (from before hashing) is compared as it is; otherwise the salted hash is checked.
			if (user != null && (string.IsNullOrEmpty(user.Password) ? ExpressUtil.ValidateSecurePassword(user.UserID.ToInt(), password) : user.Password == password))
			{
				return user;
			}
			else
			{
				// A failed sign-in returns a new profile, so callers check its UserID (still
				// long.MinValue) rather than testing for null.
				user = new UserProfile();
				return user;
			}
		}

		public static bool IsValidEmail(string email)
		{
			try
			{
				MailAddress mail = new MailAddress(email);
				return mail.Address == email;
			}
			catch
			{
				return false;
			}
		}

		public static List<UserProfile> DecodeRecipientList(string recipientlist)
        {
			List<UserProfile> UserList = new List<UserProfile>();

			// StringSplitOptions.None keeps empty entries, so an empty string gives one new
			// profile with an empty email; emails with no stored user also give new unsaved
			// profiles.
			string[] emails = recipientlist.Split("|", StringSplitOptions.None);

			foreach (var email in emails)
            {
				UserList.Add(UserProfile.FindEmail(email));
            }
			return UserList;
        }

		public static string EncodeRecipientList(List<UserProfile> userList)
		{
			string result = string.Empty;
			foreach (UserProfile x in userList)
			{
				if (x != userList.LastOrDefault())
				{
					result = result + x.Email + "|";
				}
				else
					result += x.Email;
			}

			return result;
		}
	}
}
