namespace Ixtelin.Storage
{
	/// <summary>
	/// Returned by a DataSyncConflict handler to choose which copy is kept.
	/// </summary>
	public enum DataSyncAction
	{
		PreferServer,
		PreferLocal,
	}

	public enum DataSyncItemStatus
	{
		Empty,
		SameTime,
		LocalIsNewer,
		ServerIsNewer,
		LocalOnly,
		ServerOnly,
		ServerDelete,
	}
}
