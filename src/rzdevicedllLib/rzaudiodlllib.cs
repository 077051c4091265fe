// Declares the interfaces of the audio device COM library, which can't be had here; the two
// interface IDs below are not that library's own.
using System;
using System.Runtime.InteropServices;

#region Audio device COM Interfaces
namespace rzaudiodlllib
{
	#region IDevice
	/// <summary>
	/// One audio device; the same object answers rzdevicedllLib.IRzDeviceHandle and ISerialNo.
	/// </summary>
	[ComImport, Guid("84DC6F16-3E05-4CC7-A166-874EA8F56E67")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IDevice
	{
	};
	#endregion

	#region RzAudDeviceMgr
	/// <summary>
	/// The audio device manager, made from its class ID; EnumDevices fails past the last device.
	/// </summary>
	[ComImport, Guid("E2876807-3535-4AE9-94ED-D28763C0D826")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface RzAudDeviceMgr
	{
		void EnumDevices(UInt32 index, out IDevice device);
	};
	#endregion
}
#endregion
