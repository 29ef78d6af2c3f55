/*
 * Manages accounts for an ASP.NET Core MVC app: it creates the first admin, lets admins add users,
 * and handles editing, deleting, password changes, cookie login and logout, and password recovery
 * through security questions. Most write actions read the "Admin" and "UserID" claims from the
 * signed-in cookie principal, so admins can act on any id and other users only on their own. A
 * password is stored as a fresh salt, a work factor from the "WorkFactor" app setting, and the
 * hash ExpressUtil.GenerateHash makes from them. Clearing the plain Password field switches Login
 * from a direct string comparison to ValidateSecurePassword. Results are mostly short plain-text
 * messages, which callers match on, such as "Success".
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Express_Core.Models;
using Express_Core;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Express_Core.Controllers;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration.UserSecrets;
using RedefineImpossible;

namespace Express_Core.Controllers
{
    public class AccountController : Controller
    {
        /// <summary>
        /// Hosting environment handed in through the constructor by dependency injection.
        /// </summary>
        private IWebHostEnvironment _env;

        public AccountController(IWebHostEnvironment env)
        {
            _env = env;
        }

        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// If userprofile has no records create the initial admin user
        /// otherwise report that the initial user already exists.
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns>Json response</returns>
        public ActionResult CreateUserProfile(string email, string password)
        {
            // All profiles are loaded only to count them, because this overload may act only while
            // the store is empty.
            List<UserProfile> users = UserProfile.LoadAll();
            UserProfile newUser = new UserProfile();
            try
            {
                // Once any profile exists, this action only reports that the first user is already
                // created. That keeps it from adding more accounts, even though it carries no
                // [Authorize] attribute.
                if (users.Count <= 0)
                {
                    if (UserProfile.IsValidEmail(email))
                    {
                        newUser.Email = email;
                    }
                    else
                    {
                        return Content("Invalid email");
                    }

                    // Checked after the email, so a request with both a bad email and a short
                    // password reports "Invalid email". A 7-character password is rejected and an
                    // 8-character one is accepted.
                    if (string.IsNullOrEmpty(password) || password.Length < 8)
                    {
                        return Content("Password must be at least 8 characters.");
                    }
                    // Salt, work factor and hash are set together because a later check needs all
                    // three to rebuild the same hash.
                    newUser.Salt = ExpressUtil.GenerateSalt();
                    newUser.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                    newUser.SaltedPassword = ExpressUtil.GenerateHash(password, newUser.Salt, newUser.WorkFactor);
                    // The first account is always an admin, so it can use the claim-gated actions
                    // below to create other users.
                    newUser.IsAdmin = true;
                    newUser.Save();

                    return Content("Success");
                }

                return Content("Initial user already created");
            }
            catch
            {
                return Content("Failed to create user");
            }
        }

        /// <summary>
        /// Create user profile in admins only
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <param name="isadmin"></param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public ActionResult CreateUserProfile(string email, string password, bool isadmin)
        {
            UserProfile newUser = new UserProfile();
            try
            {
                // If the principal has no "Admin" claim, FirstOrDefault returns null and reading
                // Value throws. The catch below turns that into "Failed to create user".
                bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
                if (!Admin)
                {
                    return Content("Failed to create user");
                }
                // The code treats a negative UserID on the result as "no profile with this email".
                // The same object is then filled in and saved as the new user.
                newUser = UserProfile.FindEmail(email);
                if (newUser.UserID < 0)
                {
                    if (UserProfile.IsValidEmail(email))
                    {
                        newUser.Email = email;
                    }
                    else
                    {
                        return Content("Invalid email");
                    }
                    newUser.Salt = ExpressUtil.GenerateSalt();
                    newUser.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                    // This overload does not check password length, unlike the first-user overload
                    // above.
                    newUser.SaltedPassword = ExpressUtil.GenerateHash(password, newUser.Salt, newUser.WorkFactor);
                    newUser.IsAdmin = isadmin;
                    newUser.Save();

                    return Content("Success");
                }

                // A non-negative UserID means the email is already taken, so nothing is saved.
                return Content("Email already registered");
            }
            catch
            {
                return Content("Failed to create user");
            }
        }

        /// <summary>
        /// Delete user by id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public async Task<ActionResult> DeleteUserProfile(long id)
        {
            try
            {
                // An admin may delete any id. Anyone else may delete only the id in their own
                // "UserID" claim, so a non-admin with UserID 7 who asks for id 9 is refused.
                bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
                if (!Admin && id != User.Claims.FirstOrDefault(c => c.Type == "UserID").Value.ToLong())
                {
                    return Content("Failed to delete user");
                }
                UserProfile user = UserProfile.Load(id);
                // If the account being deleted belongs to the caller, the caller's cookie is
                // signed out before the record goes. The redirect returned by Logout is discarded,
                // and the caller still gets "Success".
                var CurrentEmail = User.Claims.FirstOrDefault(c => c.Type == "Email").Value;
                if (user.Email == CurrentEmail)
                {
                    await Logout();
                }
                user.Delete();
            }
            catch
            {
                return Content("Failed to delete user");
            }
            return Content("Success");                 
        }

        /// <summary>
        /// Create an encrypted password for user
        /// </summary>
        /// <param name="id"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public ActionResult CreateSecurePassword(long id, string password)
        {
            try
            {
                // Uses the same rule as the other actions: an admin or the owner of the id.
                bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
                if (!Admin && id != User.Claims.FirstOrDefault(c => c.Type == "UserID").Value.ToLong())
                {
                    return Content("Failed to encrypt password");
                }
                UserProfile user = UserProfile.Load(id);
                user.Salt = ExpressUtil.GenerateSalt();
                user.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                user.SaltedPassword = ExpressUtil.GenerateHash(password, user.Salt, user.WorkFactor);
                // Clearing Password makes Login skip the plain comparison and check the salted
                // hash through ValidateSecurePassword.
                user.Password = null;
                user.Save();
            }
            catch
            {
                return Content("Failed to encrypt password");
            }
            return Content("Success");
        }

        /// <summary>
        /// Changes a users password
        /// </summary>
        /// <param name="id"></param>
        /// <param name="newpassword"></param>
        /// <param name="confirmpassword"></param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public ActionResult ChangePassword(long id, string newpassword, string confirmpassword)
        {
            try
            {
                // A missing claim throws here and is caught below, which returns "Failed".
                bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
                if (!Admin && id != User.Claims.FirstOrDefault(c => c.Type == "UserID").Value.ToLong())
                {
                    return Content("Failed");
                }
                UserProfile user = UserProfile.Load(id);
                // An empty new password, or a confirmation that does not match, skips this block
                // and falls through to the final "Failed".
                if (!string.IsNullOrEmpty(newpassword) && newpassword == confirmpassword)
                {
                    user.Salt = ExpressUtil.GenerateSalt();
                    user.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                    user.SaltedPassword = ExpressUtil.GenerateHash(newpassword, user.Salt, user.WorkFactor);
                    user.Password = null;
                    user.Save();

                    // After a successful change, the request is redirected to Logout, so the user
                    // has to sign in again with the new password.
                    return RedirectToRoute("Default", new { action = "Logout", controller = "Account" });
                }
            }
            catch (Exception)
            {
                return Content("Failed");
            }
            return Content("Failed");
        }

        /// <summary>
        /// Return view for forgot password
        /// requires email only
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult LogOnForgot(string email)
        {
            // The code treats long.MinValue as the UserID of "no profile found".
            UserProfile user = UserProfile.FindEmail(email);
            if (user.UserID == long.MinValue)
            {
                ViewBag.ErrorMessage = "No user found";
                return View("ForgotPassword");
            }

            // The recovery view needs at least one stored answer for the user. With none there is
            // nothing to ask, so the forgot-password view is shown again with an error.
            List<SecurityAnswer> questions = SecurityAnswer.LoadByUserID(user.UserID);
            if (questions.Count == 0)
            {
                ViewBag.ErrorMessage = "No questions found";
                return View("ForgotPassword");
            }

            return View("LogOnForgot", questions);
        }

        /// <summary>
        /// Check security answers and if all is valid login a user
        /// requires email and the SecurityAnswerID_ values
        /// </summary>
        /// <param name="collection"></param>
        /// <returns></returns>
        public async Task<ActionResult> CheckAnswer(IFormCollection collection)
        {
            // The email comes from the form, not from a signed-in user, because this action is
            // part of recovering a login.
            string email = collection["email"].ToString();
            UserProfile user = UserProfile.FindEmail(email);
            List<SecurityAnswer> questions = SecurityAnswer.LoadByUserID(user.UserID);
            // A user with no stored answers, or an unknown email, is refused instead of passing an
            // empty loop and being signed in.
            if (questions.Count == 0)
            {
                return Content("Incorrect Answers");
            }
            foreach (var q in questions)
            {
                // The form field for each question is named "SecurityAnswerID_" plus its question
                // id, so question id 4 is read from "SecurityAnswerID_4". A missing field yields
                // an empty string. The answer is lowercased to match how
                // SelectSecurityQuestionAndAnswer hashed it.
                string answer = collection["SecurityAnswerID_" + q.SecurityQuestionID.ToString()].ToString().ToLower();
                // The hash is rebuilt with the salt and work factor stored with the answer, not
                // the current config value, so answers saved under an older work factor still
                // match.
                var hashedAnswer = ExpressUtil.GenerateHash(answer, q.Salt, q.WorkFactor);
                // The structural comparer matches array hashes by content rather than by
                // reference. The first mismatch ends the check with the same message as the empty
                // case.
                if (!System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(hashedAnswer, q.Answer))
                {
                    return Content("Incorrect Answers");
                }
            }

            // Builds the same principal and cookie sign-in as Login, so a correct set of answers
            // acts like a password login.
            var principal = UserProfile.CreatePrincipal(user);
            await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

            return Content("Success");
        }

        /// <summary>
        /// Create security questions for forgot password
        /// </summary>
        /// <param name="id"></param>
        /// <param name="ansID"></param>
        /// <param name="question1"></param>
        /// <param name="question2"></param>
        /// <param name="question3"></param>
        /// <param name="answer1"></param>
        /// <param name="answer2"></param>
        /// <param name="answer3"></param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public ActionResult SelectSecurityQuestionAndAnswer(long id, long ansID, string question1, string question2, string question3, string answer1, string answer2, string answer3)
        {
            try
            {
                UserProfile user = UserProfile.Load(id);
                // Only the signed-in user's own id is accepted, so admins cannot set questions for
                // others. A missing "UserID" claim throws, and the catch below handles it.
                if (user.UserID == long.MinValue || id != User.Claims.FirstOrDefault(c => c.Type == "UserID").Value.ToLong())
                {
                    return Content("No User Found");
                }

                SecurityAnswer securityAnswer = new SecurityAnswer();
                securityAnswer.UserID = id;
                // SecurityQuestionID is set to ansID here and overwritten a few lines later by
                // question1 parsed as a long. The stored id is the one from question1.
                securityAnswer.SecurityQuestionID = ansID;
                securityAnswer.Salt = ExpressUtil.GenerateSalt();
                securityAnswer.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                securityAnswer.SecurityQuestionID = question1.ToLong();
                // Answers are lowercased before hashing, so "Paris" and "paris" both match later
                // in CheckAnswer.
                securityAnswer.Answer = ExpressUtil.GenerateHash(answer1.ToLower(), securityAnswer.Salt, securityAnswer.WorkFactor);
                securityAnswer.Save();

                // The second and third answers repeat the same steps, each with its own salt, for
                // question2/answer2 and question3/answer3. If one Save throws, the answers saved
                // before it stay stored.
                SecurityAnswer securityAnswerTwo = new SecurityAnswer();
                securityAnswerTwo.UserID = id;
                securityAnswerTwo.SecurityQuestionID = ansID;
                securityAnswerTwo.Salt = ExpressUtil.GenerateSalt();
                securityAnswerTwo.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                securityAnswerTwo.SecurityQuestionID = question2.ToLong();
                securityAnswerTwo.Answer = ExpressUtil.GenerateHash(answer2.ToLower(), securityAnswerTwo.Salt, securityAnswerTwo.WorkFactor);
                securityAnswerTwo.Save();

                SecurityAnswer securityAnswerThree = new SecurityAnswer();
                securityAnswerThree.UserID = id;
                securityAnswerThree.SecurityQuestionID = ansID;
                securityAnswerThree.Salt = ExpressUtil.GenerateSalt();
                securityAnswerThree.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                securityAnswerThree.SecurityQuestionID = question3.ToLong();
                securityAnswerThree.Answer = ExpressUtil.GenerateHash(answer3.ToLower(), securityAnswerThree.Salt, securityAnswerThree.WorkFactor);
                securityAnswerThree.Save();
            }
            catch (Exception)
            {
                return Content("Failed to save selected questions");
            }

            return Content("Success");
        }

        /// <summary>
        /// Return view of forgot password edit
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        [HttpPost]
        public ActionResult ForgotPassword(string email)
        {
            UserProfile user = UserProfile.FindEmail(email);
            // Uses the same lookup and checks as LogOnForgot, but stays on the ForgotPassword view
            // for errors.
            if (user.UserID == long.MinValue)
            {
                ViewBag.ErrorMessage = "No user found";
                return View();
            }

            List<SecurityAnswer> questions = SecurityAnswer.LoadByUserID(user.UserID);
            if (questions.Count == 0)
            {
                ViewBag.ErrorMessage = "No questions found";
                return View();
            }

            // The email is passed to the view so the answer form can post it back as the "email"
            // field that CheckAnswer reads.
            ViewBag.Email = email;
            return View("LogOnForgot", questions);
        }

        /// <summary>
        /// Return view of only forgot password
        /// </summary>
        /// <returns></returns>
        public ActionResult ForgotPassword()
        {
            return View();
        }

        ///<summary>
        /// Returns the loginpage
        ///</summary>
        ///<returns></returns> 
        public ActionResult Login()
        {
            // Login is blocked while the sensor count is above ExpressUtil.MaxSensors(). With a
            // limit of 10, eleven sensors redirect to Home, while ten still show the login page.
            if (Express_Core.Models.Sensor.LoadAll().Count > ExpressUtil.MaxSensors())
            {
                return RedirectToAction("Index", "Home");
            }
            return View();
        }

        /// <summary>
        /// Used to verify the email and password entered and logs a user in if valid
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<ActionResult> Login(string email, string password)
        {
            // The POST repeats the sensor limit, so a direct POST cannot get past the limit that
            // the GET page enforces.
            if (Express_Core.Models.Sensor.LoadAll().Count > ExpressUtil.MaxSensors())
            {
                return RedirectToAction("Index", "Home");
            }
            UserProfile u = UserProfile.FindEmail(email);

            bool validated = false;

            // Accounts that still hold a plain Password are checked by direct string equality.
            // Accounts whose Password was cleared by the password-setting actions are checked
            // against the salted hash by user id.
            if (!string.IsNullOrEmpty(u.Password))
            {
                validated = password == u.Password;
            }
            else
            {
                // UserID is narrowed to an int for ValidateSecurePassword, so it relies on ids
                // fitting in that range.
                validated = ExpressUtil.ValidateSecurePassword(u.UserID.ToInt(), password);
            }

            if (validated)
            {
                // The principal from CreatePrincipal carries the claims that the [Authorize]
                // actions here read, such as "Admin", "UserID" and "Email".
                ViewData["userID"] = u.UserID;
                var principal = UserProfile.CreatePrincipal(u);
                await HttpContext.SignInAsync(CookieAuthenticationDefaults.AuthenticationScheme, principal);

                return Content("Success");
            }

            return Content("Login failed");
        }

        /// <summary>
        /// Used to clear authentication cookies that were initally set when logging on a user
        /// </summary>
        /// <returns></returns>
        public async Task<ActionResult> Logout()
        {
            // Signs out only the cookie scheme that Login and CheckAnswer sign in with, then sends
            // the browser back to the login page.
            await HttpContext.SignOutAsync(CookieAuthenticationDefaults.AuthenticationScheme);
            return RedirectToAction("Login", "Account");
        }

        /// <summary>
        /// Used to load up all of the userprofiles
        /// </summary>
        /// <returns></returns>
        [Authorize]
        public ActionResult UserList()
        {
            // Any signed-in user can load the full list; this action checks no admin claim.
            List<UserProfile> users = UserProfile.LoadAll();
            return View(users);
        }

        /// <summary>
        /// Used to edit the userprofile of a selected account
        /// </summary>
        /// <param name="id"></param>
        /// <param name="email"></param>
        /// <param name="password1"></param>
        /// <param name="password2"></param>
        /// <param name="isAdmin"></param>
        /// <returns></returns>
        [Authorize]
        [HttpPost]
        public ActionResult UserEdit(long id, string email, string password1, string password2, bool? isAdmin)
        {
            try
            {
                // The edit rule is the same: admins may edit any id, and other users only their
                // own.
                bool Admin = User.Claims.FirstOrDefault(c => c.Type == "Admin").Value.ToBool() == true;
                if (!Admin && id != User.Claims.FirstOrDefault(c => c.Type == "UserID").Value.ToLong())
                {
                    return Content("Could not edit user");
                }
                UserProfile user = UserProfile.Load(id);
                // The email is always overwritten, so every edit must post a valid email even when
                // only the password changes.
                if (UserProfile.IsValidEmail(email))
                {
                    user.Email = email;
                }
                else
                {
                    return Content("Invalid email");
                }

                // Two empty password boxes keep the current password.
                if (!string.IsNullOrEmpty(password1) && password1 == password2)
                {
                    user.Salt = ExpressUtil.GenerateSalt();
                    user.WorkFactor = ConfigData.AppSettings("WorkFactor").ToInt();
                    user.SaltedPassword = ExpressUtil.GenerateHash(password1, user.Salt, user.WorkFactor);
                    user.Password = null;
                }
                else if (password1 != password2)
                {
                    return Content("Passwords don't match");
                }

                // The admin flag changes only when the caller is an admin and the field was
                // posted. A non-admin editing their own profile cannot promote themselves, and a
                // null value leaves the flag as it is.
                if (isAdmin != null && Admin)
                {
                    user.IsAdmin = isAdmin.Value;
                }
                user.Save();

                return Content("Success");
            }
            catch
            {
                return Content("Could not edit user");
            }
        }

        /// <summary>
        /// Returns the settings view to any signed-in user.
        /// </summary>
        [Authorize]
        public ActionResult Settings()
        {
            return View();
        }
    }
}
