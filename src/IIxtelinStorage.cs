/*
 * Declares the status enums, event delegates and the IIxtelinStorage interface through which
 * callers reach per-project folders, cloud login and user info, settings, plugins and updates. The
 * interface holds only signatures. The enums are the result values for the login, register,
 * user-info, password and setting calls, plus update and network states. The delegates type the
 * interface's four events; the DataSyncConflict handler returns a DataSyncAction that settles a
 * sync conflict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Collections.Specialized;
using rzdevicedllLib;
using System.Drawing.Imaging;
using Ixtelin.Emily.Common;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    #region Enums
    public enum LoginStatus
    {
        Undefined = 0,
        Success,
        ServiceNotAvailable,
        InvalidData,
        NotLoggedIn,
        NoCredentials,
    }

    public enum RegisterUserStatus
    {
        Undefined = 0,
        Success,
        ServiceNotAvailable,
        InvalidData,
    }

    public enum UserInfoStatus
    {
        Undefined = 0,
        Success,
        ServiceNotAvailable,
        InvalidData,
    }

    public enum ChangePasswordStatus
    {
        /// <summary>
        /// Unlike the other status enums, Undefined here is -1 and Success is 0, with every value
        /// written out, so code that stores or compares these as integers depends on these exact
        /// numbers.
        /// </summary>
        Undefined = -1,
        Success = 0,
        ServiceNotAvailable = 1,
        InvalidData = 2,
        NotLoggedIn = 3,
    }

    public enum SettingStatus
    {
        Undefined = 0,
        Success,
        NotAuthenticated,
        ServiceNotAvailable,
    }

    public enum SettingEncoding
    {
        Text,
        Binary,
    }

    public enum NetworkStatus
    {
        /// <summary>
        /// Values are explicit and grouped by tens: 1 and 2 for link state, 10 to 12 for a
        /// transmission, 20 and 21 for a sync, 31 for a sync being needed. Code that works with the
        /// raw numbers depends on these gaps staying as they are.
        /// </summary>
        NETWORK_ISUP = 1,
        NETWORK_ISDOWN = 2,
        NETWORK_TRANSMIT_BEGIN = 10,
        NETWORK_TRANSMIT_COMPLETE_OK = 11,
        NETWORK_TRANSMIT_COMPLETE_ERROR = 12,
        NETWORK_SYNC_BEGIN = 20,
        NETWORK_SYNC_COMPLETE = 21,
        NETWORK_SYNC_REQUIRED = 31,
    }

    public enum InstallationFlagType
    {
        Forced,
        Normal,
    }

    public enum ModuleReleaseStateType
    {
        Beta,
        Release,
    }

    public enum InstallationRetryFrequencyUnitType
    {
        Minutes,
        Hours,
        Days,
        Weeks,
        Months,
        Years,
    }

    /// <summary>
    /// Action chosen for one update item; UpdaterWorkResult records how that item ended, and
    /// UpdaterOverallResult records the whole run.
    /// </summary>
    public enum UpdaterWorkAction
    {
        None,
        Skip,
        Install,
        Update
    }

    public enum UpdaterWorkResult
    {
        Unknown,
        Succeeded,
        Skipped,
        Failed,
        DownloadFailed,
        InstallationFailed
    }

    public enum UpdaterOverallResult
    {
        Unknown,
        Succeeded,
        Failed
    }

    public enum Platforms
    {
        Windows7
    }

    #endregion

    #region event args
    // Storage events
    // Some of the IIxtelinStorage interface methods may generate an event.
    #region LoginComplete
    public delegate void LoginComplete(IxtelinUser currentUser);
    #endregion
    #region LogoutBegin
    /// <summary>
    /// Receives the user who is logging out, while LogoutComplete takes no argument.
    /// </summary>
    public delegate void LogoutBegin(IxtelinUser currentUser);
    #endregion
    #region LogoutComplete
    public delegate void LogoutComplete();
    #endregion
    #region DataSyncConflict
    /// <summary>
    /// Unlike the other delegates this one returns a value: the subscriber is handed the DataSyncer
    /// request and decides whether the server or the local copy wins.
    /// </summary>
    public delegate DataSyncAction DataSyncConflict(DataSyncer syncRequest);
    #endregion

    #endregion

	#region IIxtelinStorage
	/// <summary>
	/// Contract for a storage back end bound to one Storage_Project: ParseProjectName maps a string
	/// to a project, and the folder methods return paths as strings. The cloud calls return
	/// response objects or status values instead of throwing for service outcomes.
	/// </summary>
	public interface IIxtelinStorage
    {
		Storage_Project Project { get; }
		Storage_Project ParseProjectName (string projectName);
		string ProjectName { get; }
		/// <summary>
		/// Returns an IIxtelinStorage, so setup and first use can be chained in one expression.
		/// </summary>
		IIxtelinStorage Initialize(Storage_Project project);
        void Shutdown();

        string ProjectFolder();
        string ProjectSubFolder(string subFolder);
        string StorageFolder(StorageSpecification spec);
        /// <summary>
        /// IxtelinLogins calls a method of this name on MainStorage with "Accounts" to place its
        /// login file.
        /// </summary>
        string WindowsUserFolder(params string[] subFolders);
        #region Network stuff

        /// <summary>
        /// Takes a native window handle and returns whether registration succeeded;
        /// UnRegisterForNetworkStatus is the matching call for the same handle.
        /// </summary>
        bool RegisterForNetworkStatus(IntPtr windowHandle);

        bool UnRegisterForNetworkStatus(IntPtr windowHandle);

        event LoginComplete            LoginComplete;
        event LogoutBegin              LogoutBegin;
        event LogoutComplete           LogoutComplete;      // called after successful logout
        event DataSyncConflict         DataSyncConflict;

        IxtelinUser CurrentUser { get; }

        void AuthenticateForTest();
        void AuthenticateForTest(string username, string password);

        // These Cloud Services are supported:
        #region Login / Register / ChangePassword

        LoginResponse    Authenticate(LoginRequest request);
        RegisterUserResponse RegisterUser(RegisterUserRequest request);

        LoginStatus      SwitchToOnlineMode();    // MUST LOGIN TO CLOUD SERVICES (NORMAL INTERNET USAGE)
        void Logout();

        #endregion

        #region UserInfo

        UserInfoResponse        GetUserInfo();
        UserInfoResponse        PutUserInfo(XDocument userInfoData);

        UserInfoResponse GetUserInfo(NameValueCollection profileData);
        UserInfoResponse PutUserInfo(NameValueCollection profileData);

        /// <summary>
        /// The avatar comes back through the out parameter, while the return value carries the
        /// call's status.
        /// </summary>
        UserInfoResponse   GetAvatar(out Image image);
        UserInfoResponse   PutAvatar(string imageFile);
        UserInfoResponse   PutAvatar(Image image);

        #endregion

        #region Setting

        List<SettingDefinition> EnumerateLocal(string PathExpression, string NameExpression);
        List<SettingDefinition> EnumerateServer(string PathExpression, string NameExpression);
        SettingDefinition[]     GetSettingsInfo(StorageSpecification spec);
        /// <summary>
        /// Each ReadSetting overload has a WriteSetting overload with the same value type, string,
        /// Int32 or byte[], and every one is addressed by a StorageSpecification plus a setting
        /// name.
        /// </summary>
        void                    ReadSetting(StorageSpecification spec, string settingName, out string settingValue);
        void                    ReadSetting(StorageSpecification spec, string settingName, out Int32 settingValue);
        void                    ReadSetting(StorageSpecification spec, string settingName, out byte[] settingValue);
        void                    WriteSetting(StorageSpecification spec, string settingName, string settingValue);
        void                    WriteSetting(StorageSpecification spec, string settingName, Int32 settingValue);
        void                    WriteSetting(StorageSpecification spec, string settingName, byte[] settingValue);
        /// <summary>
        /// The result is in the bool and the text in deviceInfo; VID, PID and serial number
        /// together identify the device.
        /// </summary>
        bool                    GetDeviceInfo(int VID, int PID, string serialNumber, out string deviceInfo);
        void                    WriteLogEntry(string message);

        #endregion

        #region Misc.

        void DeleteSetting(StorageSpecification spec, string settingName);
        void DeleteFolder(StorageSpecification spec, string subFolder);
        void RegisterPlugin(List<IxtelinPlugin> pluginList);
        void RegisterUnPlug(List<IxtelinPlugin> pluginList);

        bool CheckForUpdates(string ProductName);
        List<IxtelinUpdate> GetUpdateList(IxtelinDevice Device);
        List<IxtelinUpdate> GetUpdateList(string ProductName);
        /// <summary>
        /// The path of the saved file comes back through downloadedFile, which need not equal
        /// localPath.
        /// </summary>
        void DownloadUpdate(IxtelinUpdate ixtelinUpdate, string localPath, out string downloadedFile);


        #endregion

        #endregion
    }

	#endregion
}
