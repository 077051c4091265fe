/*
 * Describes one setting file from local disk, from a storage record or from a server listing, and
 * pairs a local copy with a server copy into a sync item. Assigning either side recomputes the
 * item's status by comparing timestamps with a ten-second tolerance, so the order in which sides
 * are set does not change the final status. Upload sends the local file base64-encoded to the
 * server folder relative to a root, then copies the server timestamp onto the local file; Download
 * writes server content under a root after checking that the target stays inside it and sets the
 * file time from the server. Both steps leave the two timestamps equal, so a later comparison
 * reports SameTime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace Ixtelin.Storage
{
    public class DataSyncSetting
    {
        public String Path { get; set; }
        public String Name { get; set; }
        public DateTime TimeStamp { get; set; }

        // properties for server setting only
        public String DownloadURL { get; set; }
        public SettingDefinition ServerSetting { get; set; }

        /// <summary>
        /// Local side: Path is the full directory of the file, and ServerSetting stays null, so
        /// Download cannot be run from a setting built this way.
        /// </summary>
        public DataSyncSetting(FileInfo fi)
        {
            this.Path = fi.DirectoryName;
            this.Name = fi.Name;
            this.TimeStamp = fi.LastWriteTime;

            this.ServerSetting = null;
        }

        public DataSyncSetting(StorageSetting setting)
        {
            // Path comes from the spec's ServerName rather than a folder, and ServerSetting is
            // left unset.
            this.Path = setting.StorageSpec.ServerName;
            this.Name = setting.SettingName;
            this.TimeStamp = setting.DateCreated;
            this.DownloadURL = String.Empty ;
        }

        public DataSyncSetting(SettingDefinition setting)
        {
            this.Path = setting.Path ;
            this.Name = setting.Name ;
            this.TimeStamp = setting.LocalTime ;
            this.DownloadURL = setting.DownloadURL ;
            // The original definition is kept because Download needs its Encoding and LocalTime
            // and passes it to ReadServer.
            this.ServerSetting = setting;
        }
    }

    public enum DataSyncItemStatus
    {
        Empty       = 0,    // no local or server setting
        LocalOnly   = 1,
        ServerOnly  = 2,
        /// <summary>
        /// Within TIME_DIFF_EQUAL seconds, not exactly equal.
        /// </summary>
        SameTime    = 3,    // same last modify time
        LocalIsNewer  = 4,
        ServerIsNewer = 5,
        LocalDelete = 6,
        /// <summary>
        /// Set only by markForDelete in this class, when a delete record is newer than the server
        /// copy.
        /// </summary>
        ServerDelete = 7
    }

    public class DataSyncItem
    {
        /// <summary>
        /// Timestamp differences below 10 seconds in either direction count as equal, absorbing
        /// small clock or file-system time differences.
        /// </summary>
        private const int TIME_DIFF_EQUAL = 10;  // seconds
        private static readonly Emily.Common.ILogger _logger = new Emily.Common.Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private DataSyncSetting _localItem;
        public DataSyncSetting LocalItem
        {
            get { return _localItem; }
            set
            {
                _localItem = value;
                // Every assignment, including null, recomputes ItemStatus from both sides.
                updateStatus();
            }
        }

        private DataSyncSetting _serverItem;
        public DataSyncSetting ServerItem
        {
            get { return _serverItem; }
            set
            {
                _serverItem = value;
                updateStatus();
            }
        }

        private DataSyncSetting _deleteItem;
        public DataSyncSetting DeleteItem
        {
            get { return _deleteItem; }
            set
            {
                _deleteItem = value;
                // markForDelete reads ServerItem.TimeStamp, so ServerItem must be set before
                // DeleteItem.
                markForDelete();
            }
        }

        /// <summary>
        /// Written by updateStatus and markForDelete; TimeDifference is updated only when both
        /// sides exist and otherwise keeps its last value.
        /// </summary>
        public DataSyncItemStatus ItemStatus;
        public int TimeDifference;

        /// <summary>
        /// The server side wins when both exist; for example, Path "Profiles" and Name "mouse.xml"
        /// give "Profiles\mouse.xml", and with neither side the result is empty.
        /// </summary>
        public String ItemName
        {
            get
            {
                String itemName = String.Empty;

                if (this._serverItem != null)
                {
                    itemName = String.Format("{0}\\{1}", this._serverItem.Path, this._serverItem.Name);
                }
                else if (this._localItem != null)
                {
                    itemName = String.Format("{0}\\{1}", this._localItem.Path, this._localItem.Name);
                }

                return itemName;
            }
        }

        public DataSyncItem()
        {
        }

        public DataSyncItem(FileInfo fi)
        {
            // Going through the property sets the status to LocalOnly immediately.
            this.LocalItem = new DataSyncSetting(fi);
        }

        public DataSyncItem(SettingDefinition setting)
        {
            this.ServerItem = new DataSyncSetting(setting);
        }

        #region Server transacting
        /// <summary>
        /// With no local side there is nothing to send, and the call counts as a success.
        /// </summary>
        public bool Upload(String rootFolder)
        {
            bool success = true;

            if (this.LocalItem == null)
            {
                return success;
            }

            try
            {
                String fullFileName = Path.Combine(this.LocalItem.Path, this.LocalItem.Name);
                // Removes the root plus one separator character: root "C:\Sync" and local path
                // "C:\Sync\Profiles\Mouse" give "Profiles\Mouse"; a path shorter than that makes
                // Remove throw, and the catch below returns false.
                String serverFolder = this.LocalItem.Path.Remove(0, 1 + rootFolder.Length);    // strip off root folder

                // If the local file has disappeared, nothing is sent and success stays true.
                if (File.Exists(fullFileName))
                {
                    StorageSpecification spec = new StorageSpecification()
                    {
                        UserPreference = Storage_UserPreference.PerUser,
                        SavePreference = Storage_SavePreference.ServerImmediate,
                        Project = Emily.Common.Singleton<MainStorage>.Instance.Project,
                        ProjectFolder = serverFolder
                    };

                    {
                        Byte[] data = File.ReadAllBytes(fullFileName);
                        // The file bytes travel as base64 text, tagged Binary so the server side
                        // keeps them as raw bytes.
                        String base64Data = Convert.ToBase64String(data);

                        success = Emily.Common.Singleton<MainStorage>.Instance.writeServerData(spec, this.LocalItem.Name, base64Data, SettingEncoding.Binary);
                    }

                    // Only after a confirmed server save are the file time and the in-memory
                    // timestamp aligned with the server's, so the next comparison sees SameTime
                    // instead of LocalIsNewer.
                    if (spec.SaveResultServer == Storage_SaveResult.Success)
                    {
                        File.SetLastWriteTime(fullFileName, spec.TimestampServer);
                        this.LocalItem.TimeStamp = spec.TimestampServer;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Upload setting {0}\\{1}", this.LocalItem.Path, this.LocalItem.Name);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Requires a ServerItem built from a SettingDefinition, because the encoding, read call
        /// and file time all come from ServerSetting.
        /// </summary>
        public bool Download(String rootFolder)
        {
            bool success = true;

            try
            {
                if (!Directory.Exists(rootFolder))
                {
                    Directory.CreateDirectory(rootFolder);
                }

                // If the server path is rooted, Path.Combine discards rootFolder and uses that
                // path alone, which is why both results are checked against the root below.
                String localFolder = Path.Combine(rootFolder, this.ServerItem.Path);
                String fullFileName = Path.Combine(localFolder, this.ServerItem.Name);

                // A server path such as "..\..\Other" resolves outside the root and is refused
                // before any folder or file is created.
                if (!isInsideFolder(rootFolder, localFolder) || !isInsideFolder(rootFolder, fullFileName))
                {
                    _logger.Debug("Dnload setting {0}\\{1} is outside of {2}", this.ServerItem.Path, this.ServerItem.Name, rootFolder);
                    return false;
                }

                if (!Directory.Exists(localFolder))
                {
                    Directory.CreateDirectory(localFolder);
                }


                // Text encoding is read and written as text; any other value is written as raw bytes.
                if (this.ServerItem.ServerSetting.Encoding == (int)SettingEncoding.Text)
                {
                    String rawData;

                    // Text settings are read as a string and written with File.WriteAllText's
                    // default UTF-8 encoding.
                    success = Emily.Common.Singleton<MainStorage>.Instance.ReadServer(this.ServerItem.ServerSetting, out rawData);
                    if (success)
                        File.WriteAllText(fullFileName, rawData);
                }
                else
                {
                    Byte[] binary;

                    success = Emily.Common.Singleton<MainStorage>.Instance.ReadServer(this.ServerItem.ServerSetting, out binary);
                    if (success)
                        File.WriteAllBytes(fullFileName, binary);
                }

                if (success)
                {
                    // The file time is set from the server's time, so a later status check
                    // compares equal timestamps.
                    File.SetLastWriteTime(fullFileName, this.ServerItem.ServerSetting.LocalTime);
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Dnload setting {0}\\{1}", this.ServerItem.Path, this.ServerItem.Name);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Uses LocalItem, not DeleteItem; a file that is already gone is not an error, and an
        /// exception from File.Delete propagates to the caller.
        /// </summary>
        public bool DeleteLocal()
        {
            bool success = true;

            // this.DeleteItem.Path may be different from this.LocalItem.Path
            String fullFileName = Path.Combine(this.LocalItem.Path, this.LocalItem.Name);
            if (File.Exists(fullFileName))
            {
                File.Delete(fullFileName);
            }

            return success;
        }

        /// <summary>
        /// Deletes the server copy under its own server path and name; true is returned once
        /// DeleteServerSetting returns, and exceptions propagate.
        /// </summary>
        public bool DeleteServer()
        {
            StorageSpecification spec = new StorageSpecification()
            {
                UserPreference = Storage_UserPreference.PerUser,
                SavePreference = Storage_SavePreference.ServerImmediate,
                Project = Emily.Common.Singleton<MainStorage>.Instance.Project,
                ProjectFolder = this.ServerItem.Path
            };

            Emily.Common.Singleton<MainStorage>.Instance.DeleteServerSetting(spec, this.ServerItem.Name);

            return true;
        }
        #endregion

        #region Helper
        /// <summary>
        /// Path and name are compared ignoring case; with no local side there is never a match.
        /// </summary>
        public bool IsLocalMatch(String path, String name)
        {
            if (this.LocalItem == null)
                return false;
            if (String.Compare(this.LocalItem.Path, path, true) != 0)
                return false;
            if (String.Compare(this.LocalItem.Name, name, true) != 0)
                return false;
            return true;
        }

        public bool IsServerMatch(String path, String name)
        {
            if (this.ServerItem == null)
                return false;
            if (String.Compare(this.ServerItem.Path, path, true) != 0)
                return false;
            if (String.Compare(this.ServerItem.Name, name, true) != 0)
                return false;
            return true;
        }

        /// <summary>
        /// Both paths are resolved to full form and trailing separators are trimmed, so "C:\Sync\"
        /// equals "C:\Sync"; the extra separator in the prefix test rejects a sibling such as
        /// "C:\SyncOther\a.xml".
        /// </summary>
        private static bool isInsideFolder(String baseFolder, String path)
        {
            String separator = Path.DirectorySeparatorChar.ToString();
            String basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            String targetPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return targetPath.Equals(basePath, StringComparison.OrdinalIgnoreCase)
                || targetPath.StartsWith(basePath + separator, StringComparison.OrdinalIgnoreCase);
        }

        private void markForDelete()
        {
            // Only a delete newer than the server copy changes the status; otherwise the status
            // from updateStatus stays.
            if (this.DeleteItem.TimeStamp > this.ServerItem.TimeStamp)
            {
                this.ItemStatus = DataSyncItemStatus.ServerDelete;
            }
        }
        private void updateStatus()
        {
            if (this.LocalItem == null)
            {
                if (this.ServerItem == null)
                {
                    this.ItemStatus = DataSyncItemStatus.Empty;
                }
                else
                {
                    this.ItemStatus = DataSyncItemStatus.ServerOnly;
                }
                return;
            }

            if (this.ServerItem == null)
            {
                this.ItemStatus = DataSyncItemStatus.LocalOnly;
                return;
            }

            // Positive means the local copy is newer and the seconds are rounded to an int: local
            // 30 s later gives 30, which is LocalIsNewer; 9 s either way is SameTime; 10 s earlier
            // is ServerIsNewer.
            this.TimeDifference = Convert.ToInt32( this.LocalItem.TimeStamp.Subtract(this.ServerItem.TimeStamp).TotalSeconds);
            if (Math.Abs(this.TimeDifference) < TIME_DIFF_EQUAL)
            {
                this.ItemStatus = DataSyncItemStatus.SameTime;
                return ;
            }
            if (this.TimeDifference > 0)
            {
                this.ItemStatus = DataSyncItemStatus.LocalIsNewer;
                return;
            }
            this.ItemStatus = DataSyncItemStatus.ServerIsNewer;

        }
        #endregion
    }
}
