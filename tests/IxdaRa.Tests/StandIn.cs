using System;
using System.Configuration;
using System.IO;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Stubs;
using Xunit;

namespace IxdaRa.Tests
{
    /// <summary>
    /// One COP stand-in for the whole run, on the port the test config's EmilyServer names, and
    /// storage opened as an app opens it. Mono reads application settings from the entry
    /// assembly's config, and xunit's test domain has none, so the test config's
    /// Ixtelin.Storage.StorageSettings section is applied here.
    /// </summary>
    public class StandIn : IDisposable
    {
        private static readonly ClientSettingsSection config = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Ixtelin.Storage.StorageSettings");
        public static readonly Uri Server = new Uri(config.Settings.Get("EmilyServer").Value.ValueXml.InnerText);
        public CopServer Cop { get; private set; }
        public string DataFolder { get; private set; }
        public IIxtelinStorage Storage { get; private set; }

        public StandIn()
        {
            log4net.Config.XmlConfigurator.Configure();
            SettingsBase settings = (SettingsBase)typeof(MainStorage).Assembly.GetType("Ixtelin.Storage.StorageSettings").GetProperty("Default").GetValue(null);
            foreach (SettingElement setting in config.Settings)
                settings[setting.Name] = Convert.ChangeType(setting.Value.ValueXml.InnerText, settings.Properties[setting.Name].PropertyType);
            DataFolder = Path.Combine(Path.GetTempPath(), "ixdara-stand-in-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Start();
            Storage = Singleton<MainStorage>.Instance.Initialize(Storage_Project.Emily);
        }

        public void Start()
        {
            if (Cop == null)
                Cop = new CopServer();
            Cop.Start(Server.GetLeftPart(UriPartial.Authority) + "/", DataFolder);
        }

        /// <summary>A new user on the stand-in, signed in through the library.</summary>
        public string SignIn(string password = "secret-1")
        {
            string email = Guid.NewGuid().ToString("N").Substring(0, 12) + "@example.com";
            Storage.RegisterUser(new RegisterUserRequest { ID = email, Password1 = password, Password2 = password });
            Storage.AuthenticateForTest(email, password);
            return email;
        }

        /// <summary>Feeds the Windows API stand-in these devices and windows.</summary>
        public void WindowsApi(string input)
        {
            string file = Path.Combine(DataFolder, "winapi.txt");
            File.WriteAllText(file, input);
            Environment.SetEnvironmentVariable("IXTELIN_WINAPI", file);
        }

        /// <summary>A new, empty file where the stand-in records posted window messages.</summary>
        public string WindowMessages()
        {
            string file = Path.Combine(DataFolder, Guid.NewGuid().ToString("N") + ".msg");
            File.WriteAllText(file, string.Empty);
            Environment.SetEnvironmentVariable("IXTELIN_WINMSG", file);
            return file;
        }

        public void Dispose()
        {
            Singleton<MainStorage>.Instance.Shutdown();
            Cop.Stop();
        }
    }

    [CollectionDefinition("storage")]
    public class StorageCollection : ICollectionFixture<StandIn>
    {
    }
}
