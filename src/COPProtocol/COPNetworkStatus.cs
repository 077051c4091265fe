/*
 * Connection states for the cloud protocol: online, offline, or no network available.
 */
namespace Ixtelin.Storage.COPProtocol
{
	public enum COPNetworkStatus
	{
		COPOnline,
		COPOffline,
		NetworkNotAvailable,
	}
}
