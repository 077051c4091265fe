/*
 * Runs the storage library once against a COP server, in a fixed order. Storage is initialised and
 * COPManager is given the address before any account call is made. Registration, sign-in, a
 * setting written and read back, the profile and sign-out then follow, each printing its outcome.
 * The setting and profile steps run only once sign-in has set CurrentUser.
 */
using System;
using System.Collections.Specialized;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Storage.COPProtocol;

namespace QuickStart
{
    /// <summary>
    /// Opens storage, points the library at the COP server given as the argument, registers and
    /// signs in a user, writes and reads back a cloud setting, reads the profile and signs out.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: QuickStart.exe http://127.0.0.1:PORT/1/ [email] [password]");
                // Exit code 2 means no server address was given, 1 means sign-in failed, and 0
                // means a full run.
                return 2;
            }
            // Loads the log4net settings from the application configuration file before any
            // library call can log.
            log4net.Config.XmlConfigurator.Configure();
            // Without an e-mail argument, six hex characters of a new GUID make a fresh address,
            // so each such run tries a new account.
            string email = args.Length > 1 ? args[1] : "quick.start." + Guid.NewGuid().ToString("N").Substring(0, 6) + "@example.com";
            string password = args.Length > 2 ? args[2] : "quick-start";

            IIxtelinStorage storage = Singleton<MainStorage>.Instance.Initialize(Storage_Project.Emily);
            COPManager.Instance.InitializeServer(args[0], 10000);
            Console.WriteLine("storage folder:  {0}", storage.ProjectFolder());

            // A failed registration is only printed, and the run still goes on to sign in.
            RegisterUserResponse registered = storage.RegisterUser(new RegisterUserRequest { ID = email, Password1 = password, Password2 = password, Nickname = "Quick" });
            Console.WriteLine("register {0}: {1} {2}", email, registered.Status, string.Join(",", registered.ErrorCodes));

            LoginResponse login = storage.Authenticate(new LoginRequest(email, password));
            Console.WriteLine("sign in:         {0}, server ID {1}", login.Status, storage.CurrentUser == null ? "-" : storage.CurrentUser.ServerID);
            // A failed sign-in leaves CurrentUser null, and the run returns here without calling
            // Shutdown.
            if (storage.CurrentUser == null)
                return 1;

            StorageSpecification spec = new StorageSpecification
            {
                ProjectFolder = "QuickStart",
                SavePreference = Storage_SavePreference.ServerImmediate,
                LoadPreference = Storage_LoadPreference.MostRecent
            };
            storage.WriteSetting(spec, "greeting.txt", "hello from the quick start");
            // WriteSetting reports its local and server results back on spec.
            Console.WriteLine("write setting:   local {0}, server {1}", spec.SaveResultLocal, spec.SaveResultServer);
            string value;
            storage.ReadSetting(spec, "greeting.txt", out value);
            // EnumerateServer is given the same folder and name as spec, so the count is the
            // number of server entries matching the setting just written.
            Console.WriteLine("read setting:    \"{0}\" ({1} listed on the server)", value, storage.EnumerateServer("QuickStart", "greeting.txt").Count);

            NameValueCollection profile = new NameValueCollection();
            // GetUserInfo fills the collection passed to it, and Nickname is then read from that
            // collection.
            UserInfoResponse info = storage.GetUserInfo(profile);
            Console.WriteLine("profile:         {0}, Nickname={1}", info.Status, profile["Nickname"]);

            storage.Logout();
            Console.WriteLine("sign out:        current user {0}", storage.CurrentUser == null ? "none" : storage.CurrentUser.EMailAddress);
            storage.Shutdown();
            return 0;
        }
    }
}
