/*
 * Maps one server setting to a per-user, local-only file of the current project, with the
 * setting's Path as the sub folder and its Name as the file. The constructor resolves the folder
 * and file and records FileInfo only when the file already exists. ServerIsNewer compares the
 * server time with that snapshot, which is not refreshed later. Both copy methods read the value
 * through MainStorage, write it, and stamp the file with the server time, so a later ServerIsNewer
 * on that copy finds them equal.
 */
using System;
using System.IO;
using System.Reflection;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage {
    /// <summary>
    /// Copies a server setting to the client-side's local disk storage.
    /// </summary>
    public class SettingUpdater {
        #region Instrumentation
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        public SettingDefinition ServerSetting;
        public StorageSpecification LocalSetting;
        public string LocalFolder;
        public string LocalFilename;
        public FileInfo LocalFileInfo;

        public SettingUpdater (SettingDefinition serverSetting) {
            ServerSetting = serverSetting;
            initLocal();
        }
        private void initLocal() {
            LocalSetting = new StorageSpecification() {
                UserPreference = Storage_UserPreference.PerUser,
                Project = Singleton<MainStorage>.Instance.Project,
                ProjectFolder = ServerSetting.Path,
                SavePreference = Storage_SavePreference.LocalOnly
            };
            LocalFolder = LocalSetting.FolderName;
            LocalFilename = Path.Combine(LocalFolder, ServerSetting.Name);
            LocalFileInfo = null;
            // Left null when the file is missing, which ServerIsNewer treats as the server being
            // newer.
            if (Directory.Exists(LocalFolder) && File.Exists(LocalFilename)) {
                LocalFileInfo = new FileInfo(LocalFilename);
            }
        }

        /// <summary>
        /// Resolves the project storage root without ProjectFolder, using the current directory
        /// when the root is empty. A separator is appended so a root of "data" does not also match
        /// "data2". A Name such as "..\..\x" resolves above the root and is rejected.
        /// </summary>
        private bool IsInsideStorage(string filename) {
            StorageSpecification rootSpec = new StorageSpecification() {
                UserPreference = LocalSetting.UserPreference,
                Project = LocalSetting.Project,
                SavePreference = LocalSetting.SavePreference
            };
            string baseFolder = rootSpec.FolderName;
            string root = string.IsNullOrEmpty(baseFolder) ? Directory.GetCurrentDirectory() : Path.GetFullPath(baseFolder);
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(filename);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        public bool ServerIsNewer() {
            // No local copy means the server copy should be fetched.
            if (LocalFileInfo == null) return true;
            DateTime serverSettingTime = ServerSetting.LocalTime;
            DateTime localFileTime = LocalFileInfo.LastWriteTime;
            // Positive when the server is later. Server 12:00:15 against file 12:00:00 gives 15,
            // which counts as newer; 8 seconds or a later local file gives false.
            int diffSec = Convert.ToInt32(serverSettingTime.Subtract(localFileTime).TotalSeconds);
            if (diffSec > 10) {
                _logger.Debug("diff={0}, srvr={1:yyyy/MM/dd HH:mm:ss}, locl={2:yyyy/MM/dd HH:mm:ss}", diffSec, serverSettingTime, localFileTime);
                return true;
            }
            return false;
        }

        public bool CopyTextSetting() {
            bool good = false;
            try {
                if (!IsInsideStorage(Path.Combine(LocalFolder, ServerSetting.Name))) {
                    _logger.Debug("StorageSync rejected, path outside storage folder");
                    return false;
                }
                string settingValue;
                // When the read reports failure nothing is written and false is returned.
                bool status = Singleton<MainStorage>.Instance.ReadServer(ServerSetting, out settingValue);
                if (status) {
                    if (!Directory.Exists(LocalFolder)) {
                        Directory.CreateDirectory(LocalFolder);
                    }
                    string localFilename = Path.Combine(LocalFolder, ServerSetting.Name);
                    File.WriteAllText(localFilename, settingValue);
                    // Stamped with the server time, not the write time, so the next comparison is
                    // against the server's own time.
                    File.SetLastWriteTime(localFilename, ServerSetting.LocalTime);
                    good = true;
                    _logger.Debug("StorageSync={0}", localFilename);
                }
            }
            catch (Exception ex) {
                _logger.Debug(ex, "StorageSync failed");
            }
            return good;
        }

        public bool CopyBinarySetting() {
            bool good = false;
            try {
                if (!IsInsideStorage(Path.Combine(LocalFolder, ServerSetting.Name))) {
                    _logger.Debug("StorageSync rejected, path outside storage folder");
                    return false;
                }
                byte[] settingValue;
                bool status = Singleton<MainStorage>.Instance.ReadServer(ServerSetting, out settingValue);
                if (status) {
                    if (!Directory.Exists(LocalFolder)) {
                        Directory.CreateDirectory(LocalFolder);
                    }
                    string localFilename = Path.Combine(LocalFolder, ServerSetting.Name);
                    // Bytes are written unchanged; the text variant above writes the string with
                    // File.WriteAllText's default encoding.
                    File.WriteAllBytes(localFilename, settingValue);
                    File.SetLastWriteTime(localFilename, ServerSetting.LocalTime);
                    good = true;
                    _logger.Debug("StorageSync={0}", localFilename);
                }
            }
            catch (Exception ex) {
                _logger.Debug(ex, "StorageSync failed");
            }
            return good;
        }

    }

}
