using System;
using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class StorageSettings : ApplicationSettingsBase
    {
        private static StorageSettings defaultInstance = (StorageSettings) SettingsBase.Synchronized(new StorageSettings());
        private static readonly Emily.Common.ILogger _logger = new Emily.Common.Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static StorageSettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [ApplicationScopedSetting, DefaultSettingValue("https://cloud.example/1/"), DebuggerNonUserCode]
        public string EmilyServer
        {
            get
            {
                return (string) this["EmilyServer"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("10000")]
        public int EmilyTimeout
        {
            get
            {
                return (int) this["EmilyTimeout"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("1000000")]
        public int MaxDataSize
        {
            get
            {
                return (int) this["MaxDataSize"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("True")]
        public bool AutoDataSync
        {
            get
            {
                return (bool) this["AutoDataSync"];
            }
        }

        [DefaultSettingValue("False"), DebuggerNonUserCode, ApplicationScopedSetting]
        public bool LogDataSyncFiles
        {
            get
            {
                return (bool) this["LogDataSyncFiles"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("30000")]
        public int ASyncUploadDelay
        {
            get
            {
                return (int) this["ASyncUploadDelay"];
            }
        }

        [DefaultSettingValue("https://feedback.example/report/submit"), DebuggerNonUserCode, ApplicationScopedSetting]
        public string FeedbackURL
        {
            get
            {
                return (string) this["FeedbackURL"];
            }
        }

        [ApplicationScopedSetting, DefaultSettingValue("False"), DebuggerNonUserCode]
        public bool ShareCredentials
        {
            get
            {
                return (bool) this["ShareCredentials"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<FTP_USERNAME>")]
        public string FtpUserName
        {
            get
            {
                return (string) this["FtpUserName"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<FTP_PASSWORD>")]
        public string FtpPassword
        {
            get
            {
                return (string) this["FtpPassword"];
            }
        }

        [ApplicationScopedSetting, DebuggerNonUserCode, DefaultSettingValue("<TEST_PASSWORD>")]
        public string TestPassword
        {
            get
            {
                return (string) this["TestPassword"];
            }
        }

        public override object this[string propertyName]
        {
            get
            {
                checkConfiguration();
                return base[propertyName];
            }
            set
            {
                base[propertyName] = value;
            }
        }

        private static bool isLoaded = false;
        private void checkConfiguration()
        {
            if (!isLoaded)
            {
                isLoaded = true;
                try
                {
                    //
                    // get the configuration location
                    //
                    string sourceLocation = Assembly.GetExecutingAssembly().Location;
                    string configLocation = Path.Combine(Directory.GetParent(sourceLocation).FullName, "IxdaRa.dll.config");
                    //
                    // Check to see if the configuration file exists
                    //
                    if (File.Exists(configLocation))
                    {
                        //
                        // Log
                        //
                        _logger.Debug("StorageConfig::checkConfiguration load from {0}", configLocation);
                        XDocument configDocument = XDocument.Load(configLocation);
                        XElement emilyServerElement = configDocument.Descendants("configuration").
                            Descendants("applicationSettings").Descendants("Ixtelin.Storage.StorageSettings").
                            Descendants("setting").Where(p => p.Attribute("name").Value == "EmilyServer").FirstOrDefault();
                        if (emilyServerElement == null)
                        {
                            _logger.Debug("StorageConfig::setting not found {0}", "EmilyServer");
                        }
                        else
                        {
                            string emilyServer = emilyServerElement.Element("value").Value;
                            _logger.Debug("StorageConfig::EmilyServer={0}", emilyServer);
                            base["EmilyServer"] = emilyServer;
                        }
                    }
                    else
                    {
                        _logger.Debug("StorageConfig::checkConfiguration not found {0}", configLocation);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "StorageConfig::checkConfiguration failed");
                }
            }
        }
    }
}
