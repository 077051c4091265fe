using System;
using System.IO;

namespace Ixtelin.Storage
{
    /// <summary>
    /// One setting file, built either from a local file or from a server listing; in the server
    /// case LocalTime is the server timestamp converted to local time.
    /// </summary>
    public class SettingDefinition
    {
        // name of application folder
        public string Path { get; set; }
        // name of setting file
        public string Name { get; set; }
        // download URL of server setting
        public string DownloadURL { get; set; }
        // last write time of setting file
        public DateTime LocalTime { get; set; }
        // encoding raw or base64
        public int Encoding { get; set; }

        public SettingDefinition()
        {
        }

        /// <summary>
        /// LastWriteTime is in local time, which matches the converted server time so the two can
        /// be compared.
        /// </summary>
        public SettingDefinition(FileInfo fileInfo)
        {
            this.Path = fileInfo.DirectoryName;
            this.Name = fileInfo.Name;
            this.LocalTime = fileInfo.LastWriteTime;
        }

        public SettingDefinition(COPProtocol.SettingInfo settingInfo)
        {
            this.Path = settingInfo.Path;
            this.Name = settingInfo.Name;
            this.DownloadURL = settingInfo.Data;
            this.LocalTime = TimeManager.EmilyTimeToLocalTime(settingInfo.Timestamp ); 
            this.Encoding = settingInfo.Encoding ;
        }
    }
}
