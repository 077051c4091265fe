/*
 * Declares the Win32 interop surface for finding and talking to USB and HID devices: SetupAPI
 * enumeration, kernel32 file and IOCTL calls, HID feature-report calls and WinUSB descriptor
 * calls, plus constants and structs whose field order mirrors the native buffers. Nothing here
 * runs on its own. Callers get a device info set, walk its interfaces to obtain a device path, and
 * open that path with CreateFile. They then exchange data through DeviceIoControl,
 * HidD_GetFeature/HidD_SetFeature or WinUsb_GetDescriptor, and finally release the handle and the
 * info set. The closing enums give byte offsets and sizes for a fixed-length command report.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixtelin.Storage.QueryDevice
{
    public class USB
    {
        /// <summary>
        /// Declared as uint because 0x80000000 is 2147483648, one above Int32.MaxValue;
        /// CreateFile's dwDesiredAccess is uint to match, and GENERIC_READ | GENERIC_WRITE gives
        /// 0xC0000000.
        /// </summary>
        internal const uint GENERIC_READ = 0x80000000;
        internal const uint GENERIC_WRITE = 0x40000000;
        /// <summary>
        /// Share flags are bits combined with OR, so 1 | 2 = 3 lets other handles read and write
        /// the device while it is open.
        /// </summary>
        internal const Int32 FILE_SHARE_READ = 1;
        internal const Int32 FILE_SHARE_WRITE = 2;

        internal const Int32 OPEN_EXISTING = 3;
        internal const Int32 FILE_ATTRIBUTE_NORMAL = 0X80;
        internal const Int32 FILE_FLAG_OVERLAPPED = 0x40000000;
        /// <summary>
        /// CreateFile signals failure with a handle whose integer value is -1, so the returned
        /// IntPtr is compared with this rather than with IntPtr.Zero.
        /// </summary>
        internal const Int32 INVALID_HANDLE_VALUE = -1;

        internal const string INVALID_SERIAL_NUMBER = "0";
        internal const string INVALID_FIRMWARE_VERSION = "0.0";
        internal const string INVALID_DRIVER_VERSION = "0.0";



        //https://msdn.microsoft.com/en-us/library/windows/hardware/ff800473(v=vs.85).aspx
        internal const UInt32 MAXDWORD = 0xffffffff;

        internal const int IOCTL_GET_HCD_DRIVERKEY_NAME = 2229284;
        internal const int IOCTL_USB_GET_ROOT_HUB_NAME = 2229256;

        internal const int IOCTL_USB_GET_NODE_INFORMATION = 2229256;
        internal const int IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX = 2229320;

        internal const int IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION = 2229264;
        internal const int IOCTL_USB_GET_NODE_CONNECTION_NAME = 2229268;
        internal const int IOCTL_USB_GET_NODE_CONNECTION_DRIVERKEY_NAME = 2229280;
        internal const int IOCTL_GET_USB_DESCRIPTOR = 0x02020000;

        //http://msdn.microsoft.com/en-us/library/ff539629.aspx
        internal const int USB_DEVICE_DESCRIPTOR_TYPE = 0x01;
        /// <summary>
        /// Descriptor type codes, e.g. passing USB_STRING_DESCRIPTOR_TYPE (3) as
        /// WinUsb_GetDescriptor's DescriptorType asks for a string descriptor.
        /// </summary>
        internal const int USB_CONFIGURATION_DESCRIPTOR_TYPE = 0x02;
        internal const int USB_STRING_DESCRIPTOR_TYPE = 0x03;
        internal const int USB_INTERFACE_DESCRIPTOR_TYPE = 0x04;
        internal const int USB_ENDPOINT_DESCRIPTOR_TYPE = 0x05;

        /// <summary>
        /// Counts characters, not bytes, for every ByValTStr name field below; with CharSet.Auto
        /// resolving to Unicode on Windows, each such field takes 4096 bytes.
        /// </summary>
        internal const int BUFFER_SIZE = 2048;
        /// <summary>
        /// Capacity in characters of USB_STRING_DESCRIPTOR.bString.
        /// </summary>
        internal const int MAXIMUM_USB_STRING_LENGTH = 255;

        /// <summary>
        /// Interface class GUIDs kept as strings; a caller wraps one in new Guid(...) to pass by
        /// ref to SetupDiGetClassDevs and SetupDiEnumDeviceInterfaces.
        /// </summary>
        internal const string GUID_DEVINTERFACE_USB_DEVICE = "A5DCBF10-6530-11D2-901F-00C04FB951ED";
        internal const string GUID_DEVINTERFACE_HUBCONTROLLER = "3abf6f2d-71c4-462a-8a92-1e6861e6af27";
        internal const string GUID_DEVINTERFACE_HID_DEVICE = "4D1E55B2-F16F-11CF-88CB-001111000030";
        internal const string GUID_DEVINTERFACE_MOUSE_DEVICE = "378de44c-56ef-11d1-bc8c-00a0c91405dd";
        /// <summary>
        /// Enumerator name for the string overload of SetupDiGetClassDevs, limiting the set to
        /// devices under that enumerator.
        /// </summary>
        internal const string REGSTR_KEY_USB = "USB";

        /// <summary>
        /// Flags for SetupDiGetClassDevs combined with OR: DIGCF_PRESENT | DIGCF_DEVICEINTERFACE =
        /// 0x12 lists connected devices exposing the given interface class, while DIGCF_PRESENT |
        /// DIGCF_ALLCLASSES = 0x06 ignores the class GUID.
        /// </summary>
        internal const int DIGCF_PRESENT = 0x00000002;
        internal const int DIGCF_ALLCLASSES = 0x00000004;
        internal const int DIGCF_DEVICEINTERFACE = 0x00000010;

        /// <summary>
        /// Property codes for the iProperty argument of SetupDiGetDeviceRegistryProperty.
        /// </summary>
        internal const int SPDRP_DRIVER = 0x9;
        internal const int SPDRP_CLASSGUID = 0x8;
        internal const int SPDRP_HARDWAREID = 0x1;
        internal const int SPDRP_COMPATIBLEIDS = 0x2;
        internal const int SPDRP_DEVICEDESC = 0x0;

        /// <summary>
        /// Type code reported back through PropertyRegDataType when a property is a single string.
        /// </summary>
        internal const int REG_SZ = 1;

        //http://msdn.microsoft.com/en-us/library/ff539286.aspx
        internal const string WIN_USB_DLL = "winusb.dll";

        /// <summary>
        /// The returned handle is a device information set that must later be released with
        /// SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, Int32 Enumerator, IntPtr hwndParent, Int32 Flags);

        /// <summary>
        /// Overload for calls without a class GUID: ClassGuid goes in as the int 0 and Enumerator
        /// as a string such as REGSTR_KEY_USB, and the flags then need DIGCF_ALLCLASSES.
        /// </summary>
        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(int ClassGuid, string Enumerator, IntPtr hwndParent, Int32 Flags);

        /// <summary>
        /// Called with MemberIndex 0, 1, 2 and so on until it returns false;
        /// DeviceInterfaceData.cbSize must be set to the struct's marshaled size before the first
        /// call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, IntPtr DeviceInfoData,
           ref Guid InterfaceClassGuid, Int32 MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// Because DevicePath is a fixed 2048-character field, one call fills it for any path
        /// shorter than that, with no separate sizing call needed.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet,
           ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, ref SP_DEVICE_INTERFACE_DETAIL_DATA
           DeviceInterfaceDetailData, Int32 DeviceInterfaceDetailDataSize, ref Int32 RequiredSize, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// PropertyBuffer is unmanaged memory that the caller allocates and frees; when it is too
        /// small the call fails and RequiredSize reports the bytes needed, so a caller can size
        /// first and read second.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
           Int32 iProperty, ref Int32 PropertyRegDataType,
           IntPtr PropertyBuffer,
           Int32 PropertyBufferSize, ref Int32 RequiredSize);

        /// <summary>
        /// Walks devices in the set by index like SetupDiEnumDeviceInterfaces;
        /// DeviceInfoData.cbSize must be set before the call.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, Int32 MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// Releases a set from SetupDiGetClassDevs; it is due after enumeration ends, early exits
        /// included.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport(@"setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);

        /// <summary>
        /// Returns the HID interface class GUID at run time; it reports no error code, hence
        /// SetLastError = false.
        /// </summary>
        [DllImport("hid.dll", SetLastError = false, CharSet = CharSet.Auto)]
        internal static extern void HidD_GetHidGuid(out Guid ClassGuid);

        /// <summary>
        /// Byte 0 of ReportBuffer carries the report ID and ReportBufferLength covers the whole
        /// buffer, which matches ProtocolCommandIndex placing REPORTID_BYTE at 0.
        /// </summary>
        [DllImport(@"hid.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean HidD_SetFeature(IntPtr hDevice, byte[] ReportBuffer, int ReportBufferLength);

        [DllImport(@"hid.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean HidD_GetFeature(IntPtr hDevice, byte[] ReportBuffer, int ReportBufferLength);

        #region Hid Descriptor
        /// <summary>
        /// With Pack = 1 the fields lie back to back: 1+1+2+1+1+1+2 = 9 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HID_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal Int16 bcdHID;
            internal byte bCountryCode;
            internal byte bNumDescriptor;
            internal byte bReportType;
            internal Int16 wDescriptorLength;
        }
        #endregion

        #region HID Descriptor Desc List
        /// <summary>
        /// Packed to 3 bytes, a byte followed by an Int16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct HID_DESCRIPTOR_DESC_LIST
        {
            internal byte bReportType;
            internal Int16 wReportLength;
        }
        #endregion

        /// <summary>
        /// Both buffers are raw pointers, so a caller copies a request struct into unmanaged memory
        /// with Marshal.StructureToPtr, passes the IOCTL code and sizes, and reads the reply back
        /// with Marshal.PtrToStructure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean DeviceIoControl(IntPtr hDevice, Int32 dwIoControlCode,
            IntPtr lpInBuffer, Int32 nInBufferSize, IntPtr lpOutBuffer,
          Int32 nOutBufferSize, out Int32 lpBytesReturned, IntPtr lpOverlapped);

        #region SetupApi SP_DEVICE_INTERFACE_DATA
        /// <summary>
        /// Without StructLayout, C# uses sequential layout with default packing, which keeps
        /// Reserved pointer-aligned on both 32- and 64-bit processes.
        /// </summary>
        internal struct SP_DEVICE_INTERFACE_DATA
        {
            internal Int32 cbSize;
            internal Guid InterfaceClassGuid;
            internal Int32 Flags;
            internal IntPtr Reserved;
        }
        #endregion

        #region SetupApi SP_DEVICE_INTERFACE_DETAIL_DATA
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            internal Int32 cbSize;

            // Note from MSDN: The size of cbSize variable is different for 32-bit and 64-bit systems. 
            //For 32-bit systems: The set it to 4 + system's TCHAR size (4 for UNICODE or 1 for ANSI).
            //For 64-bit systems: The set it to 8:
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            internal string DevicePath;
        }
        #endregion

        #region SetupApi SP_DEVINFO_DATA
        /// <summary>
        /// Uses default packing like SP_DEVICE_INTERFACE_DATA; cbSize is set to its marshaled size
        /// before SetupDiEnumDeviceInfo fills it.
        /// </summary>
        internal struct SP_DEVINFO_DATA
        {
            internal Int32 cbSize;
            internal Guid ClassGuid;
            internal Int32 DevInst;
            internal IntPtr Reserved;
        }
        #endregion

        /// <summary>
        /// Opens a path from SP_DEVICE_INTERFACE_DETAIL_DATA.DevicePath with OPEN_EXISTING; the
        /// result is checked against INVALID_HANDLE_VALUE and eventually passed to CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess,
          Int32 dwShareMode, IntPtr lpSecurityAttributes, Int32 dwCreationDisposition,
          Int32 dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean CloseHandle(IntPtr hObject);

        /// <summary>
        /// Calls pair up on one thread: the value written into oldValue here must be handed to
        /// Wow64RevertWow64FsRedirection to restore redirection.
        /// </summary>
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr oldValue);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr oldValue);

        #region USB Structures

        #region USB Structures
        /// <summary>
        /// Packed to 9 bytes; wTotalLength counts this header plus every interface and endpoint
        /// descriptor that follows it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_CONFIGURATION_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal Int16 wTotalLength;
            internal byte bNumInterfaces;
            internal byte bConfigurationValue;
            internal byte iConfiguration;
            internal byte bmAttributes;
            internal byte MaxPower;
        }
        #endregion

        #region USB_CONNECTION_STATUS
        /// <summary>
        /// Values run 0 to 8 in declaration order, matching the Int32 ConnectionStatus in
        /// USB_NODE_CONNECTION_INFORMATION_EX once cast.
        /// </summary>
        internal enum USB_CONNECTION_STATUS
        {
            NoDeviceConnected,
            DeviceConnected,
            DeviceFailedEnumeration,
            DeviceGeneralFailure,
            DeviceCausedOvercurrent,
            DeviceNotEnoughPower,
            DeviceNotEnoughBandwidth,
            DeviceHubNestedTooDeeply,
            DeviceInLegacyHub
        }
        #endregion

        #region USB_DESCRIPTOR_REQUEST
        /// <summary>
        /// ConnectionIndex selects the hub port, and the descriptor bytes come back in the same
        /// buffer directly after this header.
        /// </summary>
        internal struct USB_DESCRIPTOR_REQUEST
        {
            internal Int32 ConnectionIndex;
            internal USB_SETUP_PACKET SetupPacket;
        }
        #endregion

        #region USB_DEVICE_DESCRIPTOR
        /// <summary>
        /// Packed to 18 bytes: 1+1+2+1+1+1+1+2+2+2+1+1+1+1. The i fields are string-descriptor
        /// indexes, where 0 means no string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_DEVICE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal Int16 bcdUSB;
            internal byte bDeviceClass;
            internal byte bDeviceSubClass;
            internal byte bDeviceProtocol;
            internal byte bMaxPacketSize0;
            internal Int16 idVendor;
            internal Int16 idProduct;
            internal Int16 bcdDevice;
            internal byte iManufacturer;
            internal byte iProduct;
            internal byte iSerialNumber;
            internal byte bNumConfigurations;
        }
        #endregion

        #region USB_DEVICE_SPEED
        /// <summary>
        /// Byte-backed so the Speed byte casts directly: 0 low, 1 full, 2 high.
        /// </summary>
        internal enum USB_DEVICE_SPEED : byte
        {
            UsbLowSpeed,
            UsbFullSpeed,
            UsbHighSpeed
        }
        #endregion

        #region USB_ENDPOINT_DESCRIPTOR
        /// <summary>
        /// Packed to 7 bytes; bit 7 of bEndpointAddress marks an IN endpoint, so 0x81 is IN
        /// endpoint 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_ENDPOINT_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal byte bEndpointAddress;
            internal byte bmAttributes;
            internal Int16 wMaxPacketSize;
            internal byte bInterval;
        }
        #endregion

        #region USB_HCD_DRIVERKEY_NAME
        /// <summary>
        /// ActualLength reports the bytes the driver needed, so a name longer than the
        /// 2048-character field is cut short.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct USB_HCD_DRIVERKEY_NAME
        {
            internal Int32 ActualLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            internal string DriverKeyName;
        }
        #endregion

        #region USB_HUB_DESCRIPTOR
        /// <summary>
        /// Packed to 71 bytes: seven header bytes followed by the fixed 64-byte mask array.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_HUB_DESCRIPTOR
        {
            internal byte bDescriptorLength;
            internal byte bDescriptorType;
            internal byte bNumberOfPorts;
            internal Int16 wHubCharacteristics;
            internal byte bPowerOnToPowerGood;
            internal byte bHubControlCurrent;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
            internal byte[] bRemoveAndPowerMask;
        }
        #endregion

        #region USB_HUB_INFORMATION
        /// <summary>
        /// Nested in USB_NODE_INFORMATION as the reply for a hub node.
        /// </summary>
        internal struct USB_HUB_INFORMATION
        {
            internal USB_HUB_DESCRIPTOR HubDescriptor;
            internal byte HubIsBusPowered;
        }
        #endregion

        #region USB_HUB_NODE
        /// <summary>
        /// Values 0 and 1, as stored in USB_NODE_INFORMATION.NodeType.
        /// </summary>
        internal enum USB_HUB_NODE
        {
            UsbHub,
            UsbMIParent
        }
        #endregion

        #region USB_INTERFACE_DESCRIPTOR
        /// <summary>
        /// Packed to 9 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_INTERFACE_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;
            internal byte bInterfaceNumber;
            internal byte bAlternateSetting;
            internal byte bNumEndpoints;
            internal byte bInterfaceClass;
            internal byte bInterfaceSubClass;
            internal byte bInterfaceProtocol;
            internal byte iInterface;
        }
        #endregion

        #region USB_NODE_CONNECTION_DRIVERKEY_NAME
        /// <summary>
        /// ConnectionIndex is set on input to the port; the driver fills ActualLength and
        /// DriverKeyName.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct USB_NODE_CONNECTION_DRIVERKEY_NAME
        {
            internal Int32 ConnectionIndex;
            internal Int32 ActualLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            internal string DriverKeyName;
        }
        #endregion

        #region USB_NODE_CONNECTION_INFORMATION_EX
        /// <summary>
        /// Pack = 1 makes it 35 bytes, 4 + 18 + 1 + 1 + 1 + 2 + 4 + 4, with the device descriptor
        /// nested inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct USB_NODE_CONNECTION_INFORMATION_EX
        {
            internal Int32 ConnectionIndex;
            internal USB_DEVICE_DESCRIPTOR DeviceDescriptor;
            internal byte CurrentConfigurationValue;
            internal byte Speed;
            internal byte DeviceIsHub;
            internal Int16 DeviceAddress;
            internal Int32 NumberOfOpenPipes;
            internal Int32 ConnectionStatus;
        }
        #endregion

        #region USB_NODE_CONNECTION_NAME
        /// <summary>
        /// Returns the name of a hub attached at the port in ConnectionIndex, which is how a walk
        /// descends to downstream hubs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct USB_NODE_CONNECTION_NAME
        {
            internal Int32 ConnectionIndex;
            internal Int32 ActualLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            internal string NodeName;
        }
        #endregion

        #region USB_NODE_INFORMATION
        /// <summary>
        /// NodeType holds a USB_HUB_NODE value.
        /// </summary>
        internal struct USB_NODE_INFORMATION
        {
            internal Int32 NodeType;
            internal USB_HUB_INFORMATION HubInformation;
        }
        #endregion

        #region USB_ROOT_HUB_NAME
        /// <summary>
        /// Filled when the root hub name is requested from a host controller handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct USB_ROOT_HUB_NAME
        {
            internal Int32 ActualLength;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BUFFER_SIZE)]
            internal string RootHubName;
        }
        #endregion

        #region USB_SETUP_PACKET
        /// <summary>
        /// An 8-byte setup packet; for a descriptor request wValue holds the type in its high byte
        /// and the index in its low byte, so string 2 is (3 &lt;&lt; 8) | 2 = 0x0302.
        /// </summary>
        internal struct USB_SETUP_PACKET
        {
            internal byte bmRequest;
            internal byte bRequest;
            internal Int16 wValue;
            internal Int16 wIndex;
            internal Int16 wLength;
        }
        #endregion

        #region USB_STRING_DESCRIPTOR
        /// <summary>
        /// bLength counts the two header bytes plus the text, so the string has (bLength - 2) / 2
        /// UTF-16 characters, e.g. bLength 10 gives 4.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal struct USB_STRING_DESCRIPTOR
        {
            internal byte bLength;
            internal byte bDescriptorType;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAXIMUM_USB_STRING_LENGTH)]
            internal string bString;
        }
        #endregion

        #endregion

        /// <summary>
        /// Takes a CreateFile device handle, which WinUSB expects opened with FILE_FLAG_OVERLAPPED,
        /// and writes an interface handle that WinUsb_Free releases before the device handle is
        /// closed.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Initialize(
            [In]
   IntPtr DeviceHandle,
            [In, Out] ref IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        internal static extern bool WinUsb_Free(
            [In]
   IntPtr InterfaceHandle);

        /// <summary>
        /// LanguageID is 0 except for string descriptors, and LengthTransferred can be smaller than
        /// BufferLength when the descriptor is shorter.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        public static extern Boolean WinUsb_GetDescriptor(
            [In]
     IntPtr InterfaceHandle,
            Byte DescriptorType,
            Byte Index,
            UInt16 LanguageID,
            Byte[] Buffer,
            Int32 BufferLength,
        out Int32 LengthTransferred);

        #region enums
        /// <summary>
        /// Byte offsets into one command report: BUFFER_START_BYTE and REPORTID_BYTE share 0, and
        /// CHECKSUM_BEGIN_BYTE and PACKETNUMBER_START_BYTE share 3, so the checksum range spans
        /// bytes 3 through 88 (86 bytes) and lands at 89.
        /// </summary>
        internal enum ProtocolCommandIndex
        {
            BUFFER_START_BYTE = 0,
            REPORTID_BYTE = 0,
            STATUS_BYTE = 1,
            PACKETNUMBER_START_BYTE = 3,
            DATASIZE_BYTE = 6,
            COMMAND_LOW_BYTE = 8,
            DATA_START_BYTE = 9,
            CHECKSUM_BEGIN_BYTE = 3,
            CHECKSUM_END_BYTE = 88,
            CHECKSUM_STORE_BYTE = 89
        }
        /// <summary>
        /// Sizes agree with the offsets: COMMAND_TOTAL_SIZE 9 equals DATA_START_BYTE, and 9 +
        /// DATA_BUFFER_SIZE 80 = 89, the checksum slot, so data ends at byte 88; BUFFER_TOTAL_SIZE
        /// 91 leaves index 90 after the checksum.
        /// </summary>
        internal enum ProtocolSizes
        {
            COMMAND_TOTAL_SIZE = 9,
            DATA_BUFFER_SIZE = 80,
            BUFFER_TOTAL_SIZE = 91,
            DSP_FIRMWARE_PACKET_SIZE = 64,
            FLASH_REGION_PACKET_SIZE = 64
        }
        /// <summary>
        /// STATUS_LAST shares 0x03 with STATUS_FAIL, so a status byte of 3 compares equal to both
        /// names.
        /// </summary>
        internal enum eProtocolStatus
        {
            STATUS_NEW = 0x00,
            STATUS_BUSY = 0x01,
            STATUS_DONE = 0x02,
            STATUS_FAIL = 0x03,
            STATUS_LAST = 0x03,
            STATUS_UNKNOWN = 0x04
        }

        /// <summary>
        /// These are enum members, so numeric use needs a cast, e.g. (int)ProtocolMisc.MAX_RETRIES
        /// is 5.
        /// </summary>
        internal enum ProtocolMisc
        {
            MAX_RETRIES = 5,
            MAX_SERIAL_NUMBER_LENGTH = 22
        }
        #endregion
    }
}
