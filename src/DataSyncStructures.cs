/*
 * The answer a DataSyncConflict handler returns: keep the server copy or the local one.
 */
namespace Ixtelin.Storage
{
	public enum DataSyncAction
	{
		PreferServer,
		PreferLocal,
	}
}
