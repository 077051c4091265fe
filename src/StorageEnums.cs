/*
 * Enumerations that pick a storage project, where data is loaded from and saved to, whether
 * storage is per user or shared by all users, and the outcomes of load and save calls.
 */
namespace Ixtelin.Storage
{
    #region Enums

    /// <summary>
    /// IxtelinLogins loops over every value here to look for a login file in each project's folder,
    /// so adding a member adds a folder to that search.
    /// </summary>
    public enum Storage_Project
    {
        Emily,
        Heidi,
        IxtelinComms,
		Mel,
		Kel,
		RzCloudInstaller
    }

    public enum Storage_LoadResult
    {
        Unknown = 0,
        Success,
        Failed_DataNotFound,
        Failed_AccessDenied,
        Failed_NotAuthenticated,
        Failed_ServerNotAvailable
    }

    public enum Storage_LoadPreference
    {
        LocalOnly = 0,
        MostRecent
    }

    public enum Storage_SavePreference
    {
        LocalOnly = 0,
        ServerImmediate,
        ServerASync,
    }

    public enum Storage_SaveResult
    {
        Unknown = 0,
        Success,
        Success_QueuedForServer,
        Failed_AccessDenied,
        Failed_NotAuthenticated,
        Failed_ServerNotAvailable,
        Failed_MaxDataSizeExceeded
    }

    public enum Storage_UserPreference   
    {
        PerUser = 0,
        AllUsers = 1
    }

	public enum StorageCommand
	{
		Write,
		Delete
	}
	#endregion
}
