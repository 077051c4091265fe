using System;
using System.Runtime.InteropServices;

#region DeviceAPI2ComDll COM Interfaces
namespace rzdevicedllLib
{
	#region IRzDeviceHandle
	/// <summary>
	/// Acquire a handle for HID or HID-like devices supported by Ixtelin.
	/// </summary>
	[ComImport, Guid("FFF8B1A4-3B1F-4105-9390-1314A288D7DF"), TypeIdentifier]

	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IRzDeviceHandle
	{
		/// <summary>
		/// The handle comes back through an out UInt64, so it keeps its full 64 bits on every
		/// platform.
		/// </summary>
		void GetDevHandle(out System.UInt64 phHandle);
	};
	#endregion

	#region ISerialNo
	/// <summary>
	/// Use this interface to retrieve the serial number for a device.
	/// </summary>
	[ComImport, Guid("9FDD71C7-1733-48C4-B9DB-C85E0D21A8AF"), TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISerialNo
	{
		/// <summary>
		/// Marshalled as a single out Byte plus a size, so the signature itself carries only the
		/// first byte of the serial number.
		/// </summary>
		void GetSerialNo(out Byte pSerialNo, out UInt32 pInSize);
	};
	#endregion
}
#endregion
