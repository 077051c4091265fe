/*
 * These tests cover account handling in the storage layer against the server object reached
 * through standIn.Cop: registration, sign-in and its LoginComplete event, offline sign-in from
 * saved logins, remembered and shared credentials, password changes and logout. xUnit makes a new
 * instance of the class for each test, and every instance shares the StandIn fixture of the
 * "storage" collection. Most tests start from standIn.SignIn, which returns the email of an
 * account it leaves signed in. They then compare storage.CurrentUser with the server's record from
 * Cop.FindUser, so that ID and token must agree on both sides.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace IxdaRa.Tests
{
    /// <summary>
    /// xUnit runs the classes of one collection one after another, not in parallel, which matters
    /// because they all drive the same storage instance.
    /// </summary>
    [Collection("storage")]
    public class AccountTests
    {
        private readonly StandIn standIn;
        private readonly IIxtelinStorage storage;

        public AccountTests(StandIn standIn)
        {
            this.standIn = standIn;
            storage = standIn.Storage;
            // Logging out on construction means each test starts with no signed-in user, whatever
            // the test before it left behind.
            storage.Logout();
        }

        [Fact]
        public void SignInMakesAccountFoundAgainAfterRestart()
        {
            // Ten random hex characters give a fresh address on every run, so registering cannot
            // collide with an account left from an earlier run.
            string email = Guid.NewGuid().ToString("N").Substring(0, 10) + "@Example.com";
            storage.RegisterUser(new RegisterUserRequest { ID = email, Password1 = "pw", Password2 = "pw" });
            IxtelinUser signedIn = null;
            // The handler is attached only around Authenticate and removed straight after, so
            // sign-ins in later tests cannot write into this local.
            LoginComplete handler = user => signedIn = user;
            storage.LoginComplete += handler;
            LoginResponse response = storage.Authenticate(new LoginRequest(email, "pw"));
            storage.LoginComplete -= handler;

            Assert.Equal(LoginStatus.Success, response.Status);
            // Assert.Same requires the event to pass the very object that becomes CurrentUser, not
            // a copy of it.
            Assert.Same(storage.CurrentUser, signedIn);
            Assert.False(storage.CurrentUser.OfflineMode);
            Assert.Equal(standIn.Cop.FindUser(email).ServerID, storage.CurrentUser.ServerID);
            Assert.Equal(standIn.Cop.FindUser(email).Token, storage.CurrentUser.ServerToken);
            string home = storage.CurrentUser.UserAccount.HomeFolder;
            // The account file is named after the last segment of the home folder; a home ending
            // in "abc" gives Accounts/abc.xml under the project folder.
            string accountFile = Path.Combine(storage.ProjectFolder(), "Accounts", Path.GetFileName(home) + ".xml");
            Assert.True(File.Exists(accountFile));

            // Shutdown must release the session on the server, which the next assert checks
            // through a null Token.
            storage.Shutdown();
            Assert.Null(standIn.Cop.FindUser(email).Token);
            // Initializing again acts as a restart, and signing in must then map the same email
            // back to the home folder recorded before.
            storage.Initialize(Storage_Project.Emily);
            storage.Authenticate(new LoginRequest(email, "pw"));
            Assert.Equal(home, storage.CurrentUser.UserAccount.HomeFolder);
        }

        [Fact]
        public void WrongPasswordGivesInvalidDataWithServerCodes()
        {
            string email = standIn.SignIn("right");
            storage.Logout();
            LoginResponse response = storage.Authenticate(new LoginRequest(email, "wrong"));
            Assert.Equal(LoginStatus.InvalidData, response.Status);
            // The server's error codes reach the response unchanged, and a failed sign-in leaves
            // no current user.
            Assert.Contains("4002", response.ErrorCodes);
            Assert.Null(storage.CurrentUser);
        }

        [Fact]
        public void OfflineSignInThenOnlineOnceServerAnswers()
        {
            string email = standIn.SignIn("offline-pw");
            // Saving the login locally gives the offline path a password to check once the server
            // is stopped.
            IxtelinLogins.AddLogin(email, "offline-pw");
            storage.Logout();
            standIn.Cop.Stop();
            try
            {
                // With the server down, a wrong password is still refused against the saved login,
                // and only the saved password succeeds in offline mode.
                Assert.Equal(LoginStatus.InvalidData, storage.Authenticate(new LoginRequest(email, "other")).Status);
                Assert.Equal(LoginStatus.Success, storage.Authenticate(new LoginRequest(email, "offline-pw")).Status);
                Assert.True(storage.CurrentUser.OfflineMode);
                // SwitchToOnlineMode reports NotLoggedIn while the server cannot be reached, and
                // the user stays offline.
                Assert.Equal(LoginStatus.NotLoggedIn, storage.SwitchToOnlineMode());
            }
            finally
            {
                // Restarting in finally keeps the server up for later tests even when an assert
                // above fails.
                standIn.Start();
            }
            // Once the server answers, switching succeeds and the user takes the token the server
            // now holds.
            Assert.Equal(LoginStatus.Success, storage.SwitchToOnlineMode());
            Assert.False(storage.CurrentUser.OfflineMode);
            Assert.Equal(standIn.Cop.FindUser(email).Token, storage.CurrentUser.ServerToken);
        }

        [Fact]
        public void RememberedLoginsStoreEncryptedPasswordsAndSignInAgain()
        {
            string email = standIn.SignIn("remember-me");
            // The true argument turns on staying logged in, which the test later reverses with
            // ResetStayLoggedIn and then restores.
            IxtelinLogins.AddLogin(email, "remember-me", true);
            string file = Path.Combine(storage.WindowsUserFolder("Accounts"), "IxtelinLoginData.xml");
            // The saved login file must not contain the password as plain text.
            Assert.DoesNotContain("remember-me", File.ReadAllText(file));
            // An upper-cased email still matches, so the lookup of saved logins ignores case.
            Assert.True(IxtelinLogins.IsValidLogin(email.ToUpper(), "remember-me"));
            Assert.False(IxtelinLogins.IsValidLogin(email, "forgotten"));
            Assert.Equal("remember-me", IxtelinLogins.FindCredentials(storage.CurrentUser).GetPassword());
            Assert.Equal(email, SavedCredentials.LoadCredentials().UserName);

            storage.Logout();
            // ResetStayLoggedIn turns auto-login off, so TryAutoLogin fails until AddLogin with
            // true turns it on again and signs the same email back in.
            IxtelinLogins.ResetStayLoggedIn();
            Assert.False(IxtelinLogins.AutoLoginEnabled);
            Assert.False(Singleton<MainStorage>.Instance.TryAutoLogin());
            IxtelinLogins.AddLogin(email, "remember-me", true);
            Assert.True(Singleton<MainStorage>.Instance.TryAutoLogin());
            Assert.Equal(email, storage.CurrentUser.EMailAddress);

            IxtelinLogins.ChangePassword(email, "changed");
            Assert.True(IxtelinLogins.IsValidLogin(email, "changed"));
        }

        [Fact]
        public void SharedCredentialsComeFromAnotherProjectsLoginFile()
        {
            // Two sibling project folders are made, one holding a login file that is not XML, and
            // the lookup is expected to get past that file and still find the other one.
            string other = Path.Combine(storage.WindowsUserFolder(), "..", "Core", "Accounts");
            string broken = Path.Combine(storage.WindowsUserFolder(), "..", "Game Booster", "Accounts");
            Directory.CreateDirectory(other);
            Directory.CreateDirectory(broken);
            File.WriteAllText(Path.Combine(broken, "IxtelinLoginData.xml"), "not xml");
            IxtelinLogins logins = new IxtelinLogins
            {
                AllLogins = new List<SavedCredentials> { new SavedCredentials("shared@example.com", "pw") },
                LastLoginAccount = "shared@example.com",
                LastLoginDate = DateTime.Now.AddYears(10)
            };
            using (FileStream stream = File.Create(Path.Combine(other, "IxtelinLoginData.xml")))
                new DataContractSerializer(typeof(IxtelinLogins)).WriteObject(stream, logins);
            try
            {
                SavedCredentials shared = IxtelinLogins.GetSharedCredentials();
                Assert.Equal("shared@example.com", shared.UserName);
                // Only the user name carries over from the shared file, and GetPassword gives an
                // empty string.
                Assert.Equal(string.Empty, shared.GetPassword());
                // After ResetLastLogin, LoadCredentials is expected to fall back to the shared
                // account.
                IxtelinLogins.ResetLastLogin();
                Assert.Equal("shared@example.com", SavedCredentials.LoadCredentials().UserName);
            }
            finally
            {
                // Both files are removed in finally so later tests do not find them.
                File.Delete(Path.Combine(other, "IxtelinLoginData.xml"));
                File.Delete(Path.Combine(broken, "IxtelinLoginData.xml"));
            }
        }

        [Fact]
        public void RegisterRefusesMismatchedOrMissingData()
        {
            string email = Guid.NewGuid().ToString("N") + "@example.com";
            // The test expects code 4102 when the two passwords differ, code 4101 when they are
            // empty, and success when they match, with Nickname stored in the server profile under
            // that key.
            RegisterUserResponse response = storage.RegisterUser(new RegisterUserRequest { ID = email, Password1 = "a", Password2 = "b" });
            Assert.Equal(RegisterUserStatus.InvalidData, response.Status);
            Assert.Contains("4102", response.ErrorCodes);
            response = storage.RegisterUser(new RegisterUserRequest { ID = email, Password1 = "", Password2 = "" });
            Assert.Contains("4101", response.ErrorCodes);
            response = storage.RegisterUser(new RegisterUserRequest { ID = email, Password1 = "a", Password2 = "a", Nickname = "Nick" });
            Assert.Equal(RegisterUserStatus.Success, response.Status);
            Assert.Equal("Nick", standIn.Cop.FindUser(email).Profile["Nickname"]);
        }

        [Fact]
        public void ChangePasswordOnServerAndInRememberedLogin()
        {
            string email = standIn.SignIn("old-pw");
            IxtelinLogins.AddLogin(email, "old-pw");
            // Differing new and confirm passwords are refused with 4102, the same code
            // registration gives for mismatched passwords.
            ChangePasswordResponse refused = storage.CurrentUser.ChangePassword("old-pw", "new-pw", "other-pw");
            Assert.Equal(ChangePasswordStatus.InvalidData, refused.Status);
            Assert.Contains("4102", refused.ErrorCodes);

            // A successful change updates both the server record and the saved login.
            Assert.Equal(ChangePasswordStatus.Success, storage.CurrentUser.ChangePassword("old-pw", "new-pw", "new-pw").Status);
            Assert.Equal("new-pw", standIn.Cop.FindUser(email).Password);
            Assert.True(IxtelinLogins.IsValidLogin(email, "new-pw"));

            // The direct MainStorage path takes the current password, which is now "new-pw" after
            // the change above.
            ChangePasswordResponse direct = Singleton<MainStorage>.Instance.ChangePassword(new ChangePasswordRequest(storage.CurrentUser, "new-pw", "third", "third"));
            Assert.Equal(ChangePasswordStatus.Success, direct.Status);
            Assert.Equal("third", standIn.Cop.FindUser(email).Password);
        }

        [Fact]
        public void LogoutRaisesEventsAndDropsToken()
        {
            string email = standIn.SignIn();
            List<string> events = new List<string>();
            LogoutBegin begin = user => events.Add("begin " + user.EMailAddress);
            LogoutComplete complete = () => events.Add("complete");
            storage.LogoutBegin += begin;
            storage.LogoutComplete += complete;
            storage.Logout();
            storage.LogoutBegin -= begin;
            storage.LogoutComplete -= complete;

            // LogoutBegin fires first with the departing user, then LogoutComplete, and the server
            // drops the token.
            Assert.Equal(new[] { "begin " + email, "complete" }, events);
            Assert.Null(storage.CurrentUser);
            Assert.Null(standIn.Cop.FindUser(email).Token);

            storage.AuthenticateForTest(email, "secret-1");
            // QuickLogout also clears the current user and the server token.
            Singleton<MainStorage>.Instance.QuickLogout();
            Assert.Null(storage.CurrentUser);
            Assert.Null(standIn.Cop.FindUser(email).Token);
        }
    }
}
