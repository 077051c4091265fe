/*
 * Runs one shared storage service with several jobs. It keeps named settings as files under a
 * per-project folder and copies them to a remote account service through COP requests. It also
 * handles login, profile data, update lookup and update downloads. A write goes to disk first,
 * then to the server unless the spec is local-only, either at once or through a queued upload. A
 * MostRecent read takes the server copy only when it is more than ten seconds newer than the local
 * file. Initialize must run first: it builds the folder roots, starts network watching and creates
 * the account manager. Most server calls return early or fail while no user is logged in.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Xml.Linq;
using System.Net;
using System.Collections.Specialized;
using System.Security.Cryptography;
using System.Drawing;
using Ixtelin.Emily.Common;
using Ionic.Zip;
using Ixtelin.Storage;

using Ixtelin.Storage.COPProtocol;
using Ixtelin.Storage.QueryDevice;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Derives from Singleton&lt;MainStorage&gt; and reaches much of its state through the static
    /// Instance as well as through this. The internal constructor hooks process exit, so shutdown
    /// runs even when Shutdown is never called.
    /// </summary>
    public class MainStorage : Singleton<MainStorage> , IIxtelinStorage
    {
        #region Constants
        /// <summary>
        /// Folder name placed under both CommonApplicationData and LocalApplicationData; changing
        /// it moves every stored setting and account folder.
        /// </summary>
        private const string StorageRoot = "Ixtelin";
        #endregion

        #region Fields
        /// <summary>
        /// Shared by all three WriteSetting overloads, so the local write, server write and
        /// timestamp update of one setting never interleave with another write.
        /// </summary>
        private object writeSettingLock = new object();
        /// <summary>
        /// Window handles that receive network status messages through NotifyNetworkStatus. The
        /// list is a plain List with no lock around it.
        /// </summary>
        internal List<IntPtr> notifyList = new List<IntPtr>();
        /// <summary>
        /// Taken by DeleteSetting, DeleteFolder, deleteLocal and deleteServer. The nested
        /// acquisitions on one thread succeed because a C# lock is reentrant for its owning thread.
        /// </summary>
        private object deleteSettingLock = new object();
        /// <summary>
        /// Pending DataSyncer entries. ResetSyncList replaces the list after a successful login,
        /// and RemoveSyncItem trims it by server-name prefix.
        /// </summary>
        internal List<DataSyncer> SyncList = new List<DataSyncer>();
        /// <summary>
        /// Null means no conflict decision has been made yet. The first OnDataSyncConflict call
        /// fixes the value until ResetSyncList runs or RemoveSyncItem empties the list.
        /// </summary>
        internal DataSyncAction? DefaultSyncAction = null;
        /// <summary>
        /// Serialises the ReadSetting overloads. The int overload calls the string overload while
        /// already holding this lock, which reentrancy allows.
        /// </summary>
        private object readSettingLock = new object();
        /// <summary>
        /// Internal so the singleton base controls creation. The ProcessExit hook calls
        /// internalShutdown, which stops the upload queue and account manager and logs the user
        /// out.
        /// </summary>
        internal MainStorage()
        {
            AppDomain.CurrentDomain.ProcessExit += new EventHandler(internalShutdown);
        }

        /// <summary>
        /// Forces the first NetworkIsUp assignment to log and notify even when the value equals the
        /// default false.
        /// </summary>
        private bool _firstTime = true;

        /// <summary>
        /// Null until StartAccountManager runs; the AccountManager property throws while it is
        /// null.
        /// </summary>
        private AccountManager __accountManager;
        /// <summary>
        /// The logged-in user, or null. Login sets it in finishLogin; ResetCurrentUser clears it.
        /// </summary>
        private IxtelinUser _currentUser;
        /// <summary>
        /// Created lazily by StartASyncManager or UploadSettings and cleared again by
        /// StopASyncManager or ASyncShutdown.
        /// </summary>
        private ASyncManager __asyncManager;
        /// <summary>
        /// Set by Initialize to CommonApplicationData joined with StorageRoot.
        /// </summary>
        private string _storageRoot;
        /// <summary>
        /// Set by Initialize to the storage root joined with the project's display name.
        /// StorageFolder falls back to it on error.
        /// </summary>
        private string _projectRoot;
        private Storage_Project _storageProject;
        private bool _isInitialized;
        private bool _networkIsUp;
        /// <summary>
        /// Holds the watcher created in manageNetwork so it stays referenced while DoSetStatus is
        /// attached to its event.
        /// </summary>
        private NetReachability networkStatus;
        #endregion

        #region Public Properties
        /// <summary>
        /// Becomes true at the end of Initialize; nothing in this class sets it back to false.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return _isInitialized;
            }
            internal set
            {
                _isInitialized = value;
            }
        }
        #endregion

        #region Device IDs
        /// <summary>
        /// Product id that marks a device in bootloader mode, and the vendor id used for every
        /// device built here for update lookups.
        /// </summary>
        private const uint IXTELIN_BOOTLOADER_PID = 0x110D;
        private const uint IXTELIN_VENDOR_ID = 0x1532;
        #endregion

        #region Events
        /// <summary>
        /// Raised synchronously by OnLoginComplete, OnLogoutBegin and OnLogoutComplete on the
        /// thread that logs in or out.
        /// </summary>
        public event LoginComplete LoginComplete;
        public event LogoutBegin LogoutBegin;
        public event LogoutComplete LogoutComplete;
        #endregion

        #region Update checks
        /// <summary>
        /// Returns true only when an update is pending for the product. A full-screen front
        /// application, an empty or null update list, or any exception all yield false.
        /// </summary>
        public bool CheckForUpdates(string productName)
        {
            bool status = false;
            try
            {
                // No server query is made while another application is full screen, so the check
                // is simply skipped rather than reported.
                if (!FullScreenDetect.IsFrontAppInFullScreenMode())
                {
                    List<IxtelinUpdate> updates = Instance.GetUpdateList(productName);
                    if (updates == null)
                    {
                        return false;
                    }
                    if (updates.Count == 0)
                    {
                        return false;
                    }
                    // The second argument is a product id; 0 is passed here because the lookup is
                    // by product name and not by device.
                    status = UpdaterWorkList.IsUpdatePending(updates, 0);
                }
            }
            catch (Exception x)
            {
                // Exceptions from the update query or from manifest parsing end here and leave
                // status false.
                _logger.Debug(x, "GetManifest failed");
            }
            return status;
        }

        /// <summary>
        /// Returns whether an update is pending for the device. notSupported stays true unless the
        /// server lists at least one update for it. While an application is full screen, the method
        /// returns false with notSupported true.
        /// </summary>
        public bool InstallConfigurator(uint pid, out bool notSupported)
        {
            bool status = false;
            notSupported = true;
            if (!FullScreenDetect.IsFrontAppInFullScreenMode())
            {
                uint actualPid = pid;
                // A device in bootloader mode reports the bootloader product id, so the real
                // product id is read from the device before updates are looked up.
                if (IXTELIN_BOOTLOADER_PID == pid)
                {
                    _logger.Debug("{0}: Found device in bootloader mode ... attempting to get its actual pid", MethodBase.GetCurrentMethod().Name);
                    try
                    {
                        // If this lookup throws, actualPid keeps the bootloader id, and updates
                        // are then searched for that id.
                        actualPid = DeviceInfoUtil.GetBootloaderDeviceInfo(IXTELIN_VENDOR_ID, pid);
                        _logger.Debug("{0}: GetBootloaderDeviceInfo() returned with pid value: [{1}]", MethodBase.GetCurrentMethod().Name, actualPid);
                    }
                    catch (Exception x)
                    {
                        _logger.Debug("{0}: Failed to get device's actual pid: [{1}]", MethodBase.GetCurrentMethod().Name, x.Message);
                    }
                }

                IxtelinDevice device = new IxtelinDevice(IXTELIN_VENDOR_ID, actualPid);
                // Exceptions from the server query or manifest parsing are not caught here and
                // reach the caller.
                List<IxtelinUpdate> updates = Instance.GetUpdateList(device);
                if (updates.Count == 0)
                {
                    notSupported = true;
                    status = false;
                }
                else
                {
                    notSupported = false;
                    // The pending check receives the pid the caller passed in, which may be the
                    // bootloader id, while the lookup above used actualPid.
                    status = UpdaterWorkList.IsUpdatePending(updates, pid);
                }
            }
            return status;
        }
        #endregion

        #region IIxtelinStorage Implementation

        /// <summary>
        /// Both GetUpdateList overloads route to the HTTP path; the FTP variants stay callable
        /// directly.
        /// </summary>
        public List<IxtelinUpdate> GetUpdateList( IxtelinDevice device)
        {
            return GetHTTPUpdates(device);
        }

        /// <summary>
        /// Builds the manifest file name from VID and PID; for example VID 10 and PID 20 give
        /// "Device Manifest_10_20.xml". The name is fetched from the FTP host.
        /// </summary>
        public List<IxtelinUpdate> GetFTPUpdates( IxtelinDevice device)
        {
            // FTP
            string manifestName = string.Format("Device Manifest_{0}_{1}.xml", device.VID, device.PID);
            XDocument xml = GetManifest(manifestName);
            List<IxtelinUpdate> list = IxtelinUpdate.ParseModuleList(xml);
            return list;
        }

        /// <summary>
        /// Asks the server for the device's sync data. It then downloads the manifest of each
        /// module listed under every matching Device and merges the modules into one list. If the
        /// request fails, the list is empty.
        /// </summary>
        public List<IxtelinUpdate> GetHTTPUpdates( IxtelinDevice device)
        {
            List<IxtelinUpdate> list = new List<IxtelinUpdate>();
            // query for updates for device
            IxtelinPlatform platform = new IxtelinPlatform(Platforms.Windows7);

            COPRequest req = COPManager.Instance.GetSyncRequest(platform, device);

            XDocument copResult = req.Execute();
            if (req.Success)
            {
                _logger.Debug("SyncGet, XML = {0}", copResult.ToString());

                var deviceInfo = copResult.Descendants("DeviceList");
                // The response may list several devices; only those whose PID element text equals
                // device.PID.ToString() are used, compared as exact strings.
                foreach (var dev in deviceInfo.Descendants("Device"))
                {
                    var devicePID = dev.Element("PID");
                    if (devicePID != null)
                    {
                        if (devicePID.Value == device.PID.ToString())
                        {
                            var clientFileURLs = dev.Descendants("ModuleList").Descendants("Module");
                            foreach (var item in clientFileURLs)
                            {
                                // A Module without a DownloadURL element makes .Value throw on
                                // null, and the exception leaves this method.
                                string downloadURL = item.Element("DownloadURL").Value;
                                string manifest = emilyDownload(downloadURL);
                                // emilyDownload returns null on any download failure, so a missing
                                // or empty manifest skips only that module.
                                if (string.IsNullOrEmpty(manifest))
                                {
                                    _logger.Debug("Sync Manifest is empty");
                                    continue;
                                }
                                // A malformed manifest makes XDocument.Parse throw, which ends the
                                // whole lookup rather than skipping the module.
                                XDocument syncManifestXml = XDocument.Parse(manifest);
                                _logger.Debug("Sync Manifest=\r\n{0}", syncManifestXml.ToString());
                                IxtelinUpdate.AddModules(list, syncManifestXml);
                            }
                        }
                    }
                }
            }
            return list;
        }

        public List<IxtelinUpdate> GetUpdateList( string productName)
        {
            return GetHTTPUpdates(productName);
        }

        /// <summary>
        /// Returns an empty list when GetManifest yields null; otherwise the list parsed from the
        /// "&lt;product&gt; Manifest.xml" file on the FTP host.
        /// </summary>
        public List<IxtelinUpdate> GetFTPUpdates( string productName)
        {
            List<IxtelinUpdate> list = new List<IxtelinUpdate>();
            string manifestName = string.Format("{0} Manifest.xml", productName);
            XDocument xml = GetManifest(manifestName);
            if (xml != null)
            {
                list = IxtelinUpdate.ParseModuleList(xml);
            }
            return list;
        }

        /// <summary>
        /// Same flow as the device overload, except that every Module in the response is used; no
        /// Device or PID filter applies.
        /// </summary>
        public List<IxtelinUpdate> GetHTTPUpdates( string productName)
        {
            List<IxtelinUpdate> list = new List<IxtelinUpdate>();

            // query for updates for product
            IxtelinPlatform platform = new IxtelinPlatform(Platforms.Windows7);
            COPRequest req = COPManager.Instance.GetProductRequest(platform, productName);

            XDocument copResult = req.Execute();
            if (req.Success)
            {
                _logger.Debug("ProductGet, XML = {0}", copResult.ToString());

                var downloadURLs = copResult.Descendants("ModuleList").Descendants("Module");
                foreach (var item in downloadURLs)
                {
                    string downloadURL = item.Element("DownloadURL").Value;
                    string manifest = emilyDownload(downloadURL);
                    if (string.IsNullOrEmpty(manifest))
                    {
                        _logger.Debug("Prod Manifest is empty");
                        continue;
                    }
                    XDocument manifestXml = XDocument.Parse(manifest);
                    _logger.Debug("Prod Manifest=\r\n{0}", manifestXml.ToString());
                    IxtelinUpdate.AddModules(list, manifestXml);
                }
            }
            return list;
        }

        /// <summary>
        /// Downloads and merges the manifest for each link the product response lists. A failed
        /// download hands null to XDocument.Parse, which throws.
        /// </summary>
        private List<IxtelinUpdate> decodeProductInfo(XDocument copResult)
        {
            List<IxtelinUpdate> list = new List<IxtelinUpdate>();

            // get prod update(s)
            ProductGetResponse product = new ProductGetResponse(copResult);
            foreach (string link in product.DownloadURLs)
            {
                string manifest = emilyDownload(link);
                XDocument prodManifest = XDocument.Parse(manifest);

                _logger.Debug("Update Manifest for {0}, XML=\r\n\r\n{1}\r\n\r\n", link, prodManifest.ToString());

                IxtelinUpdate.AddModules(list, prodManifest);
            }

            return list;
        }

        /// <summary>
        /// Returns null when the module element has no child named "downloadURL", or when the
        /// download or parse throws. Failures are logged, not raised.
        /// </summary>
        private XDocument getModuleInfo(XElement moduleElement)
        {
            XDocument info = null;
            try
            {
                // get module details
                XElement downloadElement = moduleElement.Element("downloadURL");
                if (downloadElement != null)
                {
                    string manifest = emilyDownload(downloadElement.Value);
                    info = XDocument.Parse(manifest);
                }
            }
            catch (Exception x)
            {
                _logger.Debug(x, "bad module info");
            }
            return info;
        }

        /// <summary>
        /// Fetches a URL as text with the shared User-Agent header. Any failure is logged and
        /// yields null, so every caller must treat null as missing.
        /// </summary>
        private string emilyDownload(string downloadURL)
        {
            string content = null;
            using (WebClient client = new WebClient())
            {
                try
                {
                    _logger.Debug("Download from {0}", downloadURL);
                    client.Headers["User-Agent"] = downloadHeaders;
                    content = client.DownloadString(downloadURL);
                } catch( Exception dx )
                {
                    _logger.Debug(dx, "Download failed");
                    content = null;
                }
            }
            return content;
        }

        /// <summary>
        /// Returns null when the download fails or is empty, so callers can tell a missing manifest
        /// apart from a parsed one.
        /// </summary>
        private XDocument getProductInfo(ProductFile product)
        {
            XDocument doc = null;
            string manifest = emilyDownload(product.DownloadURL);
            if (!string.IsNullOrEmpty(manifest))
            {
                // create xdoc
                doc = XDocument.Parse(manifest);
            }
            return doc;
        }

        // server methods
        public void DeleteServerSetting( StorageSpecification storageSpec, string name)
        {
            // make sure we have proper authentication
            if (CurrentUser == null)
            {
                _logger.Debug("DeleteSetting: NOT LOGGED IN");
                storageSpec.SaveResultServer = Storage_SaveResult.Failed_NotAuthenticated;
                return;
            }

            // path is the device name , including optional subfolder for hardware settings
            string path = storageSpec.ServerName;

            COPRequest req = COPManager.Instance.GetDeleteSettingRequest(CurrentUser, path, name);
            req.Execute();

            // The server path is the spec's ServerName and may include a subfolder.
            if (req.Success)
            {
                _logger.Debug("SettingDeleted: path={0}, name={1}", path, name);
                storageSpec.SaveResultServer = Storage_SaveResult.Success;
            }
            else if (req.StatusResponse.RequestStatus.ErrorCodes.Count > 0 && req.StatusResponse.RequestStatus.ErrorCodes.Contains("4116"))
            {
                _logger.Debug("SettingDeleted:NotFound path={0}, name={1}", path, name);
                storageSpec.SaveResultServer = Storage_SaveResult.Success;
            }
            else
            {
                _logger.Debug("SettingDelete FAILED: path={0}, name={1}", path, name);
                storageSpec.SaveResultServer = Storage_SaveResult.Failed_ServerNotAvailable;
            }
        }

        // data methods
        public void WriteSetting( StorageSpecification spec, string settingName, string settingValue)
        {
            // write to local storage
            lock (writeSettingLock)
            {
                string filename;
                // WriteInitialize is given the value, and its result decides whether any write
                // happens.
                if (spec.WriteInitialize(settingValue))
                {
                    filename = writeLocal(spec, settingName, settingValue);            
                    if (spec.SavePreference != Storage_SavePreference.LocalOnly)
                    {
                        writeServer(spec, settingName, settingValue);
                    }
                    // TimestampServer is the time writeLocal stored, or the server's update time
                    // when a synchronous server write succeeded. Later reads take this file time
                    // as TimestampLocal and compare it with the server copy.
                    System.IO.File.SetLastWriteTime(filename, spec.TimestampServer);
                    spec.checkWriteResult();
                }
            }
        }

        /// <summary>
        /// Unlike the string and byte overloads, this one calls WriteInitialize without the value
        /// and always proceeds. The int is stored as its decimal text.
        /// </summary>
        public void WriteSetting( StorageSpecification spec, string settingName, int settingValue)
        {
            // write to local storage
            lock (writeSettingLock)
            {
                string filename;

                spec.WriteInitialize();
                filename = writeLocal(spec, settingName, settingValue.ToString());
                if (spec.SavePreference != Storage_SavePreference.LocalOnly)
                {
                    // The int overload of writeServer always sends at once, even when the spec
                    // asks for a queued upload.
                    writeServer(spec, settingName, settingValue);
                }
                File.SetLastWriteTime(filename, spec.TimestampServer);

                spec.checkWriteResult();
            }
        }

        /// <summary>
        /// Same sequence as the string overload. A null value is written locally as an empty file
        /// by writeLocal.
        /// </summary>
        public void WriteSetting( StorageSpecification spec, string settingName, byte[] settingValue)
        {
            // write to local storage
            lock (writeSettingLock)
            {
                string filename;
                if (spec.WriteInitialize(settingValue))
                {
                    filename = writeLocal(spec, settingName, settingValue);
                    if (spec.SavePreference != Storage_SavePreference.LocalOnly)
                    {
                        writeServer(spec, settingName, settingValue);
                    }
                    File.SetLastWriteTime(filename, spec.TimestampServer);

                    spec.checkWriteResult();
                }
            }
        }

        /// <summary>
        /// File.WriteAllText overwrites any existing file. Both TimestampLocal and TimestampServer
        /// are set to the same current local time, so a later synchronous server write can move
        /// only TimestampServer.
        /// </summary>
        private string writeLocal(StorageSpecification spec, string settingName, string settingValue)
        {
            string filename = spec.GetFilename(settingName);

            File.WriteAllText(filename, settingValue);

            // Exceptions from the file write, for example a missing folder or a locked file, leave
            // here before any timestamp or status changes and reach WriteSetting's caller.
            spec.TimestampLocal = spec.TimestampServer = TimeManager.NowToLocalTime();
            spec.SaveResultLocal = Storage_SaveResult.Success;

            _logger.Debug("StorageSave={0}", filename);

            return filename;
        }
        /// <summary>
        /// Writes null as a zero-length file so a later read finds the setting with no bytes rather
        /// than no setting.
        /// </summary>
        private string writeLocal(StorageSpecification spec, string settingName, byte[] settingValue)
        {
            string filename = spec.GetFilename(settingName);

            File.WriteAllBytes(filename, (settingValue == null) ? new byte[0] : settingValue);

            spec.TimestampLocal = spec.TimestampServer = TimeManager.NowToLocalTime();
            spec.SaveResultLocal = Storage_SaveResult.Success;

            _logger.Debug("StorageSave={0}", filename);

            return filename;
        }
        /// <summary>
        /// With a ServerASync preference the setting is queued and reported as
        /// Success_QueuedForServer. Otherwise the text is sent at once as Base64 of its UTF-8
        /// bytes; for example "ab" becomes "YWI=". Null and empty both send an empty string.
        /// </summary>
        private void writeServer(StorageSpecification spec, string settingName, string settingValue)
        {
            if (spec.SavePreference == Storage_SavePreference.ServerASync)
            {
                StorageSetting item = new StorageSetting(spec, settingName, settingValue);
                item.QueueForServer();
                spec.SaveResultServer = Storage_SaveResult.Success_QueuedForServer;
            }
            else
            {
                if (string.IsNullOrEmpty(settingValue))
                {
                    writeServerData(spec, settingName, string.Empty, SettingEncoding.Text);
                }
                else
                {
                    string encodedString = Convert.ToBase64String(Encoding.UTF8.GetBytes(settingValue));
                    writeServerData(spec, settingName, encodedString, SettingEncoding.Text);
                }
            }
        }

        /// <summary>
        /// Sends the decimal text of the number, UTF-8 and Base64 encoded, tagged as Text. It
        /// ignores the save preference.
        /// </summary>
        private void writeServer(StorageSpecification spec, string settingName, int settingValue)
        {
            string encodedString = Convert.ToBase64String(Encoding.UTF8.GetBytes(settingValue.ToString()));
            writeServerData(spec, settingName, encodedString, SettingEncoding.Text);
        }

        /// <summary>
        /// Binary values are Base64 encoded directly, with no UTF-8 step, and tagged as Binary so a
        /// reader knows not to decode them as text.
        /// </summary>
        private void writeServer(StorageSpecification spec, string settingName, byte[] settingValue)
        {
            if (spec.SavePreference == Storage_SavePreference.ServerASync)
            {
                // The queued branch leaves SaveResultServer unchanged, unlike the string overload,
                // which records Success_QueuedForServer.
                StorageSetting item = new StorageSetting(spec, settingName, settingValue);
                item.QueueForServer();
            }
            else
            {
                if (settingValue == null)
                {
                    writeServerData(spec, settingName, string.Empty, SettingEncoding.Binary);
                }
                else
                {
                    string encodedString = Convert.ToBase64String(settingValue);
                    writeServerData(spec, settingName, encodedString, SettingEncoding.Binary);
                }
            }
        }
        /// <summary>
        /// Sends one encoded value through PutSetting and maps its status onto the spec. Only
        /// Success sets TimestampServer, to the server's update time, and returns true; every other
        /// status returns false.
        /// </summary>
        internal bool writeServerData(StorageSpecification spec, string settingName, string settingValue, SettingEncoding encoding)
        {
            bool status = false;
            PutSettingRequest req = new PutSettingRequest(spec.ServerName, settingName, settingValue, (int)encoding);
            PutSettingResponse response = PutSetting(req);
            switch (response.Status)
            {
                case SettingStatus.Success:
                    spec.SaveResultServer = Storage_SaveResult.Success;
                    spec.TimestampServer = response.UpdateTime;
                    status = true;
                    break;
                case SettingStatus.NotAuthenticated:
                    spec.SaveResultServer = Storage_SaveResult.Failed_NotAuthenticated;
                    break;
                // Any status other than Success or NotAuthenticated, including
                // ServiceNotAvailable, is reported as Failed_ServerNotAvailable.
                default:
                    spec.SaveResultServer = Storage_SaveResult.Failed_ServerNotAvailable;
                    break;
            }
            return status;
        }

        // server-notification registration
        public bool RegisterForNetworkStatus(IntPtr windowHandle)
        {
            bool status = true;
            if (!notifyList.Contains(windowHandle))
            {
                notifyList.Add(windowHandle);
            }

            // notify new status
            NotifyStatusUpDown();

            return status;
        }

        /// <summary>
        /// Removing an unknown handle is a no-op; the method always returns true.
        /// </summary>
        public bool UnRegisterForNetworkStatus(IntPtr windowHandle)
        {
            bool status = true;
            if (notifyList.Contains(windowHandle))
            {
                notifyList.Remove(windowHandle);
            }
            return status;
        }

        /// <summary>
        /// Reads the status through Instance.NetworkIsUp, which is the last value DoSetStatus
        /// stored.
        /// </summary>
        public void NotifyStatusUpDown()
        {
            NotifyStatusUpDown(Instance.NetworkIsUp);
        }

        public void NotifyStatusUpDown(bool networkIsUp)
        {
            NotifyNetworkStatus((networkIsUp) ? NetworkStatus.NETWORK_ISUP : NetworkStatus.NETWORK_ISDOWN);
        }

        /// <summary>
        /// Posts message 0x413 to each registered window, with the status value in wParam and zero
        /// in lParam. A failure for one handle is logged and the loop continues with the others.
        /// </summary>
        internal void NotifyNetworkStatus(NetworkStatus status)
        {
            if(notifyList.Count > 0)
            {
                // The enum is cast through int so its numeric value fits into the pointer-sized
                // wParam.
                IntPtr wParm = (IntPtr)(int)status;
                _logger.Debug("NETSTAT:Notify, status={0}, count={1}", status, notifyList.Count);

                foreach (IntPtr hndl in notifyList)
                {
                    try
                    {
                        Interop.PostMessage(hndl, 0x413, wParm, IntPtr.Zero);
                    }
                    catch( Exception x )
                    {
                        _logger.Debug(x, "PostMessage failed, hndl={0}, status={1}", hndl, status);
                    }
                }
            }
        }

        #endregion

        #region Login/Logout Methods
        /// <summary>
        /// Raised from finishLogin after _currentUser is set, so handlers can read CurrentUser.
        /// </summary>
        protected void OnLoginComplete(IxtelinUser currentUser)
        {
            if (LoginComplete != null)
                LoginComplete(currentUser);
        }

        protected void OnLogoutBegin(IxtelinUser currentUser)
        {
            if (LogoutBegin != null)
                LogoutBegin(currentUser);
        }

        protected void OnLogoutComplete()
        {
            if (LogoutComplete != null)
                LogoutComplete();
        }

        internal static string __username = "test.user@example.com";
        /// <summary>
        /// The password comes from application settings, read once when the static field is
        /// initialised.
        /// </summary>
        internal static string __password = StorageSettings.Default.TestPassword;
        /// <summary>
        /// Logs in with the fixed test account through the normal Authenticate path, so the same
        /// events and state changes follow.
        /// </summary>
        public void AuthenticateForTest()
        {
            LoginRequest request = new LoginRequest();
            request.Username = __username;
            request.Password = __password;
            Authenticate(request);
        }

        public void AuthenticateForTest( string username, string password)
        {
            LoginRequest request = new LoginRequest();
            request.Username = username;
            request.Password = password;
            Authenticate(request);
        }

        /// <summary>
        /// Tries a server login first. If that fails with the network unavailable and the saved
        /// login matches, it logs in offline instead; otherwise it returns InvalidData with the
        /// server's error details. A successful login of either kind also clears the sync list and
        /// any earlier conflict choice.
        /// </summary>
        public LoginResponse Authenticate(LoginRequest request)
        {
            LoginResponse response = new LoginResponse();

            COPRequest copRequest = COPManager.Instance.GetLoginRequest(request);
            XDocument copResponse = copRequest.Execute();
            if (copRequest.Success)
            {
                // The server IP reported by the request is stored on the user.
                response = finishLogin(request, copResponse, false, copRequest.StatusResponse.RequestStatus.ServerIP);
            }
            else if( isOfflineLogin(request, copRequest ) )
            {
                // Offline logins store a fixed server address, since no server responded.
                response = finishLogin(request, copResponse, true, "192.168.1.1");
            }
            else
            {
                // Failure copies the server's error number, message and codes into the response,
                // and the current user is left as it was.
                response.UserName = request.Username;
                response.NickName = string.Empty;
                response.ResponseCode = copRequest.StatusResponse.Status.Errno;
                response.ResponseMessage = copRequest.StatusResponse.Status.Message;
                response.ErrorCodes = copRequest.StatusResponse.RequestStatus.ErrorCodes;
                response.Status = LoginStatus.InvalidData;
            }
            if (response.Status == LoginStatus.Success)
                ResetSyncList();

            return response;
        }
        /// <summary>
        /// Builds the success response and creates or reuses the local account from the server
        /// reply. It then stores the server IP and raises LoginComplete. In offline mode the reply
        /// passed in is the one from the failed request.
        /// </summary>
        private LoginResponse finishLogin(LoginRequest request, XDocument copResponse, bool isOfflineMode, string serverIP)
        {
            LoginResponse response = new LoginResponse();
            response.UserName = request.Username;
            response.NickName = string.Empty;
            response.ResponseCode = 0;
            response.ResponseMessage = "login succeeded";
            response.ErrorCodes = new List<string>();
            response.Status = LoginStatus.Success;

            // setup user-account, creates if not already existing
            _currentUser = Instance.AccountManager.CreateAccount(request, copResponse, isOfflineMode);
            _currentUser.ServerIP = serverIP;

            _logger.Debug("Login complete::mode={0}, account={1}", 
                                        isOfflineMode ? "OFFLINE" : "online ", 
                                        request.Username);

            // send event to say we have changed the status
            OnLoginComplete(CurrentUser);

            return response;
        }

        /// <summary>
        /// Offline login is allowed only when the failure carries exactly one error code, that code
        /// parses as NetworkNotAvailable, and the stored login list accepts the username and
        /// password. Anything else returns false.
        /// </summary>
        private bool isOfflineLogin(LoginRequest request, COPRequest copRequest)
        {
            bool status = false;

            if (copRequest.StatusResponse.RequestStatus.ErrorCodes.Count == 1)
            {
                int errorCode = 0;
                if (Int32.TryParse(copRequest.StatusResponse.RequestStatus.ErrorCodes[0], out errorCode))
                {
                    switch (errorCode)
                    {
                        case (int)COPErrorCode.NetworkNotAvailable:
                            // failed to lookup AccountInfo
                            if (IxtelinLogins.IsValidLogin(request.Username, request.Password))
                            {
                                status = true;
                            }
                            break;

                        default:
                            break;
                    }
                }
            }
            return status;
        }
        /// <summary>
        /// try to login with "current" user
        /// </summary>
        /// <returns></returns>
        public bool TryLastLogin()
        {
            SavedCredentials creds = SavedCredentials.LoadCredentials();
            // A saved record with an empty user name or password is treated as absent, and no
            // request is made.
            if (creds != null && !string.IsNullOrEmpty(creds.UserName) && !string.IsNullOrEmpty(creds.Password))
            {
                _logger.Debug("AutoLogin, user={0}", creds.UserName);

                LoginRequest request = new LoginRequest(creds.UserName, creds.GetPassword());
                this.Authenticate(request);
            }

            return CurrentUser != null;
        }

        /// <summary>
        /// Does nothing unless auto-login is enabled. Either way it returns whether a user is
        /// currently logged in.
        /// </summary>
        public bool TryAutoLogin()
        {
            if (IxtelinLogins.AutoLoginEnabled)
            {
                TryLastLogin();
            }

            return CurrentUser != null;
        }

        /// <summary>
        /// Returns the server's error number and message either way. ErrorCodes is filled only on
        /// failure, and only when the server sent at least one code.
        /// </summary>
        public RegisterUserResponse RegisterUser(RegisterUserRequest request)
        {
            RegisterUserResponse response = new RegisterUserResponse();

            
            COPRequest copRequest = COPManager.Instance.GetRegisterRequest(request);
            copRequest.Execute();
            if (copRequest.Success)
            {
                response.ResponseCode = copRequest.StatusResponse.Status.Errno;
                response.ResponseMessage = copRequest.StatusResponse.Status.Message;
                response.Status = RegisterUserStatus.Success;
            }
            else
            {
                response.ResponseCode = copRequest.StatusResponse.Status.Errno;
                response.ResponseMessage = copRequest.StatusResponse.Status.Message;
                response.Status = RegisterUserStatus.InvalidData;
                if (copRequest.StatusResponse.RequestStatus.ErrorCodes.Count > 0)
                {
                    response.ErrorCodes = copRequest.StatusResponse.RequestStatus.ErrorCodes;
                }
            }

            return response;
        }

        /// <summary>
        /// Ends the session with no events and without stopping the upload queue. The server logout
        /// is sent even for offline users, and any exception from it is swallowed. Used by
        /// doShutdown.
        /// </summary>
        public void QuickLogout()
        {
            // just destroy the user-context
            if (CurrentUser != null)
            {
                try
                {
                    COPRequest logoutReq = COPManager.Instance.GetLogoutRequest(CurrentUser);
                    logoutReq.Execute();
                }
                catch(Exception)
                {
                }
                ResetCurrentUser();
            }
        }

        /// <summary>
        /// Full logout. It raises LogoutBegin, stops the upload queue, logs out on the server when
        /// online, clears the user and raises LogoutComplete, in that order.
        /// </summary>
        public void Logout()
        {
            if (CurrentUser == null)
                return;

            OnLogoutBegin(CurrentUser);
            // The queue is stopped before the server session ends, so queued uploads still go out
            // under the current login.
            StopASyncManager();

            // if NOT-offline, need to log-out from server
            if (! CurrentUser.OfflineMode)
            {
                COPRequest logoutReq = COPManager.Instance.GetLogoutRequest(CurrentUser);
                logoutReq.Execute();
            }

            ResetCurrentUser();

            OnLogoutComplete();
        }

        /// <summary>
        /// Same response mapping as RegisterUser: the server's error number and message in both
        /// cases, and error codes only on failure.
        /// </summary>
        public ChangePasswordResponse ChangePassword(ChangePasswordRequest request)
        {
            ChangePasswordResponse response = new ChangePasswordResponse();

            
            COPRequest copRequest = COPManager.Instance.GetChangePasswordRequest(request);
            copRequest.Execute();
            if (copRequest.Success)
            {
                response.ResponseCode = copRequest.StatusResponse.Status.Errno;
                response.ResponseMessage = copRequest.StatusResponse.Status.Message;
                response.Status = ChangePasswordStatus.Success;
            }
            else
            {
                response.ResponseCode = copRequest.StatusResponse.Status.Errno;
                response.ResponseMessage = copRequest.StatusResponse.Status.Message;
                response.Status = ChangePasswordStatus.InvalidData;
                if (copRequest.StatusResponse.RequestStatus.ErrorCodes.Count > 0)
                {
                    response.ErrorCodes = copRequest.StatusResponse.RequestStatus.ErrorCodes;
                }
            }

            return response;
        }

        /// <summary>
        /// Upgrades an offline session by logging in with the saved credentials. On success it
        /// copies the first returned user's ID and token onto both CurrentUser and its UserAccount.
        /// If no User element comes back, the session stays offline and NotLoggedIn is returned.
        /// </summary>
        public LoginStatus SwitchToOnlineMode()
        {
            if (CurrentUser == null)
                return LoginStatus.NotLoggedIn;

            // if already online, do nothing
            if (!CurrentUser.OfflineMode)
                return LoginStatus.Success;

            SavedCredentials cred = IxtelinLogins.FindCredentials(CurrentUser);
            if( cred == null )
                return LoginStatus.NoCredentials;

            // try to login with server
            LoginRequest request = new LoginRequest(cred.UserName, cred.GetPassword());
            COPRequest copRequest = COPManager.Instance.GetLoginRequest(request);
            XDocument copResponse = copRequest.Execute();
            if (copRequest.Success)
            {
                // Missing ID or Token elements become empty strings instead of null, through the
                // ?? operator.
                var users = copResponse.Descendants("User");
                var userInfo = users
                    .Select(rec => new
                        {
                            id = (string)rec.Element("ID") ?? string.Empty,
                            token = (string)rec.Element("Token") ?? string.Empty
                        })
                    .FirstOrDefault();

                if (userInfo != null)
                {
                    CurrentUser.OfflineMode = false;
                    CurrentUser.ServerID = userInfo.id;
                    CurrentUser.ServerToken = userInfo.token;
                    CurrentUser.UserAccount.ServerID = userInfo.id;
                    CurrentUser.UserAccount.ServerToken = userInfo.token;

                    return LoginStatus.Success;
                }
            }

            return LoginStatus.NotLoggedIn;
        }


        /// <summary>
        /// Returns true whenever the request succeeds, even if no Code element is found; deviceInfo
        /// then stays empty. The Code text is found by taking the first match at each level:
        /// DeviceList, Device, Data, Code.
        /// </summary>
        public bool GetDeviceInfo(int VID, int PID, string serialNumber, out string deviceInfo)
        {
            bool status = false;
            deviceInfo = string.Empty;

            if (CurrentUser == null)
                return false;

            // The int arguments are cast to uint without a range check, so a negative VID wraps to
            // a large value, for example -1 to 4294967295.
            IxtelinDevice device = new IxtelinDevice((uint)VID, (uint)PID);
            COPRequest copRequest = COPManager.Instance.GetDeviceInfoRequest(CurrentUser, device, serialNumber);
            XDocument copResponse = copRequest.Execute();
            if (copRequest.Success)
            {
                status = true;

                XElement deviceInfoElement = copResponse.Descendants("DeviceList")
                    .Descendants("Device")
                    .FirstOrDefault();
                if( deviceInfoElement != null )
                {
                    XElement dataElement = deviceInfoElement.Descendants("Data")
                        .FirstOrDefault();
                    if( dataElement != null )
                    {
                        XElement codeElement = dataElement.Descendants("Code")
                            .FirstOrDefault();
                        if( codeElement != null )
                        {
                            deviceInfo = codeElement.Value;
                        }
                    }
                }
                
            }
            else
            {
                status = false;
            }

            return status;
        }
        #endregion

        #region Account Methods
        /// <summary>
        /// Throws until Initialize has called StartAccountManager, and again after
        /// StopAccountManager.
        /// </summary>
        public AccountManager AccountManager
        {
            get
            {
                if (__accountManager == null)
                {
                    throw new InvalidOperationException("Storage not initialized");
                }

                return __accountManager;
            }
        }
        /// <summary>
        /// Idempotent: a second call returns the existing manager and ignores the project argument.
        /// </summary>
        internal AccountManager StartAccountManager(Storage_Project project)
        {
            if (__accountManager == null)
            {
                __accountManager = new AccountManager(project);
            }
            return __accountManager;
        }
        internal void StopAccountManager()
        {
            if (__accountManager != null)
            {
                __accountManager.Shutdown();
                __accountManager = null;
            }
        }
        #endregion

        #region Object Methods
        public IxtelinUser CurrentUser
        {
            get
            {
                return _currentUser;
            }
        }

        /// <summary>
        /// Logs the user's e-mail address, or "no-user", before clearing the field. No events are
        /// raised here.
        /// </summary>
        internal void ResetCurrentUser()
        {
            string account = (_currentUser == null) ? "no-user" : _currentUser.EMailAddress;
            _logger.Debug("reset-[{0}]", account);
            _currentUser = null;
        }

        #endregion

        #region AsyncManager
        /// <summary>
        /// Builds the manager from the Project property only when none exists; it does not call
        /// start, which UploadSettings does.
        /// </summary>
        public void StartASyncManager()
        {
            if (__asyncManager == null)
            {
                __asyncManager = new ASyncManager(Project);
            }
        }

        public void StopASyncManager()
        {
            if (__asyncManager != null)
            {
                __asyncManager.Shutdown();
                __asyncManager = null;
            }
        }

        /// <summary>
        /// Makes sure a manager exists and then starts its upload processing.
        /// </summary>
        internal void UploadSettings()
        {
            if (__asyncManager == null)
            {
                StartASyncManager();
            }

            if (__asyncManager != null)
            {
                __asyncManager.start();
            }
        }

        /// <summary>
        /// Shuts down and clears the manager exactly as StopASyncManager does.
        /// </summary>
        public void ASyncShutdown()
        {
            if (__asyncManager != null)
            {
                __asyncManager.Shutdown();
                __asyncManager = null;
            }
        }
        #endregion

        #region Delete methods

        /// <summary>
        /// Deletes the local file and then, unless the spec is local-only, the server copy. Results
        /// land in the spec's SaveResultLocal and SaveResultServer.
        /// </summary>
        public void DeleteSetting( StorageSpecification spec, string settingName)
        {
            lock (deleteSettingLock)
            {
                deleteLocal(spec, settingName);
                if (spec.SavePreference != Storage_SavePreference.LocalOnly)
                {
                    deleteServer(spec, settingName);
                }
            }
        }
        /// <summary>
        /// Deletes every setting file directly inside the subfolder, locally and on the server as
        /// the spec's save preference says, and then removes the folder. An empty subFolder does
        /// nothing, and any exception is logged, which can leave the deletion half done.
        /// </summary>
        public void DeleteFolder( StorageSpecification spec, string subFolder)
        {
            lock (deleteSettingLock)
            {
                try
                {
                    if (!string.IsNullOrEmpty(subFolder))
                    {
                        string pathname = Path.Combine(spec.FolderName, subFolder);
                        if (Directory.Exists(pathname))
                        {
                            // enumerate & delete all settings in folder
                            string[] filenames = Directory.GetFiles(pathname);
                            _logger.Debug("DELFLDR::Count={0}, Path={1}", filenames.Length, pathname);

                            // build new spec with new leaf folder
                            StorageSpecification newSpec = new StorageSpecification();
                            newSpec.UserPreference = spec.UserPreference;
                            newSpec.Project = spec.Project;
                            newSpec.ProjectFolder = Path.Combine(spec.ProjectFolder, subFolder);
                            newSpec.LoadPreference = spec.LoadPreference;
                            newSpec.SavePreference = spec.SavePreference;

                            // Directory.GetFiles lists only the top level, so files in deeper
                            // folders get no server delete. They are removed locally only by the
                            // recursive Directory.Delete below.
                            foreach (string filename in filenames)
                            {
                                string settingName = Path.GetFileName(filename);
                                DeleteSetting(newSpec, settingName);
                            }

                            // folder should now be empty
                            _logger.Debug("DELFLDR::Deleted {0}", pathname);

                            Directory.Delete(pathname, true);
                        }
                    }
                }
                catch (Exception x)
                {
                    _logger.Debug(x, "Delete folder failed");
                }

            }
        }

        /// <summary>
        /// A missing file also counts as success, so deleting twice, or deleting something never
        /// saved, does not fail.
        /// </summary>
        private void deleteLocal( StorageSpecification spec, string settingName)
        {
            lock (deleteSettingLock)
            {
                string filename = spec.GetFilename(settingName);
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                    spec.SaveResultLocal = Storage_SaveResult.Success;
                    _logger.Debug("Delete: filename={0}", filename);
                }
                else
                {
                    // file NOT found, succeed without setting status (fail)
                    spec.SaveResultLocal = Storage_SaveResult.Success;
                    _logger.Debug("Delete-NOT FOUND: filename={0}", filename);
                }
            }
        }

        /// <summary>
        /// A queued delete is reported as Success_QueuedForServer. A synchronous one sets its own
        /// result through DeleteServerSetting, including Failed_NotAuthenticated when no user is
        /// logged in.
        /// </summary>
        private void deleteServer(StorageSpecification spec, string settingName)
        {
            lock (deleteSettingLock)
            {
                if (spec.SavePreference == Storage_SavePreference.ServerASync)
                {
                    StorageSetting item = StorageSetting.StorageDelete(spec, settingName);
                    item.QueueForServer();
                    spec.SaveResultServer = Storage_SaveResult.Success_QueuedForServer;
                }
                else
                {
                    DeleteServerSetting(spec, settingName);
                }
            }
        }
        #endregion

        #region settings
        /// <summary>
        /// Without a user it returns NotAuthenticated with code -1. On success the first returned
        /// Setting element becomes SettingData, read with its UpdateTimestamp. Any request failure
        /// is reported as ServiceNotAvailable.
        /// </summary>
        public GetSettingResponse GetSetting(GetSettingRequest request)
        {
            if (CurrentUser == null)
            {
                return new GetSettingResponse
                {
                    ResponseCode = -1,
                    ResponseMessage = "Not Authenticated",
                    Status = SettingStatus.NotAuthenticated
                };
            }

            GetSettingResponse response = new GetSettingResponse();
            COPRequest req = COPManager.Instance.GetGetSettingRequest(CurrentUser, request);
            req.Execute();
            if (req.Success)
            {
                var setting = req.ResponseData.Descendants("Setting")
                    .Select(rec => new SettingInfo(rec, "UpdateTimestamp"))
                    .FirstOrDefault();

                response.SettingData = new SettingDefinition(setting);
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.Status = SettingStatus.Success;
            }
            else
            {
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.Status = SettingStatus.ServiceNotAvailable;
            }
            return response;
        }

        /// <summary>
        /// Without a user it returns NotAuthenticated with code -1. Success needs both a successful
        /// request and a Setting element in the reply. Its server timestamp is converted to local
        /// time in UpdateTime, which writeServerData stores as TimestampServer.
        /// </summary>
        public PutSettingResponse PutSetting(PutSettingRequest request)
        {
            if (CurrentUser == null)
            {
                return new PutSettingResponse
                {
                    ResponseCode = -1,
                    ResponseMessage = "Not Authenticated",
                    Status = SettingStatus.NotAuthenticated
                };
            }

            PutSettingResponse response = new PutSettingResponse();
            COPRequest req = COPManager.Instance.GetPutSettingRequest(CurrentUser, request);
            req.Execute();
            // The response data is read before Success is checked, so this query also runs for
            // failed requests.
            var setting = req.ResponseData.Descendants("Setting")
                .Select(rec => new SettingInfo(rec, "UpdateTimestamp"))
                .FirstOrDefault();

            if (req.Success && setting != null)
            {
                response.Path = setting.Path;
                response.Name = setting.Name;
                response.Data = setting.Data;
                response.UpdateTime = TimeManager.EmilyTimeToLocalTime(setting.Timestamp);
                response.Encoding = setting.Encoding;
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.Status = SettingStatus.Success;
            }
            else
            {
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.ErrorCodes = req.StatusResponse.RequestStatus.ErrorCodes;
                // A failure is reported as NotAuthenticated when the server rejected the login;
                // anything else is ServiceNotAvailable. writeServerData relies on this split.
                if( !req.StatusResponse.RequestStatus.AuthenticateOK )
                {
                    response.Status = SettingStatus.NotAuthenticated;
                }
                else
                {
                    response.Status = SettingStatus.ServiceNotAvailable;
                }
            }
            return response;
        }
        #endregion

        #region DataSync
        public event DataSyncConflict DataSyncConflict;

        /// <summary>
        /// Asks the DataSyncConflict handler once and reuses that answer for later conflicts. With
        /// no handler the choice is PreferServer. Because the value is cached, a later handler or a
        /// change of mind has no effect until ResetSyncList runs or RemoveSyncItem empties the
        /// list.
        /// </summary>
        public DataSyncAction OnDataSyncConflict(DataSyncer syncRequest)
        {
            if (DefaultSyncAction.HasValue)
            {
                _logger.Debug("DataSync::Already set, action={0}", DefaultSyncAction);
            }
            else
            {
                DefaultSyncAction = DataSyncAction.PreferServer;
                if (DataSyncConflict == null)
                {
                    _logger.Debug("DataSync::No handler, default action={0}", DefaultSyncAction);
                }
                else
                {
                    DefaultSyncAction = DataSyncConflict(syncRequest);
                    _logger.Debug("DataSync::User selected action={0}", DefaultSyncAction);
                }
            }

            return DefaultSyncAction.Value;
        }

        /// <summary>
        /// Replaces the list rather than clearing it, so code still holding the old list keeps its
        /// entries. The conflict choice is forgotten too.
        /// </summary>
        public void ResetSyncList()
        {
            SyncList = new List<DataSyncer>();
            DefaultSyncAction = null;
        }
        /// <summary>
        /// Removes every entry whose server name starts with the given one. For example "Mouse"
        /// removes "Mouse", "Mouse\Macros" and also "Mouse2". When the list ends up empty, the
        /// stored conflict choice is cleared.
        /// </summary>
        public void RemoveSyncItem(StorageSpecification storageSpec)
        {
            _logger.Debug("DataSync::RemoveSyncItem={0}", storageSpec.ServerName);

            // ToList copies the matches first, so items can be removed from SyncList in the loop
            // without changing the collection being enumerated.
            List<DataSyncer> removeMe = Instance.SyncList
                .Where(p => p.StorageSpec.ServerName.StartsWith(storageSpec.ServerName)).ToList();
            foreach (DataSyncer item in removeMe)
            {
                _logger.Debug("DataSync::Removed={0}", item.StorageSpec.ServerName);
                SyncList.Remove(item);
            }

            if (SyncList.Count == 0)
                DefaultSyncAction = null;

        }
        #endregion

        #region plugin
        /// <summary>
        /// Sends the plugged-in list to the server and discards the result; failures are not
        /// reported to the caller.
        /// </summary>
        public void RegisterPlugin(List<IxtelinPlugin> pluginList)
        {
            IxtelinUser currentUser = Instance.CurrentUser;
            COPRequest req = COPManager.Instance.GetDevicePluginRequest(currentUser, pluginList);
            req.Execute();

        }
        /// <summary>
        /// Sends the unplugged list to the server, again ignoring the result.
        /// </summary>
        public void RegisterUnPlug(List<IxtelinPlugin> pluginList)
        {
            IxtelinUser currentUser = Instance.CurrentUser;
            COPRequest req = COPManager.Instance.GetDeviceUnplugRequest(currentUser, pluginList);
            req.Execute();
        }
        #endregion

        #region ReadSetting

        /// <summary>
        /// Reads the text form through the string overload and parses it as an int. A missing,
        /// empty or non-numeric value becomes 0, so 0 cannot be told apart from absent.
        /// </summary>
        public void ReadSetting( StorageSpecification spec, string settingName, out int settingValue)
        {
            string settingStr;
            lock (readSettingLock)
            {
                spec.ReadInitialize();
                // The nested call takes the same lock again and runs ReadInitialize and
                // checkReadResult itself, so both run twice for one int read.
                ReadSetting(spec, settingName, out settingStr);

                if (string.IsNullOrEmpty(settingStr))
                {
                    settingValue = 0;
                }
                else if (!Int32.TryParse(settingStr, out settingValue))
                {
                    settingValue = 0;
                }
                spec.checkReadResult();
            }
        }

        /// <summary>
        /// LocalOnly reads the file; MostRecent may prefer the server copy. Any other load
        /// preference leaves the value null and reads nothing.
        /// </summary>
        public void ReadSetting( StorageSpecification spec, string settingName, out byte[] settingValue)
        {
            lock (readSettingLock)
            {
                spec.ReadInitialize();

                settingValue = null;
                switch (spec.LoadPreference)
                {
                    case Storage_LoadPreference.LocalOnly:
                        readLocal(spec, settingName, out settingValue);
                        break;
                    case Storage_LoadPreference.MostRecent:
                        readRecent(spec, settingName, out settingValue);
                        break;
                    default:
                        break;
                }

                spec.checkReadResult();
            }
        }

        /// <summary>
        /// Same dispatch as the byte overload. The value is null when nothing was found or the
        /// preference is neither LocalOnly nor MostRecent.
        /// </summary>
        public void ReadSetting( StorageSpecification spec, string settingName, out string settingValue)
        {
            lock (readSettingLock)
            {
                spec.ReadInitialize();

                settingValue = null;
                switch (spec.LoadPreference)
                {
                    case Storage_LoadPreference.LocalOnly:
                        readLocal(spec, settingName, out settingValue);
                        break;
                    case Storage_LoadPreference.MostRecent:
                        readRecent(spec, settingName, out settingValue);
                        break;
                    default:
                        break;
                }

                spec.checkReadResult();
            }
        }


        /// <summary>
        /// Returns null with Failed_DataNotFound when the file is missing. Otherwise it returns the
        /// contents and records the file's last-write time as TimestampLocal, which WriteSetting
        /// set to the server timestamp.
        /// </summary>
        private void readLocal(StorageSpecification spec, string settingName, out string settingValue)
        {
            string filename = spec.GetFilename(settingName);

            settingValue = null;
            if (File.Exists(filename))
            {
                settingValue = File.ReadAllText(filename);
                spec.TimestampLocal = File.GetLastWriteTime(filename);
                spec.LoadResultLocal = Storage_LoadResult.Success;
            }
            else
            {
                spec.LoadResultLocal = Storage_LoadResult.Failed_DataNotFound;
            }
            _logger.Debug("StorageLoad={0}, status={1}", filename, spec.LoadResultLocal);
        }

        /// <summary>
        /// The byte counterpart of the text readLocal. A zero-length file yields an empty array
        /// with Success, while a missing file yields null.
        /// </summary>
        private void readLocal(StorageSpecification spec, string settingName, out byte[] settingValue)
        {
            string filename = spec.GetFilename(settingName);

            settingValue = null;
            if (File.Exists(filename))
            {
                settingValue = File.ReadAllBytes(filename);
                spec.TimestampLocal = File.GetLastWriteTime(filename);
                spec.LoadResultLocal = Storage_LoadResult.Success;
            }
            else
            {
                spec.LoadResultLocal = Storage_LoadResult.Failed_DataNotFound;
            }
            _logger.Debug("StorageLoad={0}, status={1}", filename, spec.LoadResultLocal);
        }

        /// <summary>
        /// Uses the server copy only when checkServer returns one; a null result falls back to the
        /// local file. A server copy that fails to download is reported as Failed_DataNotFound,
        /// with a null value and no local fallback.
        /// </summary>
        private void readRecent(StorageSpecification spec, string settingName, out string settingValue)
        {
            settingValue = null;

            // query server for record
            SettingDefinition result = checkServer(spec, settingName);
            if (result == null)
            {
                readLocal(spec, settingName, out settingValue);
                return;
            }

            if (string.IsNullOrEmpty(result.DownloadURL))
            {
                // setting is empty/deleted, report a success
                settingValue = string.Empty;
                spec.LoadResultServer = Storage_LoadResult.Success;
            }
            else if (ReadServer(result, out settingValue))
            {
                spec.LoadResultServer = Storage_LoadResult.Success;
            }
            else
            {
                spec.LoadResultServer = Storage_LoadResult.Failed_DataNotFound;
            }
        }

        /// <summary>
        /// Same decision as the text overload. An empty server copy yields a zero-length array, and
        /// a failed download yields an empty array, as ReadServer leaves it, with
        /// Failed_DataNotFound.
        /// </summary>
        private void readRecent(StorageSpecification spec, string settingName, out byte[] settingValue)
        {
            settingValue = null;

            // query server for record
            SettingDefinition result = checkServer(spec, settingName);
            if (result == null)
            {
                readLocal(spec, settingName, out settingValue);
                return;
            }

            if (string.IsNullOrEmpty(result.DownloadURL))
            {
                // setting is empty/deleted, report a success
                settingValue = new byte[0];
                spec.LoadResultServer = Storage_LoadResult.Success;
            }
            else if (ReadServer(result, out settingValue))
            {
                spec.LoadResultServer = Storage_LoadResult.Success;
            }
            else
            {
                spec.LoadResultServer = Storage_LoadResult.Failed_DataNotFound;
            }
        }

        /// <summary>
        /// Picks the server record only when exactly one is listed. That record wins if there is no
        /// single local file, or if it is more than ten seconds newer than the local file. For
        /// example, server 12:00:15 against local 12:00:00 gives a delta of 15, so the server copy
        /// is read; server 12:00:05 gives 5, so the local file is read.
        /// </summary>
        private SettingDefinition checkServer(StorageSpecification spec, string settingName)
        {
            // does our settings-list have an item for this setting-name?
            List<SettingDefinition> server = EnumerateServer(spec.ServerName, settingName);
            // EnumerateServer returns an empty list when no one is logged in, so offline reads
            // fall through to the local file without a server failure being recorded.
            if (server == null || server.Count != 1)
            {
                // Only a list that did not come back is a server failure. A null result also
                // sends the read to the local copy when the name is not listed once, or, below,
                // when the server copy is not more than ten seconds newer.
                if (server == null)
                    spec.LoadResultServer = Storage_LoadResult.Failed_ServerNotAvailable;
                return null;
            }

            // should we check local disk?
            List<SettingDefinition> local = EnumerateLocal(spec.FolderName, settingName);
            // Zero local files means nothing local exists. More than one means the name pattern
            // matched several files. Either way the single server record is used.
            if (local.Count != 1)
            {
                return server[0];
            }

            DateTime serverTime = server[0].LocalTime;
            DateTime localTime = local[0].LocalTime;
            TimeSpan delta = serverTime.Subtract(localTime);
            _logger.Debug("checkServer, item={0} || {1},  delta={2}, local={3}, server={4}",
                            spec.ServerName, settingName, delta.TotalSeconds, localTime, serverTime);
            // A negative delta, where the local file is newer, also stays local.
            if (delta.TotalSeconds > 10)
            {
                return server[0];
            }

            return null;
        }

        /// <summary>
        /// Downloads the Base64 text at the record's URL and decodes it as UTF-8, reversing
        /// writeServer. An empty URL counts as an empty setting and returns true with an empty
        /// string. Any failure returns false with a null value.
        /// </summary>
        public bool ReadServer(SettingDefinition settingDefinition, out string settingValue)
        {
            settingValue = string.Empty;
            if (string.IsNullOrEmpty(settingDefinition.DownloadURL))
            {
                return true;
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    _logger.Debug("ReadServer from {0}", settingDefinition.DownloadURL);
                    client.Headers["User-Agent"] = downloadHeaders;
                    string encoded = client.DownloadString(settingDefinition.DownloadURL);

                    // settings are stored as base64-encoded strings
                    byte[] binary = Convert.FromBase64String(encoded);
                    settingValue = Encoding.UTF8.GetString(binary);

                    return true;
                }
                catch (WebException webEx)
                {
                    string msg = "unknown";
                    // For an HTTP error status, the server's response body is read so the log
                    // shows its message rather than only the status.
                    if (webEx.Status.Equals(WebExceptionStatus.ProtocolError))
                    {
                        try
                        {
                            HttpWebResponse res = (HttpWebResponse)webEx.Response;
                            using (Stream s = res.GetResponseStream())
                            using (StreamReader sr = new StreamReader(s))
                            {
                                msg = sr.ReadToEnd();
                            }
                        }
                        catch (Exception cx)
                        {
                            msg = cx.Message;
                            _logger.Debug(cx, "GetResponse failed {0}", msg);
                        }
                    }
                    _logger.Debug(webEx, "ReadServer failed {0}", msg);
                    settingValue = null;
                    return false;
                }
                catch (Exception x)
                {
                    _logger.Debug(x, "ReadServer failed");
                    settingValue = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Decodes the Base64 payload straight to bytes, with no UTF-8 step. Failure returns false
        /// with an empty array, not null.
        /// </summary>
        public bool ReadServer(SettingDefinition settingDefinition, out byte[] settingValue)
        {
            settingValue = new byte[0];
            if (string.IsNullOrEmpty(settingDefinition.DownloadURL))
            {
                return true;
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    _logger.Debug("Download from {0}", settingDefinition.DownloadURL);
                    client.Headers["User-Agent"] = downloadHeaders;
                    string encoded = client.DownloadString(settingDefinition.DownloadURL);

                    settingValue = Convert.FromBase64String(encoded);

                    return true;
                }
                catch (Exception x)
                {
                    _logger.Debug(x, "Download failed");
                    settingValue = new byte[0];
                    return false;
                }
            }
        }
        #endregion

        #region User Info
        /// <summary>
        /// Queries the profile of whoever is logged in, possibly no one. Success copies the first
        /// User element's children into a new document. On failure Status keeps the default a new
        /// response has, along with the server's codes.
        /// </summary>
        public UserInfoResponse GetUserInfo()
        {
            UserInfoResponse response = new UserInfoResponse();

            COPRequest req = COPManager.Instance.GetUserInfoRequest(Instance.CurrentUser);
            XDocument copResponse = req.Execute();
            if (req.Success)
            {
                response.UserInfoData = parseUserInfo(copResponse);
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.Status = UserInfoStatus.Success;
            }
            else
            {
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.ErrorCodes = req.StatusResponse.RequestStatus.ErrorCodes;
            }

            return response;
        }
        /// <summary>
        /// Clears the caller's collection first, so on failure it is left empty. On success each
        /// child of User is added under its local name; repeated names become several values for
        /// one key, as NameValueCollection.Add does.
        /// </summary>
        public UserInfoResponse GetUserInfo(NameValueCollection profileData)
        {
            UserInfoResponse response = GetUserInfo();
            profileData.Clear();
            if (response.Status == UserInfoStatus.Success)
            {
                // populate collection
                var userInfo = response.UserInfoData.Descendants("User").Elements();
                foreach (var item in userInfo)
                {
                    profileData.Add(item.Name.LocalName, item.Value);
                }
            }
            return response;
        }

        /// <summary>
        /// Sends the document as given. On success UserInfoData is a new empty document, not the
        /// stored profile.
        /// </summary>
        public UserInfoResponse PutUserInfo(XDocument userInfoData)
        {
            UserInfoResponse response = new UserInfoResponse();

            COPRequest req = COPManager.Instance.PutUserInfoRequest(Instance.CurrentUser, userInfoData);
            req.Execute();
            if (req.Success)
            {
                response.UserInfoData = new XDocument();
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.Status = UserInfoStatus.Success;
            }
            else
            {
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.ErrorCodes = req.StatusResponse.RequestStatus.ErrorCodes;
            }

            return response;
        }

        /// <summary>
        /// Same mapping as the XDocument overload, but the server request is built from name/value
        /// pairs.
        /// </summary>
        public UserInfoResponse PutUserInfo(NameValueCollection userInfoData)
        {
            UserInfoResponse response = new UserInfoResponse();

            COPRequest req = COPManager.Instance.PutUserInfoRequest(Instance.CurrentUser, userInfoData);
            req.Execute();
            if (req.Success)
            {
                response.UserInfoData = new XDocument();
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.Status = UserInfoStatus.Success;
            }
            else
            {
                response.ResponseCode = req.StatusResponse.Status.Errno;
                response.ResponseMessage = req.StatusResponse.Status.Message;
                response.ErrorCodes = req.StatusResponse.RequestStatus.ErrorCodes;
            }

            return response;
        }

        /// <summary>
        /// Builds a new document with a User root and copies the children of the first User element
        /// in the reply into it. LINQ to XML copies an element that already has a parent instead of
        /// moving it, so the source is unchanged. If there is no User, the root stays empty.
        /// </summary>
        private XDocument parseUserInfo(XDocument userData)
        {
            XDocument doc = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("User"));

            XElement rootElement = doc.Element("User");

            var users = userData.Descendants("User");
            var userInfo = users.FirstOrDefault();
            if (userInfo != null)
            {
                foreach (XElement item in userInfo.Elements())
                {
                    rootElement.Add(item);
                }
            }

            return doc;
        }

        /// <summary>
        /// Fetches the profile, then downloads the image at its Avatar value. The image stays null
        /// when the profile call fails, the value is missing, or the download or decode throws. The
        /// returned response reflects only the profile call.
        /// </summary>
        public UserInfoResponse GetAvatar(out Image image)
        {
            image = null;

            // this could be smarter: userInfoRequest returns BOTH image and profile
            NameValueCollection c = new NameValueCollection();
            UserInfoResponse response = GetUserInfo(c);
            if (response.Status == UserInfoStatus.Success)
            {
                string avatarAddress = c["Avatar"];
                if (!string.IsNullOrEmpty(avatarAddress))
                {
                    using (WebClient client = new WebClient())
                    {
                        try
                        {
                            _logger.Debug("ReadAvatar from {0}", avatarAddress);
                            client.Headers["User-Agent"] = downloadHeaders;
                            byte[] imageData = client.DownloadData(avatarAddress);
                            // The stream is not disposed, because Image.FromStream needs its
                            // stream to stay open for as long as the image is used.
                            MemoryStream ms = new MemoryStream(imageData);
                            image = System.Drawing.Image.FromStream(ms);
                        }
                        catch (Exception x)
                        {
                            image = null;
                            _logger.Debug(x, "Download Avatar failed from {0}", avatarAddress);
                        }
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Loads the file and uploads it through the Image overload, disposing the image
        /// afterwards. Load failures return InvalidData with a message naming the file.
        /// </summary>
        public UserInfoResponse PutAvatar(string imageFile)
        {
            try
            {
                using (Image image = Image.FromFile(imageFile))
                {
                    return PutAvatar(image);
                }
            }
            catch (Exception x)
            {
                _logger.Debug(x, "Image Load failed, filename={0}", imageFile);
                return new UserInfoResponse()
                {
                    Status = UserInfoStatus.InvalidData,
                    ResponseMessage = string.Format("Cannot load Image from {0}", imageFile),
                };
            }

        } 
        /// <summary>
        /// Re-encodes the image in its own RawFormat and sends the Base64 bytes as the Avatar
        /// profile value. Any exception during encoding or upload returns InvalidData.
        /// </summary>
        public UserInfoResponse PutAvatar(Image imageData)
        {
            try
            {
                System.Drawing.Imaging.ImageFormat format = imageData.RawFormat;
                byte[] binaryImage = null;
                using (MemoryStream ms = new MemoryStream())
                {
                    imageData.Save(ms, format);
                    binaryImage = ms.ToArray();
                }

                string base64Image = Convert.ToBase64String(binaryImage);

                NameValueCollection newData = new NameValueCollection();
                newData.Add("Avatar", base64Image);
                UserInfoResponse response = PutUserInfo(newData);

                return response;
            }
            catch (Exception x)
            {
                _logger.Debug(x, "PutAvatar failed");
                return new UserInfoResponse()
                {
                    Status = UserInfoStatus.InvalidData,
                    ResponseMessage = string.Format("Cannot process image data"),
                };
            }
        }
        #endregion

        #region Manifest methods
        /// <summary>
        /// Added to the process-wide ServicePointManager callback before each FTP or HTTP transfer
        /// here. It accepts a server certificate only when .NET reports no SSL policy errors.
        /// </summary>
        private static bool ValidateRemoteCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors policyErrors)
        {
            return policyErrors == System.Net.Security.SslPolicyErrors.None;
        }
        /// <summary>
        /// Downloads a file from the FTP host over SSL and parses it as XML. On any failure it
        /// returns an empty document with no root, not null.
        /// </summary>
        public XDocument GetManifest(string filename)
        {
            XDocument xDoc = new XDocument();

            try
            {
                _logger.Debug("FTP download for [{0}]", filename);

                System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                // The file name is appended as text to the host prefix, so it must be a relative
                // path on that server.
                Uri uri = new Uri(ftpHost + filename);

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);

                //Enable SSL here 
                //SSL encryption occurs after user authentication and only encrypts 
                // authentication
                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                request.EnableSsl = true;
                request.Method = WebRequestMethods.Ftp.DownloadFile;

                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                try
                {
                    StreamReader sr = new StreamReader(response.GetResponseStream());

                    string data = sr.ReadToEnd();

                    xDoc = XDocument.Parse(data);
                }
                finally
                {
                    // Closed also when the read or the parse throws, so the connection is freed.
                    response.Close();
                }

            }
            catch (Exception x)
            {
                _logger.Debug(x, "get manifest failed");
            }
            return xDoc;
        }

        /// <summary>
        /// Blocks until the download finishes, fails or the network drops. downloadedFile is the
        /// saved path on success and empty otherwise. A null progress callback means progress is
        /// only logged.
        /// </summary>
        public void DownloadUpdateAsync(IxtelinUpdate ixtelinUpdate, string destinationPath, out string downloadedFile, DownloadProgressChangedEventHandler progressCallback)
        {
            _logger.Debug("{0}: start", MethodBase.GetCurrentMethod().Name);
            downloadedFile = string.Empty;
            HTTPDownloadAsync(ixtelinUpdate, destinationPath, out downloadedFile, progressCallback);
        }

        // handle updates for products
        public void DownloadUpdate(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            downloadedFile = string.Empty;

            HTTPDownloadAsync(ixtelinUpdate, localPath, out downloadedFile, null);    // execute synchronously
        }

        /// <summary>
        /// Downloads over FTP with SSL into a 16 MiB buffer, reading 4096 bytes at a time. The
        /// buffer is flushed to disk whenever the next read could overflow it. downloadedFile is
        /// set only when the whole stream was written.
        /// </summary>
        private void FTPDownloadBuffered(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            string filename = ixtelinUpdate.FileName;
            downloadedFile = string.Empty;
            _logger.Debug("starting to download file: " + filename);
            FileStream outputStream = null;
            BinaryWriter writer = null;
            Stream responseStream = null;
            try
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                Uri uri = new Uri(ftpHost + ixtelinUpdate.DownloadURL);

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);
                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                request.Method = System.Net.WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.KeepAlive = false;
                request.EnableSsl = true;
                ServicePoint servicePoint = request.ServicePoint;
                servicePoint.ConnectionLimit = 2;
                _logger.Debug("getting ftp response for download file for " + filename);
                FtpWebResponse response = (FtpWebResponse)request.GetResponse();
                // combineInFolder throws when the file name resolves outside localPath; the catch
                // below then leaves downloadedFile empty.
                string tempFile = combineInFolder(localPath, filename);

                outputStream = new FileStream(tempFile, FileMode.Create);
                writer = new BinaryWriter(outputStream);
                int bufferSize = 0x1000000;
                byte[] buffer = new byte[bufferSize];
                int blockSize = 0;
                responseStream = response.GetResponseStream();
                int bytes;
                // Each read lands at the current fill offset, so the buffer fills up between
                // writes rather than being written after every read.
                while (0 < (bytes = responseStream.Read(buffer, blockSize, 4096)))
                {
                    blockSize += bytes;
                    // With a 16,777,216-byte buffer, the flush happens once more than 16,773,120
                    // bytes are held, so a full 4096-byte read still fits.
                    if (blockSize + 4096 > bufferSize)
                    {
                        writer.Write(buffer, 0, blockSize);
                        blockSize = 0;
                    }
                }
                // Writes whatever remains after the stream ends; without this, the tail of any
                // file not filling the buffer would be lost.
                if (blockSize > 0)
                {
                    writer.Write(buffer, 0, blockSize);
                }
                downloadedFile = tempFile;

            }
            catch (Exception x)
            {
                _logger.Debug("could not read " + filename + " b/c: " + x.Message);
            }
            finally
            {
                if (responseStream != null)
                    responseStream.Close();
                if (writer != null)
                    writer.Close();
                if (outputStream != null)
                    outputStream.Close();
            }
        }

        /// <summary>
        /// Streams the FTP download to disk in 16 KiB chunks and prints progress to the console.
        /// Every stage has its own catch that logs which step failed; downloadedFile stays empty
        /// unless the write loop ends normally.
        /// </summary>
        private void FTPDownload(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            string filename = ixtelinUpdate.FileName;
            downloadedFile = string.Empty;
            _logger.Debug("starting to download file: " + filename);

            try
            {
                System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                Uri uri = new Uri(ftpHost + ixtelinUpdate.DownloadURL);

                FtpWebRequest request = (FtpWebRequest)WebRequest.Create(uri);

                request.Credentials = new NetworkCredential(ftpUserName, ftpPassword);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                request.UseBinary = true;
                request.KeepAlive = false;

                request.EnableSsl = true;
                ServicePoint servicePoint = request.ServicePoint;
                servicePoint.ConnectionLimit = 2;
                _logger.Debug("getting ftp response for download file for " + filename);

                FtpWebResponse response = null;
                try
                {
                    response = (FtpWebResponse)request.GetResponse();
                    _logger.Debug("getting ftp response stream for " + filename);

                    try
                    {
                        try
                        {
                            Stream responseStream = response.GetResponseStream();
                            _logger.Debug("File Download status: {0}", response.StatusDescription.Trim());
                            _logger.Debug("getting binary reader for " + filename);

                            try
                            {
                                BinaryReader reader = new BinaryReader(responseStream);
                                try
                                {
                                    string tempFile = combineInFolder(localPath, filename);

                                    _logger.Debug("writing response stream to " + tempFile);

                                    try
                                    {
                                        BinaryWriter writer = new BinaryWriter(File.Open(tempFile, FileMode.Create));
                                        try
                                        {
                                            int bufferSize = 0x4000;
                                            byte[] buffer = new byte[bufferSize];
                                            int total = 0;
                                            int loops = 0;
                                            // Read returns 0 only at end of stream, which ends the
                                            // loop; shorter reads still write exactly the bytes
                                            // received.
                                            int bytes = responseStream.Read(buffer, 0, bufferSize);
                                            while (bytes > 0)
                                            {
                                                ++loops;
                                                total += bytes;
                                                writer.Write(buffer, 0, bytes);
                                                bytes = responseStream.Read(buffer, 0, bufferSize);
                                                Console.Write("rds={0,4}, cnt={1,10}\r", loops, total);
                                            }
                                            Console.WriteLine("\r\ndownload complete, rds={0,4}, cnt={1,10}\r", loops, total);

                                            downloadedFile = tempFile;
                                        }
                                        finally
                                        {
                                            writer.Close();
                                        }

                                        _logger.Debug("successfully saved " + tempFile);
                                    }
                                    catch (Exception x)
                                    {
                                        _logger.Debug(
                                            "could not save " + tempFile + " b/c: " + x.Message);
                                    }

                                    Console.Write(".");
                                }
                                finally
                                {
                                    reader.Close();
                                }
                            }
                            catch (Exception x)
                            {
                                _logger.Debug("could not read " + filename + " b/c: " + x.Message);
                            }
                        }
                        catch (Exception x)
                        {
                            _logger.Debug(
                                "could not open download stream for " + filename + " b/c: " +
                                x.Message);
                        }
                    }
                    finally
                    {
                        response.Close();
                    }
                }
                catch (Exception x)
                {
                    _logger.Debug(
                        "could not get ftp response stream for " + filename + " b/c: " +
                        x.Message);
                }
            }
            catch (Exception x)
            {
                _logger.Debug(
                    "could not get ftp request stream for " + filename + " b/c: " + x.Message);
            }
        }


        // The call-back method for the event occurring when the asynchronous download operation changes the value of the System.Net.DownloadProgressChangedEventArgs.ProgressPercentage property.
        private void DownloadProgressCallback(object sender, DownloadProgressChangedEventArgs args)
        {
            // The UserState is the details object passed to DownloadFileAsync, cast here although
            // only the progress figures are logged.
            IxtelinDownloadDetails downloadDetails = (IxtelinDownloadDetails)args.UserState;
            _logger.Debug("{0}: {1,3}% {2:#,###,##0} of {3:#,###,##0}", MethodBase.GetCurrentMethod().Name,
                        args.ProgressPercentage,
                        args.BytesReceived,
                        args.TotalBytesToReceive);
        }

        /// <summary>
        /// Records whether the download was cancelled or failed, then releases the thread waiting
        /// in HTTPDownloadAsync. It must run before that thread reads Cancelled and Error.
        /// </summary>
        private void DownloadCompletionCallback(object sender, System.ComponentModel.AsyncCompletedEventArgs args)
        {
            IxtelinDownloadDetails downloadDetails = (IxtelinDownloadDetails)args.UserState;
            System.Threading.AutoResetEvent handle = downloadDetails.CompletedEvent;
            _logger.Debug("{0}: {1}", MethodBase.GetCurrentMethod().Name,
                                        !args.Cancelled && args.Error == null ? "Completed successfully" : "Failed");
            downloadDetails.Cancelled = args.Cancelled;
            downloadDetails.Error = args.Error;
            handle.Set();
        }

        /// <summary>
        /// When the network is reported down, marks the pending download as failed and wakes the
        /// waiting thread at once instead of letting it wait for the transfer to end.
        /// </summary>
        private void AsyncDownloadNetworkStatus(object sender, NetReachabilityEventArgs e)
        {
            bool networkIsAvailable = e.NetworkInterfaces.IsInternetAvailable;
            _logger.Debug("{0}: Network status changed", MethodBase.GetCurrentMethod().Name);
            if (!networkIsAvailable)
            {
                _logger.Debug("{0}: Network is down", MethodBase.GetCurrentMethod().Name);
                // The details object travels as the watcher's user data, set when
                // HTTPDownloadAsync constructs the NetReachability.
                IxtelinDownloadDetails downloadDetails = (IxtelinDownloadDetails)e.NetworkInterfaces.UserData;
                downloadDetails.Error = new Exception("Network went down");
                _logger.Debug("{0}: Triggering download cancel with error: [{1}]", MethodBase.GetCurrentMethod().Name, downloadDetails.Error.ToString());
                downloadDetails.CompletedEvent.Set();
            }
        }

        /// <summary>
        /// Starts WebClient.DownloadFileAsync and blocks on an AutoResetEvent until the completion
        /// callback or the network-down handler sets it. Success needs no cancellation, no error
        /// and the file present on disk. On failure any partial file is deleted. Returns whether a
        /// path was produced.
        /// </summary>
        private bool HTTPDownloadAsync(IxtelinUpdate ixtelinUpdate, string destinationPath, out string downloadedFile, DownloadProgressChangedEventHandler progressCallback)
        {
            // The server's original file name is preferred; FileName is the fallback when it is
            // null or empty.
            string filename = ixtelinUpdate.OriginalFileName;
            if (string.IsNullOrEmpty(filename))
            {
                filename = ixtelinUpdate.FileName;
            }
            downloadedFile = string.Empty;
            _logger.Debug("{0}: starting to download file: {1}", MethodBase.GetCurrentMethod().Name, ixtelinUpdate.DownloadURL);

            using (WebClient client = new WebClient())
            {
                try
                {
                    IxtelinDownloadDetails downloadDetails = new IxtelinDownloadDetails(new System.Threading.AutoResetEvent(false));
                    System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;

                    _logger.Debug("{0}: Download from {1}", MethodBase.GetCurrentMethod().Name, ixtelinUpdate.DownloadURL);

                    // http download
                    client.Headers["User-Agent"] = downloadHeaders;
                    var noCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    client.CachePolicy = noCachePolicy;

                    _logger.Debug("{0}: Adding event handlers", MethodBase.GetCurrentMethod().Name);
                    // NOTE: The DownloadCompletionCallback must be the first completion event handled since we use it to report download success or failure.
                    // Subsequently added ones will be executed after it, and so the completion status is already known.
                    if (progressCallback == null)
                    {
                        progressCallback = new DownloadProgressChangedEventHandler(DownloadProgressCallback);
                    }
                    client.DownloadProgressChanged += progressCallback;
                    client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(DownloadCompletionCallback);
                    // combineInFolder rejects names that resolve outside destinationPath. The
                    // outer catch then turns that into a failed download.
                    downloadDetails.DownloadPath = combineInFolder(destinationPath, filename);
                    try
                    {
                        // An existing file of the same name is deleted first. Errors from creating
                        // the folder or deleting the file are ignored, and the download itself
                        // then reports them.
                        if (!Directory.Exists(destinationPath))
                        {
                            Directory.CreateDirectory(destinationPath);
                        }
                        else if (File.Exists(downloadDetails.DownloadPath))
                        {
                            File.Delete(downloadDetails.DownloadPath);
                        }
                    }
                    catch
                    {
                    }

                    // Register for network status change notification so if the network goes down we can handle cancel of the download immediately.
                    NetReachability net = null;
                    try
                    {
                        _logger.Debug("{0}: Enable network notification during download", MethodBase.GetCurrentMethod().Name);
                        net = new NetReachability(downloadDetails);
                        net.NetReachabilityEventHandler += AsyncDownloadNetworkStatus;
                        // Checks the network once right away. If it is already down, the event is
                        // set before the download starts, WaitOne returns immediately, and the
                        // stored error marks the download failed.
                        AsyncDownloadNetworkStatus(this, new NetReachabilityEventArgs(net));
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug(ex, "NetReachability error");
                    }

                    _logger.Debug("{0}: Begin download of [{1}]", MethodBase.GetCurrentMethod().Name, downloadDetails.DownloadPath);
                    DateTime startDownload = DateTime.Now;

                    client.DownloadFileAsync(new Uri(ixtelinUpdate.DownloadURL), downloadDetails.DownloadPath, downloadDetails);
                    // An AutoResetEvent that was already set lets WaitOne return at once and
                    // resets it, so a single Set from either source ends the wait.
                    downloadDetails.CompletedEvent.WaitOne();

                    TimeSpan totalTime = DateTime.Now.Subtract(startDownload);

                    // unregister network status notification
                    if (net != null)
                    {
                        net.NetReachabilityEventHandler -= AsyncDownloadNetworkStatus;
                    }

                    // Check for Cancelled/Error
                    bool success = !downloadDetails.Cancelled && downloadDetails.Error == null;
                    if (!success)
                    {
                        if (downloadDetails.Cancelled)
                        {
                            _logger.Debug("{0}: Download was Cancelled", MethodBase.GetCurrentMethod().Name);
                        }
                        else if (downloadDetails.Error != null)
                        {
                            _logger.Debug("{0}: Download failed with error: {1}", MethodBase.GetCurrentMethod().Name, downloadDetails.Error.ToString());
                        }

                        // If download failed, and a partially downloaded file exists, delete it.
                        _logger.Debug("{0}: Deleting partially downloaded file [{1}]", MethodBase.GetCurrentMethod().Name, downloadedFile);
                        try
                        {
                            File.Delete(downloadDetails.DownloadPath);
                        }
                        catch (Exception deleteEx)
                        {
                            _logger.Debug("{0}: Failed to delete partial downloaded file: [{1}]; {2}", MethodBase.GetCurrentMethod().Name, downloadedFile, deleteEx.ToString());
                        }
                    }
                    else
                    {
                        // A download that reports success without leaving a file is treated as
                        // failed, and downloadedFile stays empty.
                        if (!File.Exists(downloadDetails.DownloadPath))
                        {
                            // If download succeeded, but the file was not found, consider it failed
                            _logger.Debug("{0}: Download failed: cannot find file at path: [{1}]", MethodBase.GetCurrentMethod().Name, downloadDetails.DownloadPath);
                        }
                        else
                        {
                            _logger.Debug("{0}: Download succeeded", MethodBase.GetCurrentMethod().Name);
                            downloadedFile = downloadDetails.DownloadPath;
                        }
                    }
                }
                catch (Exception x)
                {
                    _logger.Debug("{0}: Download failed: [{1}]", MethodBase.GetCurrentMethod().Name, x.ToString());
                }
            }

            return downloadedFile != string.Empty;
        }
        /// <summary>
        /// Downloads the whole file into memory with DownloadData, then writes it into localPath,
        /// replacing any existing file. If no file exists at the end, downloadedFile is cleared to
        /// empty.
        /// </summary>
        private void HTTPDownload(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile)
        {
            string filename = ixtelinUpdate.OriginalFileName;
            if (string.IsNullOrEmpty(filename))
            {
                filename = ixtelinUpdate.FileName;
            }
            downloadedFile = string.Empty;
            _logger.Debug("starting to download file: " + ixtelinUpdate.DownloadURL);

            using (WebClient client = new WebClient())
            {
                try
                {
                    System.Net.ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
                    _logger.Debug("Download from {0}", ixtelinUpdate.DownloadURL);

                    // http download
                    client.Headers["User-Agent"] = downloadHeaders;
                    var noCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                    client.CachePolicy = noCachePolicy;

                    DateTime now = DateTime.Now;
                    byte[] data = client.DownloadData(ixtelinUpdate.DownloadURL);
                    TimeSpan delta = DateTime.Now.Subtract(now);

                    if (!Directory.Exists(localPath))
                    {
                        Directory.CreateDirectory(localPath);
                    }
                    downloadedFile = combineInFolder(localPath, filename);
                    try
                    {
                        if (File.Exists(downloadedFile))
                        {
                            File.Delete(downloadedFile);
                        }
                    }
                    catch
                    {
                    }
                    File.WriteAllBytes(downloadedFile, data);

                    int kbCount = data.Length / 1000;
                    // The 1 added to the seconds prevents division by zero. For example 5,000,000
                    // bytes in 2.4 s gives 5000 KB over 1 + 2, which logs a rate of 1666.
                    int kbRate = kbCount / (1 + (int)delta.TotalSeconds);
                    _logger.Debug("DNLOAD OK, size={0}, time={1} seconds, rate={2} KB/sec.", data.Length, delta.TotalSeconds, kbRate);
                }
                catch (Exception x)
                {
                    _logger.Debug(x, "Download failed");
                }
            }

            if (!string.IsNullOrEmpty(downloadedFile) && !File.Exists(downloadedFile))
            {
                // file not found, quit
                _logger.Debug("Download failed, file not found {0}", downloadedFile);
                downloadedFile = string.Empty;
            }
        }
        #endregion

        #region Properties & Methods

        /// <summary>
        /// The project chosen in Initialize, read through Instance. Before Initialize it is the
        /// enum's default value.
        /// </summary>
        public Storage_Project Project
        {
            get
            {
                return Instance._storageProject;
            }
        }


        /// <summary>
        /// Uses Enum.TryParse, which is case-sensitive and also accepts numeric strings, even
        /// values with no named member. Any other text throws InvalidCastException.
        /// </summary>
        public Storage_Project ParseProjectName(string projectName)
        {
            Storage_Project project;
            if (Enum.TryParse<Storage_Project>(projectName, out project))
            {
                return project;
            }

            throw new InvalidCastException(string.Format("Invalid Storage_Project, [{0}]", projectName));
        }
        /// <summary>
        /// Maps three projects to fixed display names and others to their enum names. These names
        /// become folder names in Initialize and WindowsUserFolder, so changing one moves that
        /// project's stored data.
        /// </summary>
        public string ProjectNameString(Storage_Project project)
        {
            switch (project)
            {
                case Storage_Project.Emily:
                    return "Synapse"; 
                case Storage_Project.Heidi:
                    return "Core";
                case Storage_Project.Mel:
                    return "Game Booster";
                default:
                    return project.ToString();
            }
        }
        public string ProjectName
        {
            get
            {
                return ProjectNameString(Instance._storageProject);
            }
        }
        /// <summary>
        /// The project root set by Initialize; null before it runs.
        /// </summary>
        public string ProjectFolder()
        {
            return _projectRoot;
        }
        /// <summary>
        /// Creates the subfolder under the project root if needed and returns its path.
        /// </summary>
        public string ProjectSubFolder(string subFolder)
        {
            return getFolder(Path.Combine(_projectRoot, subFolder));
        }
        /// <summary>
        /// Resolves the folder for a spec and creates each level that is missing. A PerUser spec
        /// with a logged-in user starts from that account's home folder; otherwise it starts from
        /// the project root. The spec's ProjectFolder is added on top. Any exception is logged, and
        /// the project root is returned.
        /// </summary>
        public string StorageFolder(StorageSpecification spec)
        {
            try
            {
                string root = _projectRoot;

                // add user account folder, if available
                if (spec.UserPreference == Storage_UserPreference.PerUser
                    && CurrentUser != null)
                {
                    root = CurrentUser.UserAccount.HomeFolder;
                }
                string pathname = getFolder(root);

                if (!string.IsNullOrEmpty(spec.ProjectFolder))
                {
                    pathname = getFolder( Path.Combine(pathname, spec.ProjectFolder) );
                }

                return pathname;
            }
            catch (Exception x)
            {
                _logger.Debug(x, "pref={0}, proj={1}, fldr={2}", spec.UserPreference, spec.Project, spec.ProjectFolder);
            }

            return _projectRoot;
        }
        #endregion


        /// <summary>
        /// NOT Thread SAFE
        /// </summary>
        /// <param name="project"></param>
        /// <returns></returns>
        public IIxtelinStorage Initialize(Storage_Project project)
        {
            string commonAppData = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            Assembly execAssy = Assembly.GetExecutingAssembly();
            string moduleName = execAssy.ManifestModule.Name;
            // The file version of this assembly is read only for the startup log line.
            string storageVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(execAssy.Location).FileVersion;

            _storageProject = project;
            _storageRoot = getFolder(Path.Combine(commonAppData, StorageRoot));
            _projectRoot = getFolder(Path.Combine(_storageRoot, ProjectNameString(project)));

            _logger.Debug("StorageInit::{0}, {1}={2}", _projectRoot, moduleName, storageVersion);

            // Network watching starts before the account manager, so NetworkIsUp already holds a
            // value when accounts are set up.
            manageNetwork();
            StartAccountManager(project);

            _isInitialized = true;

            return Instance;
        }

        #region Folder Management

        // try to initialize account folder, using "common.appdata\Ixtelin\<rootPattern><randLo,randHi>"
        internal string AllocateUserFolder(string rootFolder, string rootPattern)
        {
            Random r = new Random();
            for (int tries = 0; tries < 100; tries++)
            {
                int randNum = r.Next(randLo, randHi);
                string pattern = string.Format("{0}{1}", rootPattern, randNum.ToString());
                string pathname = Path.Combine(rootFolder, pattern);

                if (!Directory.Exists(pathname))
                {
                    string folder = getFolder(pathname);
                    return folder;
                }
            }

            throw new InvalidProgramException("Cannot allocate Account folder");
        }
        /// <summary>
        /// Builds a per-Windows-user folder under LocalApplicationData, the storage root and the
        /// project's display name, adding each subfolder in order. Every missing level is created.
        /// </summary>
        public string WindowsUserFolder(params string[] subFolders)
        {
            string windowsUserRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(windowsUserRoot, StorageRoot, ProjectName);
            foreach (string leafFolder in subFolders)
            {
                root = Path.Combine(root, leafFolder);
            }
            return getFolder(root);
        }

        /// <summary>
        /// The LocalApplicationData storage root for the current Windows user, created if missing.
        /// </summary>
        public string WindowsUserRoot()
        {
            string windowsUserRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string root = Path.Combine(windowsUserRoot, StorageRoot);
            return getFolder(root);
        }
        #endregion

        #region Shutdown Methods
        public void WriteLogEntry(string message)
        {
            _logger.Debug(message);
        }
        /// <summary>
        /// Handler for AppDomain ProcessExit registered in the constructor. It runs the same
        /// shutdown as Shutdown.
        /// </summary>
        internal void internalShutdown(object sender, EventArgs e)
        {
            _logger.Debug("Process Shutdown");
            doShutdown();
        }
        public void Shutdown()
        {
            _logger.Debug("Normal Shutdown");
            doShutdown();
        }

        /// <summary>
        /// Stops the upload queue first so pending uploads still have a logged-in user. It then
        /// stops the account manager and sends a best-effort server logout without raising logout
        /// events.
        /// </summary>
        private void doShutdown()
        {
            StopASyncManager();  // blocks till queue upload is complete
            StopAccountManager();

            QuickLogout();
        }
        #endregion

        #region internal Methods
        /// <summary>
        /// Resolves both paths in full and throws InvalidDataException when fileName lands outside
        /// folder. For example folder C:\dl with "..\x.exe" resolves to C:\x.exe and is rejected.
        /// The trailing separator keeps C:\dl2 from passing as inside C:\dl. The check ignores
        /// case, as Windows paths do; the returned path is the unresolved combination.
        /// </summary>
        private static string combineInFolder(string folder, string fileName)
        {
            // An empty or null folder is taken as the current directory, so the check still has a
            // base to compare against.
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string full = Path.GetFullPath(Path.Combine(baseFull, fileName));
            string prefix = baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException(string.Format("File name [{0}] is outside the download folder", fileName));
            }
            return Path.Combine(folder, fileName);
        }

        /// <summary>
        /// Creates the folder, including missing parents, when absent and returns the same path
        /// string unchanged.
        /// </summary>
        private static string getFolder(string folderName)
        {
            if (!System.IO.Directory.Exists(folderName))
            {
                _logger.Debug("Storage:CreateFolder[{0}]", folderName);
                Directory.CreateDirectory(folderName);
            }
            return folderName;
        }
        #endregion

        #region Network status
        /// <summary>
        /// Setting the property notifies registered windows only on the first assignment or when
        /// the value actually changes, so repeated reports of the same state post nothing.
        /// </summary>
        public bool NetworkIsUp
        {
            get
            {
                return _networkIsUp;
            }
            set
            {
                if (_firstTime || _networkIsUp != value)
                {
                    if (_firstTime)
                    {
                        _firstTime = false;
                        _logger.Debug("Network started {0}", value ? "-UP-" : "down");
                    }
                    else
                    {
                        _logger.Debug("Network changed {0}-->{1}", _networkIsUp, value);
                    }
                    _networkIsUp = value;

                    // notify interested parties of change (contained here to limit messaging)
                    NotifyStatusUpDown(_networkIsUp);
                }
            }
        }

        /// <summary>
        /// Creates the network watcher, subscribes DoSetStatus and applies the current state at
        /// once. If the watcher cannot be created, the error is logged and NetworkIsUp keeps its
        /// default false.
        /// </summary>
        private void manageNetwork()
        {
            try
            {
                networkStatus = new NetReachability();
                networkStatus.NetReachabilityEventHandler += new EventHandler<NetReachabilityEventArgs>(DoSetStatus);
                DoSetStatus(this, new NetReachabilityEventArgs(networkStatus));
            }
            catch (Exception x)
            {
                _logger.Debug(x, "NetReachability error");
            }
        }

        private void DoSetStatus(object sender, NetReachabilityEventArgs e)
        {
            // If we have any Internet connection, declare us UP
            NetworkIsUp = e.NetworkInterfaces.IsInternetAvailable;
        }

        #endregion

        #region Search
        /// <summary>
        /// Returns an empty array when no one is logged in. Otherwise it first syncs the spec's
        /// data with the server, unless offline, and then lists every file in the spec's local
        /// folder as a setting.
        /// </summary>
        public SettingDefinition[] GetSettingsInfo(StorageSpecification spec)
        {
            if (CurrentUser == null)
                return new SettingDefinition[0];

            syncData(spec);

            List<SettingDefinition> list = EnumerateLocal(spec.FolderName,"*.*");

            for( int i=0; i < list.Count; i++ )
            {
                _logger.Debug("GetSettingsInfo:: {0,2} of {1,2}, path={2}, name={3}", (i+1), list.Count, list[i].Path, list[i].Name);
            }

            return list.ToArray();
        }

        /// <summary>
        /// Lists matching files in the top folder only. A missing folder or no match gives an empty
        /// list, never null.
        /// </summary>
        public List<SettingDefinition> EnumerateLocal(string PathExpression, string NameExpression)
        {
            List<SettingDefinition> list = new List<SettingDefinition>();

            DirectoryInfo o = new DirectoryInfo(PathExpression);
            if (o != null && o.Exists)
            {
                FileInfo[] files = o.GetFiles(NameExpression, SearchOption.TopDirectoryOnly);
                if (files.Length > 0)
                {
                    foreach (FileInfo fi in files)
                    {
                        SettingDefinition item = new SettingDefinition(fi);
                        list.Add(item);
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns an empty list when no one is logged in and null when the request fails.
        /// checkServer relies on this difference: only null is recorded as the server being
        /// unavailable. Records are read with their SaveTimestamp.
        /// </summary>
        public List<SettingDefinition> EnumerateServer(string PathExpression, string NameExpression)
        {
            if (CurrentUser == null)
                return new List<SettingDefinition>();

            List<SettingDefinition> server = new List<SettingDefinition>();

            COPRequest req = COPManager.Instance.GetGetSettingListRequest(CurrentUser, PathExpression, NameExpression);
            req.Execute();
            if (req.Success)
            {
                var settings = req.ResponseData.Descendants("SettingsList")
                    .Descendants("Setting")
                    .Select(rec => new SettingInfo(rec, "SaveTimestamp"));

                foreach (SettingInfo s1 in settings)
                {
                    SettingDefinition item = new SettingDefinition(s1);
                    _logger.Debug("{0}\\{1}, ts={2:MM/dd HH:mm:ss}", item.Path, item.Name, item.LocalTime);

                    server.Add(item);
                }
            }
            else
            {
                _logger.Debug("settingslist/get failed [{0}] for {1}\\{2}", req.StatusResponse.RequestStatus.Message, PathExpression, NameExpression);
                server = null;
            }

            return server;
        }

        // sync helper methods
        private void syncData(StorageSpecification spec)
        {
            if (CurrentUser.OfflineMode)
            {
                _logger.Debug("DataSync::offline mode - no sync");
                return;
            }

            // stop Sync, kill queue
            Instance.StopASyncManager();

            DataSyncer.SyncThisData(spec);
        }
        #endregion

        #region  Module-Private Vars and Routines
        /// <summary>
        /// User-Agent header sent on every WebClient request in this class.
        /// </summary>
        private static string downloadHeaders = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

        /// <summary>
        /// Base FTP location; manifest names and update DownloadURL values are added to it as plain
        /// text.
        /// </summary>
        private static string ftpHost = "ftp://updates.example/";
        // Read from the settings at each use, so the app's config can give the FTP account.
        private static string ftpUserName { get { return StorageSettings.Default.FtpUserName; } }
        private static string ftpPassword { get { return StorageSettings.Default.FtpPassword; } }

        /// <summary>
        /// One static logger shared by every instance and by the static helpers combineInFolder and
        /// getFolder.
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Bounds for AllocateUserFolder's random suffix; the upper bound is exclusive.
        /// </summary>
        private static int randLo = 1000000;
        private static int randHi = 9999999;
        #endregion
    }
}
