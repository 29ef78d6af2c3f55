/*
 * Tests drive the web program's pages through WebApp as a browser would and check both the
 * responses and the database behind them. Each test builds its own WebApp, which clears users and
 * devices, and tests in this assembly run one at a time. Most actions answer with a short status
 * text such as "Success", and redirects are checked with Location, so a redirect to the login page
 * means the action was refused. Tests that change shared settings, plug-ins or files save the old
 * values first and put them back in finally blocks. AccountRulesTests calls the e-mail and
 * password helpers directly, without the web host.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BaCSharp;
using Express_Core.Models;
using Express_Core_Interfaces;
using Xunit;

namespace Express_Core.Tests
{
    /// <summary>
    /// The start, account, settings and plug-in pages, used through the in-process host as a person uses them in a browser.
    /// </summary>
    public class WebPagesTests
    {
        /// <summary>
        /// Fails the test unless the status is 302, then returns the target as sent, so a relative
        /// "Index" stays "Index".
        /// </summary>
        private static string Location(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return response.Headers.Location.OriginalString;
        }

        /// <summary>
        /// A fresh host with the first admin created and its cookie stored.
        /// </summary>
        private static async Task<WebApp> SignedIn()
        {
            var app = new WebApp();
            await app.SignInAsAdmin();
            return app;
        }

        /// <summary>
        /// Takes the first hidden id field on the settings page, which the tests use as the
        /// signed-in user's id; the result is an empty string when the page has no such field.
        /// </summary>
        private static async Task<string> IdOnSettingsPage(WebApp app)
        {
            return Regex.Match(await app.GetString("/Account/Settings"), "name=\"id\" value=\"(\\d+)\"").Groups[1].Value;
        }

        /// <summary>
        /// The first-admin link sent as a GET with the credentials in the query string,
        /// url-encoded.
        /// </summary>
        private static string FirstAdminUrl(string email, string password)
        {
            return "/Account/CreateUserProfile?email=" + WebUtility.UrlEncode(email) + "&password=" + WebUtility.UrlEncode(password);
        }

        [Fact]
        public async Task ProgramStartsAndShowsLoginPrivacyAndErrorPages()
        {
            using var app = new WebApp();
            Assert.Equal("Active", await app.GetString("/Home/ExpressCoreActive"));
            // Not signed in, so the root page redirects to the login page.
            Assert.Contains("/Account/Login", Location(await app.Client.GetAsync("/")));
            string login = await app.GetString("/Account/Login");
            Assert.Contains("name=\"password\"", login);
            // No users exist yet, so the login page offers to create the first administrator.
            Assert.Contains("Create the first administrator", login);
            Assert.Contains("<h1>Privacy</h1>", await app.GetString("/Home/Privacy"));
            Assert.Contains("Request ID", await app.GetString("/Home/Error"));
        }

        [Fact]
        public async Task FirstAdminIsCreatedOnlyOnceAndOnlyWithValidInput()
        {
            using var app = new WebApp();
            // Bad input is rejected before any user exists, so these calls do not use up the
            // one-time creation.
            Assert.Equal("Invalid email", await app.GetString(FirstAdminUrl("not-an-email", WebApp.AdminPassword)));
            // "short7!" is seven characters, one below the minimum.
            Assert.Equal("Password must be at least 8 characters.", await app.GetString(FirstAdminUrl(WebApp.AdminEmail, "short7!")));
            Assert.Equal("Success", await app.GetString(FirstAdminUrl(WebApp.AdminEmail, WebApp.AdminPassword)));
            // Once any user exists, the link refuses even a valid new address.
            Assert.Equal("Initial user already created", await app.GetString(FirstAdminUrl("second@example.com", WebApp.AdminPassword)));
            Assert.True(UserProfile.FindEmail(WebApp.AdminEmail).IsAdmin);
        }

        [Fact]
        public async Task LoginChecksThePasswordAndLogoutLocksProtectedPages()
        {
            using var app = new WebApp();
            await app.GetString(FirstAdminUrl(WebApp.AdminEmail, WebApp.AdminPassword));
            // A wrong password leaves no sign-in cookie, as the redirect on the next line shows.
            Assert.Equal("Login failed", await app.PostString("/Account/Login", "email", WebApp.AdminEmail, "password", "wrong-password"));
            Assert.Contains("/Account/Login", Location(await app.Client.GetAsync("/Account/UserList")));
            Assert.Equal("Success", await app.PostString("/Account/Login", "email", WebApp.AdminEmail, "password", WebApp.AdminPassword));
            Assert.Contains(WebApp.AdminEmail, await app.GetString("/Account/UserList"));
            // Logout itself redirects to login, and afterwards protected pages redirect there
            // again.
            Assert.Contains("/Account/Login", Location(await app.Client.GetAsync("/Account/Logout")));
            Assert.Contains("/Account/Login", Location(await app.Client.GetAsync("/Settings/SQLQuery")));
        }

        [Fact]
        public async Task UsersAreCreatedEditedAndDeleted()
        {
            using var app = await SignedIn();
            // Posted by the signed-in admin, so isadmin is applied.
            Assert.Equal("Success", await app.PostString("/Account/CreateUserProfile", "email", "bob@example.com", "password", "bobpassword1", "isadmin", "true"));
            // Upper case in the address still counts as the same e-mail, so the lookup ignores
            // case.
            Assert.Equal("Email already registered", await app.PostString("/Account/CreateUserProfile", "email", "BOB@example.com", "password", "x", "isadmin", "true"));
            Assert.Contains("bob@example.com", await app.GetString("/Account/UserList"));
            Assert.True(string.IsNullOrEmpty(UserProfile.FindEmail("bob@example.com").Password), "a new user's password is stored only hashed");
            string id = UserProfile.FindEmail("bob@example.com").UserID.ToString();
            // The e-mail is checked before the passwords, which here are equal but too short.
            Assert.Equal("Invalid email", await app.PostString("/Account/UserEdit", "id", id, "email", "bob", "password1", "a", "password2", "a"));
            Assert.Equal("Passwords don't match", await app.PostString("/Account/UserEdit", "id", id, "email", "bob@example.com", "password1", "a", "password2", "b"));
            // The id stays the same while the e-mail, password and admin flag all change.
            Assert.Equal("Success", await app.PostString("/Account/UserEdit", "id", id, "email", "robert@example.com", "password1", "pw123456", "password2", "pw123456", "isAdmin", "false"));
            var robert = UserProfile.FindEmail("robert@example.com");
            Assert.Equal(id, robert.UserID.ToString());
            Assert.False(robert.IsAdmin);
            // Both password boxes empty keeps the hash set in the step above, which the validation
            // call then confirms.
            Assert.Equal("Success", await app.PostString("/Account/UserEdit", "id", id, "email", "robert@example.com", "password1", "", "password2", ""));
            Assert.True(ExpressUtil.ValidateSecurePassword((int)robert.UserID, "pw123456"), "empty password boxes keep the password");

            // Saved with a plain Password value, bypassing the page, to check that an edit through
            // the page replaces it.
            var plain = new UserProfile { Email = "plain@example.com", Password = "plainpass1" };
            plain.Save();
            Assert.Equal("Success", await app.PostString("/Account/UserEdit", "id", plain.UserID.ToString(), "email", "plain@example.com", "password1", "newpass12", "password2", "newpass12"));
            // LoadByEmailAndPassword returns a profile with UserID long.MinValue when nothing
            // matches, so the old plain password no longer signs in.
            Assert.Equal(long.MinValue, UserProfile.LoadByEmailAndPassword("plain@example.com", "plainpass1").UserID);
            Assert.Equal(plain.UserID, UserProfile.LoadByEmailAndPassword("plain@example.com", "newpass12").UserID);

            // The id is passed in the route, with no form fields.
            Assert.Equal("Success", await app.PostString("/Account/DeleteUserProfile/" + id));
            Assert.DoesNotContain("robert@example.com", await app.GetString("/Account/UserList"));
        }

        [Fact]
        public async Task PasswordsAreChangedAndSetSecurely()
        {
            const string Carol = "carol@example.com";
            using var app = await SignedIn();
            // Created without isadmin, so Carol is an ordinary user.
            await app.PostString("/Account/CreateUserProfile", "email", Carol, "password", "carolpass1");
            // Signing in as Carol replaces the admin's cookie, so later requests act as her.
            Assert.Equal("Success", await app.PostString("/Account/Login", "email", Carol, "password", "carolpass1"));
            string id = await IdOnSettingsPage(app);
            // A confirmation that differs is refused, and the password stays unchanged.
            Assert.Equal("Failed", await app.PostString("/Account/ChangePassword", "id", id, "newpassword", "carolpass2", "confirmpassword", "other"));
            // Success redirects to logout, so the user has to sign in again with the new password.
            Assert.Contains("/Account/Logout", Location(await app.Post("/Account/ChangePassword", "id", id, "newpassword", "carolpass2", "confirmpassword", "carolpass2")));
            await app.Client.GetAsync("/Account/Logout");
            Assert.Equal("Login failed", await app.PostString("/Account/Login", "email", Carol, "password", "carolpass1"));
            Assert.Equal("Success", await app.PostString("/Account/Login", "email", Carol, "password", "carolpass2"));
            // CreateSecurePassword sets the password directly, without a confirmation field.
            Assert.Equal("Success", await app.PostString("/Account/CreateSecurePassword", "id", id, "password", "carolpass3"));
            Assert.Equal("Success", await app.PostString("/Account/Login", "email", Carol, "password", "carolpass3"));
        }

        [Fact]
        public async Task UsersWhoAreNotAdminsChangeOnlyTheirOwnAccount()
        {
            const string Dave = "dave@example.com";
            using var app = await SignedIn();
            // Captured while still signed in as the admin, before switching to Dave.
            string admin = await IdOnSettingsPage(app);
            await app.PostString("/Account/CreateUserProfile", "email", Dave, "password", "davepass1");
            Assert.Equal("Success", await app.PostString("/Account/Login", "email", Dave, "password", "davepass1"));
            string dave = await IdOnSettingsPage(app);

            // Each request below asks for something only an admin, or only the account's owner,
            // may do, and each is refused with its own message.
            Assert.Equal("Failed to create user", await app.PostString("/Account/CreateUserProfile", "email", "eve@example.com", "password", "evepass12", "isadmin", "true"));
            Assert.Equal("Could not edit user", await app.PostString("/Account/UserEdit", "id", admin, "email", "eve@example.com", "password1", "evepass12", "password2", "evepass12"));
            Assert.Equal("Failed to encrypt password", await app.PostString("/Account/CreateSecurePassword", "id", admin, "password", "evepass12"));
            Assert.Equal("Failed", await app.PostString("/Account/ChangePassword", "id", admin, "newpassword", "evepass12", "confirmpassword", "evepass12"));
            Assert.Equal("No User Found", await app.PostString("/Account/SelectSecurityQuestionAndAnswer", "id", admin, "ansID", "0",
                "question1", "1", "question2", "2", "question3", "3", "answer1", "a", "answer2", "b", "answer3", "c"));
            Assert.Equal("Failed to delete user", await app.PostString("/Account/DeleteUserProfile/" + admin));
            Assert.Equal("Failed", await app.PostString("/Settings/SQLQuery", "query", "DELETE FROM `User`"));
            // A one-byte file is enough, since the upload must be refused before the file is
            // looked at.
            var form = new MultipartFormDataContent { { new StringContent("pass"), "certPassword" }, { new ByteArrayContent(new byte[] { 1 }), "file", "x.pfx" } };
            Assert.Contains("Administrators only", await (await app.Client.PostAsync("/Settings/CertUpload", form)).Content.ReadAsStringAsync());
            // Neither the certificate nor its password file was written.
            Assert.False(File.Exists(Path.Combine(ExpressUtil.RootPath, "certificate.pfx")));
            // Only the admin and Dave exist, so neither the create nor the edit above added or
            // replaced a user.
            Assert.Equal(2, UserProfile.LoadAll().Count);
            Assert.Equal(WebApp.AdminEmail, UserProfile.Load(long.Parse(admin)).Email);
            Assert.Equal(long.Parse(admin), UserProfile.LoadByEmailAndPassword(WebApp.AdminEmail, WebApp.AdminPassword).UserID);

            // Dave may edit his own account, but the isAdmin value he sends is ignored.
            Assert.Equal("Success", await app.PostString("/Account/UserEdit", "id", dave, "email", Dave, "password1", "", "password2", "", "isAdmin", "true"));
            Assert.False(UserProfile.Load(long.Parse(dave)).IsAdmin);
        }

        [Fact]
        public async Task SettingsAndPluginsAreNotChangedByVisitorsWhoAreNotSignedIn()
        {
            using var app = new WebApp();
            // Values are read before the posts so the test can show afterwards that nothing
            // changed.
            string host = ConfigData.AppSettings("SMTPHost");
            bool active = Plugin.Load(1).IsActive;
            // Each of the four requests is redirected to login instead of being carried out.
            Assert.Contains("/Account/Login", Location(await app.Post("/Settings/SettingsEdit", "SMTPHost", "evil.example.com")));
            Assert.Contains("/Account/Login", Location(await app.Post("/Plugin/ConfigurePlugin", "PluginID", "1", "Path", "evil.dll")));
            Assert.Contains("/Account/Login", Location(await app.Post("/Plugin/ToggleArchive", "ArchiveIsActive", "false", "CSVArchivePath", "/tmp/evil")));
            // Asks for the opposite of the current state, so a toggle that did happen would be
            // caught.
            Assert.Contains("/Account/Login", Location(await app.Client.GetAsync("/Plugin/TogglePlugin/1?enablePlugin=" + !active)));
            Assert.Equal(host, ConfigData.AppSettings("SMTPHost"));
            Assert.NotEqual("evil.dll", Plugin.Load(1).Path);
            Assert.NotEqual("/tmp/evil", ConfigData.AppSettings("CSVArchivePath"));
            Assert.Equal(active, Plugin.Load(1).IsActive);
        }

        [Fact]
        public async Task SecurityAnswersLetAForgetfulUserSignIn()
        {
            using var app = await SignedIn();
            string id = await IdOnSettingsPage(app);
            // ansID 0 saves new answers for questions 1 to 3 for this user.
            Assert.Equal("Success", await app.PostString("/Account/SelectSecurityQuestionAndAnswer", "id", id, "ansID", "0",
                "question1", "1", "question2", "2", "question3", "3", "answer1", "Rex", "answer2", "Paris", "answer3", "Oak School"));
            await app.Client.GetAsync("/Account/Logout");

            // An unknown address gets a message instead of questions.
            Assert.Contains("No user found", await app.PostString("/Account/ForgotPassword", "email", "nobody@example.com"));
            string questions = await app.PostString("/Account/ForgotPassword", "email", WebApp.AdminEmail);
            // The page shows question 2's text HTML-encoded, with one field per answer named
            // SecurityAnswerID_ plus a number.
            Assert.Contains(WebUtility.HtmlEncode(SecurityQuestion.Load(2).Question), questions);
            Assert.Contains("name=\"SecurityAnswerID_3\"", questions);
            // One wrong answer fails the whole check, even though the other two match when case is
            // ignored.
            Assert.Equal("Incorrect Answers", await app.PostString("/Account/CheckAnswer", "email", WebApp.AdminEmail,
                "SecurityAnswerID_1", "rex", "SecurityAnswerID_2", "London", "SecurityAnswerID_3", "oak school"));
            // Answers are compared ignoring case, so "REX" and "paris" match.
            Assert.Equal("Success", await app.PostString("/Account/CheckAnswer", "email", WebApp.AdminEmail,
                "SecurityAnswerID_1", "REX", "SecurityAnswerID_2", "paris", "SecurityAnswerID_3", "Oak School"));
            // The test signed out above, so reaching Settings with 200 shows that correct answers
            // sign the user in.
            Assert.Equal(HttpStatusCode.OK, (await app.Client.GetAsync("/Account/Settings")).StatusCode);
        }

        [Fact]
        public async Task SmtpAndPluginSettingsAreSaved()
        {
            using var app = await SignedIn();
            // Eight name-value pairs; the last two are the checkboxes.
            string[] form = { "SMTPHost", "smtp.example.com", "SMTPPort", "587", "SMTPUser", "mailer", "SMTPPassword", "secret",
                "SMTPFromName", "Express", "SMTPFromEmail", "express@example.com", "SMTPUseSSL", "true", "EnablePlugins", "true" };
            // Saving redirects to the relative "Index", and the saved host then appears on the
            // settings page.
            Assert.Equal("Index", Location(await app.Post("/Settings/SettingsEdit", form)));
            Assert.Contains("value=\"smtp.example.com\"", await app.GetString("/Settings/Index"));
            Assert.Equal("true", ConfigData.AppSettings("SMTPUseSSL"));
            Assert.Equal("true", ConfigData.AppSettings("EnablePlugins"));
            // The first twelve entries keep six pairs and drop both checkboxes, and absent
            // checkboxes are saved as "false", as a browser leaves unchecked boxes out.
            Assert.Equal("Index", Location(await app.Post("/Settings/SettingsEdit", form[..12])));
            Assert.Equal("false", ConfigData.AppSettings("SMTPUseSSL"));
            Assert.Equal("false", ConfigData.AppSettings("EnablePlugins"));
        }

        [Fact]
        public async Task SqlQueryPageAnswersEachKindOfStatement()
        {
            using var app = await SignedIn();
            Assert.Contains("name=\"query\"", await app.GetString("/Settings/SQLQuery"));
            string table = await app.PostString("/Settings/SQLQuery", "query", "SELECT KeyName, Value FROM ConfigData WHERE KeyName = 'WorkFactor'");
            // A SELECT is answered with an HTML table; WorkFactor's stored value 100000 shows up
            // as a cell.
            Assert.Matches("(?s)<th>KeyName</th>.*<td>100000</td>", table);
            // Pairs of query and expected answer: a no-op update, an empty query, zero rows, an
            // unknown table and a syntax error.
            string[] cases =
            {
                "UPDATE ConfigData SET Value = Value WHERE KeyName = 'WorkFactor'", "Success",
                "", "No query submitted",
                "SELECT * FROM ConfigData WHERE 1 = 0", "No Data Returned",
                "SELECT * FROM NoSuchTable", "Failed. Could not find table.",
                "DELETE FRM ConfigData", "Failed",
            };
            // Steps by two so that i is always a query and i + 1 its expected answer.
            for (int i = 0; i < cases.Length; i += 2)
                Assert.Equal(cases[i + 1], await app.PostString("/Settings/SQLQuery", "query", cases[i]));
        }

        [Fact]
        public async Task CertificateUploadWritesTheCertificateFiles()
        {
            using var app = await SignedIn();
            // Both files go in the program's root folder, and the finally block deletes them
            // afterwards.
            string pfx = Path.Combine(ExpressUtil.RootPath, "certificate.pfx");
            string json = Path.Combine(ExpressUtil.RootPath, "certificate.json");
            // Stops before the upload if the files already exist, so that the finally block cannot
            // delete them.
            Assert.False(File.Exists(pfx) || File.Exists(json), "a certificate is already there");
            try
            {
                // A post with neither field reports both missing fields on the same page.
                string refused = await app.PostString("/Settings/CertUpload");
                Assert.Contains("File required", refused);
                Assert.Contains("Password required", refused);

                var form = new MultipartFormDataContent();
                // The password contains quotes, to check how they are escaped in the JSON file.
                form.Add(new StringContent("pfx \"pass\""), "certPassword");
                form.Add(new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "mine.pfx");
                string page = await (await app.Client.PostAsync("/Settings/CertUpload", form)).Content.ReadAsStringAsync();
                Assert.Contains("Success! Restart the application", page);
                // The uploaded bytes are written as they are, without checking them as a
                // certificate.
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(pfx));
                // The quotes come out escaped, so pfx "pass" is stored as "pfx \"pass\"".
                Assert.Contains("\"password\": \"pfx \\\"pass\\\"\"", File.ReadAllText(json));
            }
            finally
            {
                File.Delete(pfx);
                File.Delete(json);
            }
        }

        [Fact]
        public async Task PluginsAreEditedToggledAndArchiveSettingsSaved()
        {
            using var app = await SignedIn();
            // Loaded before any change so the finally block can save it back.
            Plugin original = Plugin.Load(1);
            try
            {
                Assert.Contains("href=\"/Plugin/Edit/1\"", await app.GetString("/Plugin/Index"));
                Assert.Contains("name=\"PluginID\" value=\"1\"", await app.GetString("/Plugin/Edit/1"));
                // Location fails the test unless saving redirected.
                Location(await app.Post("/Plugin/ConfigurePlugin", "PluginID", "1", "Name", "BACnet renamed", "Class", original.Class,
                    "Path", original.Path, "Url", original.Url, "Svg", ""));
                Assert.Equal("BACnet renamed", Plugin.Load(1).Name);
                // With plug-ins enabled and a sensor loader set, saving plug-in 1 with its
                // original values loads it, which sets BacnetActivity.Device.
                ConfigData.SetAppSettings("EnablePlugins", "true");
                PluginHelper.Instance.LoadSensorMethod = Sensor.LoadAllForPlugin;
                Location(await app.Post("/Plugin/ConfigurePlugin", "PluginID", "1", "Name", original.Name, "Class", original.Class, "Path", original.Path, "Url", original.Url, "Svg", ""));
                Assert.NotNull(BacnetActivity.Device);
                // An unknown id gives a server error and leaves the loaded plug-in in place.
                Assert.Equal(HttpStatusCode.InternalServerError, (await app.Post("/Plugin/ConfigurePlugin", "PluginID", "999", "Name", "none")).StatusCode);
                Assert.NotNull(BacnetActivity.Device);
                // A request for a resources assembly gets null from the resolve handler.
                Assert.Null(Plugin.Plugin_AssemblyResolve(null, new ResolveEventArgs("Express_Core.resources, Culture=fr")));
                Assert.Equal("Success", await app.GetString("/Plugin/TogglePlugin/1?enablePlugin=false"));
                Assert.False(Plugin.Load(1).IsActive);

                ConfigData.SetAppSettings("CSVArchivePath", "");
                Assert.Contains("name=\"CSVArchivePath\"", await app.GetString("/Plugin/ArchiveEdit"));
                // Turning the archive on with an empty path fails.
                Assert.Equal("Failed", await app.PostString("/Plugin/ToggleArchive", "ArchiveIsActive", "true", "CSVArchivePath", ""));
                Assert.Equal("Success", await app.PostString("/Plugin/ToggleArchive", "ArchiveIsActive", "true", "CSVArchivePath", "/tmp/csv"));
                Assert.Equal("True", ConfigData.AppSettings("CSVArchiveEnabled"));
                // With no ArchiveIsActive field the archive is turned off, and "False" is stored.
                Assert.Equal("Success", await app.PostString("/Plugin/ToggleArchive", "CSVArchivePath", ""));
                Assert.Equal("False", ConfigData.AppSettings("CSVArchiveEnabled"));
            }
            finally
            {
                // Stops the plug-in loaded above before the settings and the original row are put
                // back.
                Plugin.StopPlugins();
                ConfigData.SetAppSettings("EnablePlugins", "false");
                original.Save();
                ConfigData.SetAppSettings("CSVArchivePath", "");
            }
        }

        [Fact]
        public async Task PluginPageStoredInTheDatabaseIsServed()
        {
            using var app = await SignedIn();
            // The content is Razor, so seeing 42 instead of the @ expression proves the page was
            // compiled and not sent as text.
            var view = new PluginView { PluginID = 1, Location = "/Views/Plugin/TestPage.cshtml", Content = "<p>Plug-in page @(40 + 2)</p>",
                LastModified = DateTime.UtcNow.AddMinutes(-1), LastRequested = DateTime.UtcNow };
            view.Save();
            // The cached view list is dropped so that the new row is found, and again in the
            // finally block so that the deleted row is no longer served.
            TimedCache.RemoveObject("PluginViews");
            try
            {
                Assert.Contains("<p>Plug-in page 42</p>", await app.GetString("/Plugin/Pages/TestPage"));
            }
            finally
            {
                view.Delete();
                TimedCache.RemoveObject("PluginViews");
            }
        }

        [Fact]
        public async Task BacnetFlagsAreShownAndSaved()
        {
            using var app = await SignedIn();
            Assert.Contains("name=\"SignalStrength\"", await app.GetString("/BACnet/Index"));
            try
            {
                // "true" and "on" are both read as checked and both stored as "True"; the redirect
                // goes to the relative "Index".
                Assert.Equal("Index", Location(await app.Post("/BACnet/ConfigEdit", "BatteryLevel", "true", "State", "on")));
                Assert.Equal("True", BACnetConfig.FindValue("BatteryLevel"));
                Assert.Equal("True", BACnetConfig.FindValue("State"));
                Assert.Contains("name=\"BatteryLevel\" value=\"true\" checked", await app.GetString("/BACnet/Index"));
            }
            finally
            {
                // An empty post leaves every box unchecked, which the check below confirms for
                // BatteryLevel.
                await app.Post("/BACnet/ConfigEdit");
            }
            Assert.Equal("False", BACnetConfig.FindValue("BatteryLevel"));
        }

        [Fact]
        public async Task ActivationPageRefusesKeysTheLicenceServerCannotConfirm()
        {
            using var app = await SignedIn();
            // Even when signed in, Home/Index redirects to login unless the request comes from the
            // settings page.
            Assert.Contains("/Account/Login", Location(await app.Client.GetAsync("/Home/Index")));
            var fromSettings = new HttpRequestMessage(HttpMethod.Get, "/Home/Index");
            // With the settings page as referrer, the activation form is shown.
            fromSettings.Headers.Referrer = new Uri(app.Server.BaseAddress, "/Settings/Index");
            Assert.Contains("name=\"ActivationKey\"", await (await app.Client.SendAsync(fromSettings)).Content.ReadAsStringAsync());

            // A key that the licence server does not confirm is refused.
            Assert.Contains("Invalid Activation Key", await app.PostString("/Home/Index", "ActivationKey", "ABCD-1234"));
            // Text that is not base64 fails manual activation, and afterwards no sensors are
            // allowed.
            Assert.Contains("Manual activation failed", await app.PostString("/Home/Index", "ActivationKey", "ABCD-1234", "ManualActivation", "not base64!"));
            Assert.Equal(0, ExpressUtil.MaxSensors());
        }
    }

    /// <summary>The e-mail and password rules the account pages rest on.</summary>
    public class AccountRulesTests
    {
        [Fact]
        public void OnlyPlainAddressesAreValidEmails()
        {
            // Only a bare address passes; a display name in front, a missing domain or null each
            // fail.
            Assert.True(UserProfile.IsValidEmail("someone@example.com"));
            Assert.False(UserProfile.IsValidEmail("Someone <someone@example.com>"));
            Assert.False(UserProfile.IsValidEmail("someone"));
            Assert.False(UserProfile.IsValidEmail(null));
        }

        [Fact]
        public void SecurePasswordMatchesOnlyItsOwnHash()
        {
            TestDb.ClearDevices();
            // The user has its own salt and work factor, and the hash is built with them before
            // saving.
            var user = new UserProfile { Email = "hash@example.com", Salt = ExpressUtil.GenerateSalt(), WorkFactor = 1000, IsAdmin = false };
            user.SaltedPassword = ExpressUtil.GenerateHash("right password", user.Salt, user.WorkFactor);
            user.Save();
            Assert.True(ExpressUtil.ValidateSecurePassword((int)user.UserID, "right password"));
            // The match is case-sensitive, and a different user id does not match the same
            // password.
            Assert.False(ExpressUtil.ValidateSecurePassword((int)user.UserID, "Right password"));
            Assert.False(ExpressUtil.ValidateSecurePassword((int)user.UserID + 1, "right password"));
            Assert.Equal(user.UserID, UserProfile.LoadByEmailAndPassword("hash@example.com", "right password").UserID);
            // The sign-in principal built from the saved profile carries no Password claim.
            Assert.Null(UserProfile.CreatePrincipal(UserProfile.Load(user.UserID)).FindFirst("Password"));
        }
    }
}
