/*
 * Enumerations for the cloud protocol: the service endpoints a request can target, the HTTP verb
 * it uses, and known error codes, where NetworkNotAvailable carries an explicit fixed number.
 */
using System.Net.NetworkInformation;


namespace Ixtelin.Storage.COPProtocol
{
	public enum COPEndPoint
	{
		Login,
		Logout,
		Register,
		ChangePassword,

		UserInfoGet,
		UserInfoPut,

		SyncGet,
		ProductGet,
		
		DeviceInfoGet,
		DevicePluginGet,
		DevicePluginDelete,

		SettingGet,
		SettingPut,
		SettingDelete,
		SettingList,
	}

    /// <summary>
    /// http client actions
    /// </summary>
    public enum COPAction
    {
        /// <summary>
        /// GET is pinned to 0, so the verbs count 0 to 3 in declared order.
        /// </summary>
        GET = 0,
        POST,
        PUT,
        DELETE,
    }

    /// <summary>
    /// known error codes
    /// </summary>
    public enum COPErrorCode
    {
        NetworkNotAvailable = 3801,
    }
}
