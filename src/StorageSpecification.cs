/*
 * Describes where one setting lives (user scope, project, sub folder) and how it is loaded and
 * saved, and carries the results of the last read and write on the local and server sides. Callers
 * reset the results with ReadInitialize or WriteInitialize, then fill them in. checkReadResult and
 * checkWriteResult report whether the results the chosen preference needs have all arrived.
 * MainStorage builds the folder from the current property values each time FolderName is read.
 */
using System;
using Ixtelin.Emily.Common;
using System.IO;

namespace Ixtelin.Storage {
    public class StorageSpecification {
        public Storage_UserPreference UserPreference { get; set; }
        public Storage_Project Project { get; set; }
        public string ProjectFolder { get; set; }
        public Storage_LoadPreference LoadPreference { get; set; }
        public Storage_SavePreference SavePreference { get; set; }

        public DateTime TimestampLocal { get; set; }
        public DateTime TimestampServer { get; set; }
        public Storage_LoadResult LoadResultLocal { get; set; }
        public Storage_LoadResult LoadResultServer { get; set; }
        public Storage_SaveResult SaveResultLocal { get; set; }
        public Storage_SaveResult SaveResultServer { get; set; }

        /// <summary>
        /// Defaults to a per-user, local-only Emily location with no sub folder and all results
        /// Unknown.
        /// </summary>
        public StorageSpecification() {
            UserPreference = Storage_UserPreference.PerUser;
            Project = Storage_Project.Emily;
            ProjectFolder = string.Empty;
            LoadPreference = Storage_LoadPreference.LocalOnly;
            SavePreference = Storage_SavePreference.LocalOnly;
            SaveResultLocal = Storage_SaveResult.Unknown;
            SaveResultServer = Storage_SaveResult.Unknown;
            LoadResultLocal = Storage_LoadResult.Unknown;
            LoadResultServer = Storage_LoadResult.Unknown;
        }

        public string FolderName {
            get {
                return Singleton<MainStorage>.Instance.StorageFolder(this);
            }
        }

        public void ReadInitialize() {
            LoadResultLocal = Storage_LoadResult.Unknown;
            LoadResultServer = Storage_LoadResult.Unknown;
        }

        public bool WriteInitialize() {
            SaveResultLocal = Storage_SaveResult.Unknown;
            SaveResultServer = Storage_SaveResult.Unknown;
            return true;
        }

        /// <summary>
        /// A limit of zero or less turns the size check off, and null always passes. With
        /// MaxDataSize 1000, a 1200-character value sets both save results to
        /// Failed_MaxDataSizeExceeded and returns false. The length counts characters here and
        /// bytes in the byte[] overload.
        /// </summary>
        public bool WriteInitialize(string settingValue) {
            int maxLength = StorageSettings.Default.MaxDataSize;
            if (maxLength > 0 && settingValue != null && settingValue.Length > maxLength) {
                SaveResultLocal = Storage_SaveResult.Failed_MaxDataSizeExceeded;
                SaveResultServer = Storage_SaveResult.Failed_MaxDataSizeExceeded;
                return false;
            }
            SaveResultLocal = Storage_SaveResult.Unknown;
            SaveResultServer = Storage_SaveResult.Unknown;
            return true;
        }

        public bool WriteInitialize(byte[] settingValue) {
            int maxLength = StorageSettings.Default.MaxDataSize;
            if (maxLength > 0 && settingValue != null && settingValue.Length > maxLength) {
                SaveResultLocal = Storage_SaveResult.Failed_MaxDataSizeExceeded;
                SaveResultServer = Storage_SaveResult.Failed_MaxDataSizeExceeded;
                return false;
            }
            SaveResultLocal = Storage_SaveResult.Unknown;
            SaveResultServer = Storage_SaveResult.Unknown;
            return true;
        }

        public bool checkReadResult() {
            bool done = false;
            switch (this.LoadPreference) {
                case Storage_LoadPreference.LocalOnly:
                    // LocalOnly needs only a local result; MostRecent is satisfied by either side.
                    // Any other preference returns false.
                    done = (this.LoadResultLocal != Storage_LoadResult.Unknown);
                    break;
                case Storage_LoadPreference.MostRecent:
                    done = (this.LoadResultLocal != Storage_LoadResult.Unknown ||
                        this.LoadResultServer != Storage_LoadResult.Unknown);
                    break;
            }
            return done;
        }

        public bool checkWriteResult() {
            bool done = false;
            switch (this.SavePreference) {
                case Storage_SavePreference.LocalOnly:
                    done = (this.SaveResultLocal != Storage_SaveResult.Unknown);
                    break;
                // Both server modes need results from both sides, so a local save alone does not
                // finish the write. Any other preference returns false.
                case Storage_SavePreference.ServerASync:
                    done = (this.SaveResultLocal != Storage_SaveResult.Unknown &&
                        this.SaveResultServer != Storage_SaveResult.Unknown);
                    break;
                case Storage_SavePreference.ServerImmediate:
                    done = (this.SaveResultLocal != Storage_SaveResult.Unknown &&
                        this.SaveResultServer != Storage_SaveResult.Unknown);
                    break;
            }
            return done;
        }

        /// <summary>
        /// Never null, because an empty or null ProjectFolder gives String.Empty. ASyncManager uses
        /// this value, together with the setting name, to spot duplicate queue entries.
        /// </summary>
        public string ServerName {
            get {
                if (!String.IsNullOrEmpty(ProjectFolder)) {
                    return ProjectFolder;
                }
                return String.Empty;
            }
        }

        public string GetFilename(string objectName) {
            // Path.Combine returns objectName itself when it is a rooted path, so the folder is
            // then ignored.
            string filename = Path.Combine(FolderName, objectName);
            return filename;
        }
    }

}
