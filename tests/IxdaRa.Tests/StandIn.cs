using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Stubs;
using Xunit;

namespace IxdaRa.Tests
{
    /// <summary>
    /// One COP stand-in for the whole run, at the test config's EmilyServer on a free port, and
    /// storage opened as an app opens it. Mono reads application settings from the entry
    /// assembly's config, and xunit's test domain has none, so the test config's
    /// Ixtelin.Storage.StorageSettings section is applied here.
    /// </summary>
    public class StandIn : IDisposable
    {
        private static readonly ClientSettingsSection config = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Ixtelin.Storage.StorageSettings");
        public static readonly Uri Server = onFreePort(config.Settings.Get("EmilyServer").Value.ValueXml.InnerText);
        /// <summary>The library's StorageSettings.Default.</summary>
        public static readonly SettingsBase Settings = (SettingsBase)typeof(MainStorage).Assembly.GetType("Ixtelin.Storage.StorageSettings").GetProperty("Default").GetValue(null);
        public CopServer Cop { get; private set; }
        public string DataFolder { get; private set; }
        public IIxtelinStorage Storage { get; private set; }

        public StandIn()
        {
            log4net.Config.XmlConfigurator.Configure();
            foreach (SettingElement setting in config.Settings)
            {
                string value = setting.Value.ValueXml.InnerText;
                if (setting.Name == "EmilyServer" || setting.Name == "FeedbackURL")
                    value = new UriBuilder(value) { Port = Server.Port }.Uri.ToString();
                Settings[setting.Name] = Convert.ChangeType(value, Settings.Properties[setting.Name].PropertyType);
            }
            DataFolder = Path.Combine(Path.GetTempPath(), "ixdara-stand-in-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            Start();
            Storage = Singleton<MainStorage>.Instance.Initialize(Storage_Project.Emily);
        }

        /// <summary>The configured address on a loopback port that is free now.</summary>
        private static Uri onFreePort(string address)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return new UriBuilder(address) { Port = port }.Uri;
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
