/*
 * Keeps the list of product updates the updater works through and stores it as two XML files, a
 * current one and a previous one, in a shared per-machine folder. The static Current and Previous
 * properties cache the loaded lists, and every assignment to them writes the file at once.
 * SaveInitial seeds both files with a list whose items have no action. IsUpdatePending compares an
 * incoming update list against Current, marks entries Install, Update or Skip, and saves the
 * result. ItemCompleted then runs once per item, and InstallationCompleted recounts the outcome
 * and copies the list to Previous. The static device helpers read firmware version and edition
 * bytes through DeviceInfoUtil.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;

using Ixtelin.Emily.Common;
using Ixtelin.Storage.QueryDevice;

#endregion

namespace Ixtelin.Storage
{
    /// <summary>
    /// The explicit contract name and empty namespace fix the stored XML names, so files already
    /// written stay readable if the C# class is renamed.
    /// </summary>
    [DataContract(Name = "UpdaterWorkList", Namespace = "")]
    public class UpdaterWorkList : IxtelinStorable
    {
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// When IsUpdatePending receives this pid, firmware items count as needing work without
        /// querying the device for its version.
        /// </summary>
        private const uint IXTELIN_BOOTLOADER_PID = 0x110D;
        /// <summary>
        /// The device helpers use this in place of a vid of zero, and IsUpdatePending passes it
        /// explicitly.
        /// </summary>
        private const uint IXTELIN_VENDOR_ID = 0x1532;

        /// <summary>
        /// Both file names are relative to localSpec's folder; the getters, the setters and
        /// checkFiles all build their paths from these.
        /// </summary>
        private static string namePrevious = "UpdaterWorkList.previous.xml";
        private static string nameCurrent = "UpdaterWorkList.current.xml";
        /// <summary>
        /// One storage location serves both files: all users, load and save local only, so every
        /// user on the machine shares the same lists.
        /// </summary>
        private static StorageSpecification localSpec = new StorageSpecification()
        {
            UserPreference = Storage_UserPreference.AllUsers,
            Project = Storage_Project.Emily,
            ProjectFolder = "ProductUpdates",
            LoadPreference = Storage_LoadPreference.LocalOnly,
            SavePreference = Storage_SavePreference.LocalOnly
        };
        /// <summary>
        /// These are static caches shared across the process; null means the next get loads from
        /// the file.
        /// </summary>
        private static UpdaterWorkList _current = null;
        private static UpdaterWorkList _previous = null;

        /// <summary>
        /// call to reload after products update installed
        /// </summary>
        [DataMember(Name = "CallerToReload")]
        public string CallerToReload { get; set; }

        [DataMember(Name = "CallerToReloadArguments")]
        public List<string> CallerToReloadArguments { get; set; }

        /// <summary>
        /// number of updates completed
        /// </summary>
        [DataMember(Name = "UpdatesCompleted")]
        public int UpdatesCompleted { get; set; }

        /// <summary>
        /// number of updates required
        /// </summary>
        [DataMember(Name = "UpdatesRequired")]
        public int UpdatesRequired { get; set; }

        /// <summary>
        /// overall result status
        /// </summary>
        [DataMember(Name = "UpdateResult")]
        public UpdaterOverallResult UpdateResult { get; set; }

        /// <summary>
        /// list of updates to be installed/updated by updater process
        /// </summary>
        [DataMember(Name = "WorkList")]
        public List<UpdaterWorkItem> WorkList { get; set; }

        /// <summary>
        /// last write time of this file, used to determine whether status was updated
        /// </summary>
        [IgnoreDataMember]
        public DateTime LastWriteTime { get; set; }


        /// <summary>
        /// DataContractSerializer does not run constructors, so a list loaded from XML takes its
        /// values only from the file; these defaults apply to lists built in code.
        /// </summary>
        public UpdaterWorkList()
            : base()
        {
            // Defaults to the value of Util.GetProcessExeName; UpdateResult keeps its enum
            // default.
            CallerToReload = Util.GetProcessExeName();
            CallerToReloadArguments = new List<string>();
            this.WorkList = new List<UpdaterWorkItem>();
            this.UpdatesCompleted = 0;
            this.UpdatesRequired = 0;
        }

        /// <summary>
        /// Add UpdaterWorkItem to worklist
        /// </summary>
        /// <param name="workItem">work item</param>
        public void Add(UpdaterWorkItem workItem)
        {
            // An item counts toward UpdatesRequired only when its action is not None, so lists
            // built by SaveInitial start with zero required.
            WorkList.Add(workItem);
            if (!workItem.UpdateAction.Equals(UpdaterWorkAction.None))
                UpdatesRequired++;
        }
        
        /// <summary>
        /// Unlike the other overload, this adds an item with a default action and never changes
        /// UpdatesRequired.
        /// </summary>
        public void Add(string updateName, string updateVersion)
        {
            var item = new UpdaterWorkItem();
            item.UpdateItem = new IxtelinUpdate();
            item.UpdateItem.Name = updateName;
            item.UpdateItem.Version = updateVersion;
            WorkList.Add(item);
        }

        /// <summary>
        /// does named item exist in list?
        /// </summary>
        /// <param name="name">name</param>
        /// <returns></returns>
        public bool ItemExists(string name)
        {
            // Uses the same exact, case-sensitive name match as FindItem and returns the first
            // hit.
            return !(null == FindItem(name));
        }

        public UpdaterWorkItem FindItem(string name)
        {
            var item = WorkList.Where(p => p.UpdateItem.Name.Equals(name)).FirstOrDefault();
            return item;
        }

        public UpdaterWorkItem FindItem(IxtelinUpdate updateItem)
        {
            // Matches by name only and ignores the version, so a stored "Driver" 1.0 entry matches
            // an incoming "Driver" 2.0 update; IsUpdatePending relies on this to find the entry
            // whose version it compares.
            var item = WorkList.Where(p => p.UpdateItem.Name.Equals(updateItem.Name)).FirstOrDefault();
            return item;
        }

        /// <summary>
        /// handle item work
        /// </summary>
        /// <param name="completedItem"></param>
        public void ItemCompleted(UpdaterWorkItem completedItem)
        {
            // Succeeded and Skipped clear the action so InstallationCompleted no longer counts the
            // item as pending; any other result keeps its Install or Update action.
            if (completedItem.UpdateResult == UpdaterWorkResult.Succeeded || completedItem.UpdateResult == UpdaterWorkResult.Skipped)
            {
                completedItem.UpdateAction = UpdaterWorkAction.None;
            }
            // if skipping update, need to put panel back to previous version so vesion string doesn't update
            if (completedItem.UpdateResult == UpdaterWorkResult.Skipped)
            {
                // Without a previous list, or an item of that name in it, the item keeps its own
                // version.
                var previous = Previous;
                var backToPrevious = previous == null ? null : previous.FindItem(completedItem.UpdateItem);
                if (backToPrevious != null)
                    completedItem.UpdateItem = backToPrevious.UpdateItem;
            }
            // Rises for every item passed in, whatever its result.
            UpdatesCompleted++;
            // Assigning Current writes this list to the current file, so progress survives after
            // each item.
            Current = this;
        }

        /// <summary>
        /// mark completed
        /// </summary>
        public void InstallationCompleted()
        {
            // Both counters are rebuilt from item state. For example, with three items (one
            // Succeeded with action None, one InstallationFailed, and one still marked Install
            // with no result), the loop gives Failed with UpdatesRequired 2. UpdatesCompleted
            // stays 0.
            UpdatesCompleted = 0;
            UpdatesRequired = 0;
            UpdateResult = UpdaterOverallResult.Unknown;

            // check all components if installation succeeded
            foreach (var item in WorkList)
            {
                // The failure check comes before the action check, so a failed item is counted
                // only once even if it is still marked Install.
                if (item.UpdateResult == UpdaterWorkResult.DownloadFailed ||
                    item.UpdateResult == UpdaterWorkResult.Failed ||
                    item.UpdateResult == UpdaterWorkResult.InstallationFailed)
                {
                    UpdateResult = UpdaterOverallResult.Failed;
                    UpdatesRequired++;
                    _logger.Debug("{0}: [{1}] failed", System.Reflection.MethodBase.GetCurrentMethod().Name, item.UpdateItem.DisplayName);
                }
                else if (item.UpdateAction == UpdaterWorkAction.Install ||
                         item.UpdateAction == UpdaterWorkAction.Update)
                {
                    UpdatesRequired++;
                    _logger.Debug("{0}: [{1}] never got installed", System.Reflection.MethodBase.GetCurrentMethod().Name, item.UpdateItem.DisplayName);
                }
            }
            // Unknown here means no item failed; items that were never installed do not prevent
            // Succeeded.
            if (UpdateResult == UpdaterOverallResult.Unknown)
                UpdateResult = UpdaterOverallResult.Succeeded;
            _logger.Debug("{0}: Overall installation status: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, UpdateResult.ToString());
            // Writes the current file. Previous = Current then reads back the cached list through
            // the getter and saves the same list as the previous file, so both files match
            // afterwards.
            Current = this;
            Previous = Current;
        }

        /// <summary>
        /// Both files receive the same list with every action set to None, giving zero required;
        /// later IsUpdatePending calls compare against these entries.
        /// </summary>
        public static UpdaterWorkList SaveInitial(List<IxtelinUpdate> updateList)
        {
            var list = new UpdaterWorkList();
            foreach (var update in updateList)
            {
                var item = new UpdaterWorkItem(update, UpdaterWorkAction.None);
                list.Add(item);
            }

            Current = list;
            Previous = list;
            return Current;
        }
        public static bool GetFirmwareVersion(uint vid, uint pid, out string firmwareVersion)
        {
            bool hasData = false;
            // The queries run in order: the dock query, then the extended query, then the basic
            // one, and the first success wins.
            firmwareVersion = "0.0.0.0";

            if (pid != 0)
            {
                try
                {

                    if (vid == 0)
                        vid = IXTELIN_VENDOR_ID;

                    //
                    // check to see if a version returned
                    //
                    byte major, minor, build, rev;
                    major = minor = build = rev = 0;

                    _logger.Debug("{0}: Device pid is [{1}]; attempting to read firmware version", System.Reflection.MethodBase.GetCurrentMethod().Name, pid);
                    uint deviceUsagePage;
                    
                    // The interface number found here is passed to every later query on this
                    // device.
                    if (DeviceInfoUtil.GetDeviceInterfaceNum(vid, pid, out deviceUsagePage))
                    {
                        _logger.Debug("{0}: Getting dock firmware version for usb interface [{1}] on device [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, deviceUsagePage, pid);
                        hasData = DeviceInfoUtil.GetDockFirmwareVersionEx(vid, pid, deviceUsagePage, out major, out minor, out build, out rev);
                        if (hasData)
                        {
                            firmwareVersion = String.Format("{0}.{1}.{2}.{3}", major, minor, build, rev);
                            _logger.Debug("{0}: Dock firmware version for device [{1}] is [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, pid, firmwareVersion);
                        }
                        else
                        {
                            _logger.Debug("{0}: Getting firmware version for usb interface [{1}] on device [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, deviceUsagePage, pid);
                            hasData = DeviceInfoUtil.GetFirmwareVersionEx(vid, pid, deviceUsagePage, out major, out minor, out build, out rev);
                            if (hasData)
                            {
                                firmwareVersion = String.Format("{0}.{1}.{2}.{3}", major, minor, build, rev);
                                _logger.Debug("{0}: Firmware version for device [{1}] is [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, pid, firmwareVersion);
                            }
                            else
                            {
                                //
                                // Try non-extended version
                                //
                                _logger.Debug("{0}: Extended firmware version query failed; trying basic version query", System.Reflection.MethodBase.GetCurrentMethod().Name);
                                hasData = DeviceInfoUtil.GetFirmwareVersion(vid, pid, deviceUsagePage, out major, out minor);
                                if (hasData)
                                {
                                    firmwareVersion = String.Format("{0}.{1}.0.0", major, minor);
                                    _logger.Debug("{0}: Firmware version for device [{1}] is [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, pid, firmwareVersion);
                                }
                                else
                                {
                                    // no valid data
                                    _logger.Debug("{0}: Basic firmware version query failed -- could not determine version of device: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, pid);
                                }
                            }
                        }
                    }
                    else
                    {
                        _logger.Debug("{0}: Failed to communicate with device: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, pid);
                    }
                }
                catch (Exception e)
                {
                    _logger.Debug("{0}: Exception reading firmware version: [{1}]", System.Reflection.MethodBase.GetCurrentMethod().Name, e.ToString());
                }
            }

            return hasData;
        }
        /// <summary>
        /// This wrapper and the next one share _getEditionInformation; each throws away the output
        /// it does not return.
        /// </summary>
        public static bool GetEditionInformation(uint vid, uint pid, out byte edition)
        {
            byte keyboardlayout_discard;
            return _getEditionInformation(vid, pid, out keyboardlayout_discard, out edition);
        }
        public static bool GetKeyboardLayoutInformation(uint vid, uint pid, out byte keyboardLayout)
        {
            byte edition_discard;
            return _getEditionInformation(vid, pid, out keyboardLayout, out edition_discard);
        }
        private static bool _getEditionInformation(uint vid, uint pid, out byte keyboardLayout, out byte edition)
        {
            // Both outputs start at 0xff, and the method returns false unless the interface lookup
            // succeeds and DeviceInfoUtil reports data.
            edition = 0xff;
            keyboardLayout = 0xff;
            bool hasData = false;
            if (pid != 0)
            {
                try
                {
                    if (vid == 0)
                        vid = IXTELIN_VENDOR_ID;

                    _logger.Debug("{0}: Device pid is [{1}]; attempting to read edition information", System.Reflection.MethodBase.GetCurrentMethod().Name, pid);
                    uint deviceUsagePage = 0;
                    if (DeviceInfoUtil.GetDeviceInterfaceNum(vid, pid, out deviceUsagePage))
                    {
                        hasData = DeviceInfoUtil.GetEditionInformation(vid, pid, deviceUsagePage, out keyboardLayout, out edition);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug("{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                }
            }
            return hasData;
        }

        /// <summary>
        /// i last / new list is produced from base list 
        /// </summary>
        /// <param name="updateList"></param>
        /// <returns></returns>
        public static bool IsUpdatePending(List<IxtelinUpdate> updateList, uint pid = 0)
        {
            // Null or empty input returns false without touching the stored lists. Otherwise the
            // method returns true when the updated list has UpdatesRequired above zero.
            if (updateList == null)
                return false;

            if (updateList.Count == 0)
                return false;

            // With no current file, a fresh empty list is used, so every update looks new.
            var prev = Current;
            if (prev == null)
                prev = new UpdaterWorkList();

            foreach (var update in updateList)
            {
                // A firmware update is considered only when IsInstalled reports both named
                // components as installed; until then it is neither added nor changed.
                if ((update.ModuleType != "Firmware") ||
                    (prev.IsInstalled("Common Configurator") && prev.IsInstalled("Common Driver")))
                {
                    var item = new UpdaterWorkItem(update, UpdaterWorkAction.None);

                    var foundItem = prev.FindItem(update);
                    if (foundItem == null)
                    {
                        _logger.Debug("UpdateCheck::Add::name={0}, vers={1}", item.UpdateItem.Name, item.UpdateItem.Version);
                        //
                        // Check firmware version
                        //
                        if (item.UpdateItem.ModuleType == "Firmware")
                        {
                            // A new firmware entry is added only when the device is in bootloader
                            // mode or the update is newer than the version read from the device;
                            // if the version cannot be read, nothing is added.
                            bool updateRequired = false;
                            if (IXTELIN_BOOTLOADER_PID == pid)
                            {
                                updateRequired = true;
                            }
                            else
                            {
                                string currentFirmwareVersion;
                                if (GetFirmwareVersion(IXTELIN_VENDOR_ID, pid, out currentFirmwareVersion))
                                {
                                    // This copy holds the device's version, so IsNewer compares
                                    // the update against the firmware actually on the device.
                                    var newWorkItem = new UpdaterWorkItem(item);
                                    newWorkItem.UpdateItem.Version = currentFirmwareVersion;
                                    if (item.IsNewer(newWorkItem.UpdateItem.Version))
                                        updateRequired = true;
                                }
                            }
                            if (updateRequired)
                            {
                                item.UpdateAction = UpdaterWorkAction.Install;
                                prev.Add(item);
                            }
                        }
                        else
                        {
                            // A new non-firmware update is always added as Install, which raises
                            // UpdatesRequired through Add.
                            item.UpdateAction = UpdaterWorkAction.Install;
                            prev.Add(item);
                        }
                    }
                    else
                    {
                        // if firmware, refresh version info in list
                        if (item.UpdateItem.ModuleType == "Firmware")
                        {
                            string currentFirmwareVersion = "0.0.0.0";
                            if (IXTELIN_BOOTLOADER_PID == pid || GetFirmwareVersion(IXTELIN_VENDOR_ID, pid, out currentFirmwareVersion))
                            {
                                foundItem.UpdateItem.Version = currentFirmwareVersion;
                            }
                        }

                        // 
                        // check to see if previous list has something newer
                        //
                        if (item.IsNewer(foundItem.UpdateItem.Version))
                        {
                            _logger.Debug("UpdateCheck::Upd::name={0}, vers={1}, prev={2}", item.UpdateItem.Name, item.UpdateItem.Version, foundItem.UpdateItem.Version);

                            // The old entry is replaced rather than changed in place. Add counts
                            // the new Update item.
                            item.UpdateAction = UpdaterWorkAction.Update;
                            // The replaced entry's pending Install or Update no longer counts.
                            if (foundItem.UpdateAction == UpdaterWorkAction.Install || foundItem.UpdateAction == UpdaterWorkAction.Update)
                                prev.UpdatesRequired--;
                            // The entry is removed before the new item is added, so the list keeps
                            // a single entry for this name.
                            prev.WorkList.Remove(foundItem);
                            prev.Add(item);
                        }
                        else
                        {
                            // update is not newer, mark as skipped
                            _logger.Debug("UpdateCheck::Skp::name={0}, vers={1}", item.UpdateItem.Name, item.UpdateItem.Version);
                            // Only the action changes; the entry keeps its version and
                            // UpdatesRequired is left as is.
                            foundItem.UpdateAction = UpdaterWorkAction.Skip;
                        }
                    }
                }
            }
            // Every non-empty call saves the updated list as the current file.
            Current = prev;
            return prev.UpdatesRequired > 0;
        }

        /// <summary>
        /// Matches by substring on the first item whose name contains itemName, so "Common Driver"
        /// also matches an item named "Common Driver x64". Returns false when nothing matches, and
        /// otherwise returns that item's InstallCompleted.
        /// </summary>
        public bool IsInstalled(string itemName)
        {
            bool isInstalled = false;
            var item = WorkList.FirstOrDefault(p => p.UpdateItem.Name.Contains(itemName));
            if (item != null)
                isInstalled = item.InstallCompleted;
            return isInstalled;
        }

        /// <summary>
        /// Dropping a cache whose file has been deleted makes the getter reload and return null
        /// instead of a stale list; a file that still exists but has changed is not reloaded.
        /// </summary>
        private static void checkFiles()
        {
            string filePath = Path.Combine(localSpec.FolderName, nameCurrent);
            if (!File.Exists(filePath))
                _current = null;

            filePath = Path.Combine(localSpec.FolderName, namePrevious);
            if (!File.Exists(filePath))
                _previous = null;
        }

        public static UpdaterWorkList Current
        {
            get
            {
                checkFiles();

                // The list is loaded only when the cache is empty, and LastWriteTime is set from
                // the file's timestamp because it is not serialized.
                if (_current == null)
                {
                    // The result is null when LoadObject yields nothing or an object of another
                    // type.
                    _current = LoadObject(typeof(UpdaterWorkList), localSpec, nameCurrent) as UpdaterWorkList;
                    if (_current != null)
                    {
                        string filePath = Path.Combine(localSpec.FolderName, nameCurrent);
                        _current.LastWriteTime = File.GetLastWriteTime(filePath);
                    }
                }
                return _current;
            }
            set
            {
                // Assigning null deletes the stored setting; any other value is saved at once, so
                // each assignment costs a write.
                _current = value;
                if (_current == null)
                {
                    Singleton<MainStorage>.Instance.DeleteSetting(localSpec, nameCurrent);
                }
                else
                {
                    _current.SaveStorage(localSpec, nameCurrent);
                }
            }
        }

        /// <summary>
        /// Works like Current, but on the previous file; ItemCompleted reads it to restore versions
        /// for skipped items.
        /// </summary>
        public static UpdaterWorkList Previous
        {
            get
            {
                checkFiles();

                if (_previous == null)
                {
                    _previous = LoadObject(typeof(UpdaterWorkList), localSpec, namePrevious) as UpdaterWorkList;
                    if (_previous != null)
                    {
                        string filePath = Path.Combine(localSpec.FolderName, namePrevious);
                        _previous.LastWriteTime = File.GetLastWriteTime(filePath);
                    }
                }
                return _previous;
            }
            set
            {
                _previous = value;
                if (_previous == null)
                {
                    Singleton<MainStorage>.Instance.DeleteSetting(localSpec, namePrevious);
                }
                else
                {
                    _previous.SaveStorage(localSpec, namePrevious);
                }
            }
        }
    }
}
