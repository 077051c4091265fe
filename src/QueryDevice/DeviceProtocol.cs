/*
 * Sends vendor feature-report commands to one HID device interface and separately walks the
 * Windows USB hub tree to list attached devices of one vendor. For a feature-report query, the
 * code finds the HID interface path whose text contains the given VID, PID and optional MI strings
 * and opens a handle. It copies a command template into the shared buffer and stamps an XOR
 * checksum, sends it with HidD_SetFeature, then polls HidD_GetFeature until the reply's status
 * byte settles, reads result bytes from offset 9, and closes the handle again. The enumeration
 * side lists host controllers through SetupDi, names each root hub by IOCTL, and recurses through
 * the ports of every hub. It builds a DeviceInfo from the descriptors of each connected non-hub
 * device and keeps those whose vendor matches IXTELIN_VENDOR_ID. USBController, USBHub and USBPort
 * only carry device paths and port numbers, so each step opens and closes its own handle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Reflection;
using Ixtelin.Storage;

namespace Ixtelin.Storage.QueryDevice
{
    /// <summary>
    /// Tool class for querying the status of the device
    /// </summary>
    public class DeviceProtocol
    {
        /// <summary>
        /// EnumAttachedRzDevices compares this against "VID_" plus the four-digit uppercase hex
        /// vendor that GetDeviceInfo formats, so it must keep the "VID_" prefix and uppercase hex
        /// digits.
        /// </summary>
        private const string IXTELIN_VENDOR_ID = "VID_1532";

        /// <summary>
        /// Each array is a request template that SetCommandAndData copies to the start of
        /// m_rbBuffer before the checksum is stamped. The final byte is the only one that differs
        /// between most templates, and the reply overwrites the same buffer.
        /// </summary>
        private byte[] CmdGetProtocolVersion = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x83 };
        private byte[] CmdGetFirmwareVersion = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x81 };
        /// <summary>
        /// GetSerialNumber reads this template's DATASIZE_BYTE element back as the most serial
        /// bytes it will copy out of the reply, so changing this array also changes that limit.
        /// </summary>
        private byte[] CmdGetSerialNumber = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x16, 0x00, 0x82 };
        private byte[] CmdGetFirmwareVersionEx = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x87 };
        private byte[] CmdGetDockFirmwareVersion = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x91 };
        private byte[] CmdGetDockFirmwareVersionEx = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x04, 0x00, 0x93 };
        private byte[] CmdGetEditionInformation = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02, 0x00, 0x86 };

        /// <summary>
        /// Holds a handle only between OpenDevice and Close inside one public query and is
        /// IntPtr.Zero otherwise. OpenDevice closes any handle still held before opening a new one.
        /// </summary>
        private IntPtr m_hDevice;

        /// <summary>
        /// Every feature-report query writes its request into and reads its reply from this one
        /// array, so calls on an instance depend on running one at a time. Reply fields are read at
        /// fixed offsets, starting at index 9.
        /// </summary>
        private byte[] m_rbBuffer = new byte[(int)USB.ProtocolSizes.BUFFER_TOTAL_SIZE];

        #region public instance methods

        public DeviceProtocol()
        {
            m_hDevice = IntPtr.Zero;
        }

        /// <summary>
        /// Every public query calls Close before returning, so outside a running query this reads
        /// IntPtr.Zero.
        /// </summary>
        public IntPtr DeviceHandle
        {
            get
            {
                return m_hDevice;
            }
        }

        /// <summary>
        /// Probes whether the interface answers the firmware-version command at all, and the reply
        /// contents are ignored. All three strings must be non-empty. The exchange runs with retry
        /// on a busy status, unlike the other queries, and Close runs on every path, including when
        /// no handle was opened.
        /// </summary>
        public bool CheckDeviceInterface(string strVid, string strPid, string strMINum)
        {
            bool bRet = false;
            if (false == String.IsNullOrEmpty(strVid) &&
                false == String.IsNullOrEmpty(strPid) &&
                false == String.IsNullOrEmpty(strMINum))
            {

                bool bOperOk = OpenDevice(strVid, strPid, strMINum);
                if (bOperOk && (IntPtr.Zero != m_hDevice))
                {
                    // The template is loaded after OpenDevice here and before it in
                    // GetFirmwareVersion. Either order works because OpenDevice never touches
                    // m_rbBuffer.
                    SetCommandAndData(CmdGetFirmwareVersion, null);

                    bOperOk = ExecuteCommand(m_rbBuffer, m_rbBuffer.Length, true);

                    if (bOperOk)
                    {
                        bRet = true;
                    }
                }
            }

            Close();
            return bRet;
        }

        /// <summary>
        /// Returns major + minor/100 built from reply bytes 9 and 10, with the parts also given
        /// through the out parameters. It returns -1 with zero parts when a string is empty, the
        /// device is not found, the exchange fails, or both bytes are zero. An empty strMINum is
        /// allowed here, and IsMatchedDeviceId then matches on VID and PID alone.
        /// </summary>
        public double GetFirmwareVersion(string strVid, string strPid, string strMINum, out byte major, out byte minor)
        {
            double nRetVer = -1;
            major = minor = 0;

            if (false == String.IsNullOrEmpty(strVid) && false == String.IsNullOrEmpty(strPid))
            {
                SetCommandAndData(CmdGetFirmwareVersion, null);

                bool bOperOk = OpenDevice(strVid, strPid, strMINum);
                if (bOperOk && IntPtr.Zero != m_hDevice)
                {
                    bOperOk = ExecuteCommand(m_rbBuffer, m_rbBuffer.Length, false);

                    if (bOperOk)
                    {
                        // HidD_GetFeature wrote the reply over the request in m_rbBuffer, so these
                        // offsets index the device's answer and not the template.
                        byte uMajor = m_rbBuffer[9];
                        byte uMinor = m_rbBuffer[10];

                        if (uMajor != 0 || uMinor != 0)
                        {
                            major = uMajor;
                            minor = uMinor;

                            // For example, major 2 and minor 5 give 2 + 5 * 1.0 / 100 = 2.05, and
                            // major 1 with minor 20 gives 1.2. The "* 1.0" forces floating-point
                            // division, because 5 / 100 in integers would be 0.
                            nRetVer = major + minor * 1.0 / 100;
                        }
                    }
                }

                Close();
            }

            return nRetVer;
        }

        /// <summary>
        /// Shared body for the firmware and dock extended queries. It depends on the caller having
        /// already put the chosen template into m_rbBuffer, because it sends whatever the buffer
        /// holds. It does not check the strings and returns UInt32.MaxValue when the device is
        /// missing, the exchange fails, or all four reply bytes are zero.
        /// </summary>
        private uint pvtGetFirmwareVersionEx(string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            uint uRetVersion = UInt32.MaxValue;
            revision = major = minor = build = 0;
            bool bOperOk = OpenDevice(strVid, strPid, strMINum);
            if (bOperOk && IntPtr.Zero != m_hDevice)
            {
                bOperOk = ExecuteCommand(m_rbBuffer, m_rbBuffer.Length, false);

                if (bOperOk)
                {
                    byte uMajor = m_rbBuffer[9];
                    byte uMinor = m_rbBuffer[10];
                    byte uBuild = m_rbBuffer[11];
                    byte uRevision = m_rbBuffer[12];

                    if (uMajor != 0 || uMinor != 0 || uBuild != 0 || uRevision != 0)
                    {
                        major = uMajor;
                        minor = uMinor;
                        build = uBuild;
                        revision = uRevision;

                        // Packs the four reply bytes from most to least significant. For example,
                        // major 1, minor 2, build 3 and revision 4 give 0x01020304. Comparing two
                        // results as unsigned integers therefore orders versions by major first.
                        uRetVersion = ((uint)major << 24) | ((uint)minor << 16) | ((uint)build << 8) | (uint)revision;
                    }
                }
            }

            Close();

            return uRetVersion;
        }

        /// <summary>
        /// Validates VID and PID, loads the firmware extended template, and leaves the exchange and
        /// decoding to pvtGetFirmwareVersionEx.
        /// </summary>
        public uint GetFirmwareVersionEx(string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            uint uRetVersion = UInt32.MaxValue;
            revision = major = minor = build = 0;
            if (false == String.IsNullOrEmpty(strVid) && false == String.IsNullOrEmpty(strPid))
            {
                SetCommandAndData(CmdGetFirmwareVersionEx, null);

                uRetVersion = pvtGetFirmwareVersionEx(strVid, strPid, strMINum, out major, out minor, out build, out revision );
            }

            return uRetVersion;
        }

        /// <summary>
        /// Identical to GetFirmwareVersionEx except for the template it loads, so the dock version
        /// comes back in the same four reply bytes with the same packing.
        /// </summary>
        public uint GetDockFirmwareVersionEx(string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            uint uRetVersion = UInt32.MaxValue;
            revision = major = minor = build = 0;
            if (false == String.IsNullOrEmpty(strVid) && false == String.IsNullOrEmpty(strPid))
            {
                SetCommandAndData(CmdGetDockFirmwareVersionEx, null);

                uRetVersion = pvtGetFirmwareVersionEx(strVid, strPid, strMINum, out major, out minor, out build, out revision);
            }

            return uRetVersion;
        }

        /// <summary>
        /// Uses the USB topology walk instead of a HID handle, so it needs no MI string and opens
        /// no feature channel. The strings may be bare hex such as "1532" or prefixed such as
        /// "VID_1532", following GetAttachedRzDevice. On a match the value reported is the device
        /// descriptor's bcdDevice field, not idProduct.
        /// </summary>
        public bool GetBootloaderDevicePID(string strVid, string strPid, out uint real_pid)
        {
            bool bRet = false;

            real_pid = 0u;

            DeviceInfo deviceInfo = GetAttachedRzDevice(strVid, strPid);

            if (null != deviceInfo)
            {
                // bcdDevice is copied from the port's device descriptor in USBPort.GetDeviceInfo,
                // and the cast only widens it to uint.
                real_pid = (uint)deviceInfo.DeviceDescriptor.bcdDevice;
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Clears the caller's buffer, then copies printable bytes of the reply into it. It stops
        /// at the first byte outside 32..127 or after paramLength bytes. nLength is the loop bound
        /// instead of serialNumberBuffer.Length, so callers must pass an nLength no larger than the
        /// buffer. It returns false on an empty VID or PID, a null or empty buffer, a missing
        /// device, or a failed exchange.
        /// </summary>
        public bool GetSerialNumber(string strVid, string strPid, string strMINum, ref byte[] serialNumberBuffer, Int32 nLength)
        {
            // fill serialNumberBuffer with 0's
            for (UInt32 uIndex = 0; null != serialNumberBuffer && uIndex < nLength; uIndex++)
            {
                serialNumberBuffer[uIndex] = 0;
            }
            if (String.IsNullOrEmpty(strVid) ||
                String.IsNullOrEmpty(strPid) ||
                null == serialNumberBuffer ||
                0 == serialNumberBuffer.Length)
            {
                return false;
            }

            SetCommandAndData(CmdGetSerialNumber, null);

            bool bOperOk = OpenDevice(strVid, strPid, strMINum);
            if (bOperOk && IntPtr.Zero != m_hDevice)
            {
                bOperOk = ExecuteCommand(m_rbBuffer, m_rbBuffer.Length, false);
                if (bOperOk)
                {
                    // The copy limit comes from the request template, not from anything in the
                    // reply.
                    byte paramLength = CmdGetSerialNumber[(int)USB.ProtocolCommandIndex.DATASIZE_BYTE];
                    for (UInt32 uIndex = 0; uIndex < nLength; uIndex++)
                    {
                        // Zero terminate Serial Number
                        if (uIndex >= paramLength)
                        {
                            serialNumberBuffer[paramLength - 1] = 0;
                            break;
                        }
                        // The serial number starts at reply offset 9, the same offset where the
                        // version queries find their first field. For example, a reply of
                        // 'A','B','1','2',0 there copies four bytes and stops at the zero, and the
                        // bytes after it stay zero from the clearing loop.
                        byte chSn = m_rbBuffer[9 + uIndex];
                        // If the Serial Number doesn't contain only printable ASCII
                        // characters, zero terminate it immediately
                        if (chSn < 32 || chSn > 127)
                        {
                            break;
                        }
                        serialNumberBuffer[uIndex] = chSn;
                    }
                }
            }
            else
            {
                bOperOk = false;
            }

            Close();

            return bOperOk;
        }

        /// <summary>
        /// Returns the layout and edition bytes from reply offsets 9 and 10. Both stay 0xFF when
        /// the device is not found or the exchange fails, so callers can tell missing data from a
        /// real zero. Unlike the other queries, the identifying strings are passed to OpenDevice
        /// without an emptiness check.
        /// </summary>
        public bool GetEditionInformation(string strVid, string strPid, string strMINum, out byte keyboardLayout, out byte edition)
        {
            edition = 0xFF;
            keyboardLayout = 0xFF;

            SetCommandAndData(CmdGetEditionInformation, null);

            bool operOk = OpenDevice(strVid, strPid, strMINum);
            if (operOk && IntPtr.Zero != m_hDevice)
            {
                operOk = ExecuteCommand(m_rbBuffer, m_rbBuffer.Length, false);
                if (operOk)
                {
                    keyboardLayout = m_rbBuffer[9];
                    edition = m_rbBuffer[10];
                }
            }

            Close();

            return operOk;
        }

        #endregion

        /// <summary>
        /// Prepares m_rbBuffer for ExecuteCommand. It ensures the buffer has BUFFER_TOTAL_SIZE
        /// bytes, overlays the template from index 0, forces byte 3 to zero, and then stores the
        /// XOR checksum. The checksum must come last, because it covers bytes that the earlier
        /// steps set.
        /// </summary>
        private void SetCommandAndData(byte[] command, byte[] data)
        {
            // After a query the array is already this length, so this step matters only if
            // m_rbBuffer were ever replaced by one of another size.
            Array.Resize(ref m_rbBuffer, (int)USB.ProtocolSizes.BUFFER_TOTAL_SIZE);

            // copy over command bytes
            Array.Copy(command, m_rbBuffer, command.Length);

            // This is mandatory for the API which is called, therefore we set it
            // already at this point.
            m_rbBuffer[3] = 0x0;

            // This is new part which calculates check sum from data buffer
            ChecksumSet(m_rbBuffer, (uint)m_rbBuffer.Length);
        }

        /// <summary>
        /// Finds the first present HID interface whose device path matches the identifiers and
        /// opens it into m_hDevice. It returns false when the interface list cannot be obtained, no
        /// path matches, or CreateFile fails. Any handle already held is closed first, so a failed
        /// open always leaves m_hDevice at zero.
        /// </summary>
        private bool OpenDevice(string strVid, string strPid, string strMINum)
        {
            Int32 nIndex = 0;
            bool bResult = false;

            if (IntPtr.Zero != m_hDevice)
            {
                USB.CloseHandle(m_hDevice);
                m_hDevice = IntPtr.Zero;
            }

            // Get GUID for HID devices
            Guid guidHidInterface;
            // Every HID interface is listed under this class GUID, so the walk below visits all
            // HID interfaces and relies on the path text alone to pick the device.
            USB.HidD_GetHidGuid(out guidHidInterface);

            // Access to all present devices...
            IntPtr hIxtelinDevInfo = USB.SetupDiGetClassDevs(ref guidHidInterface, 0, IntPtr.Zero, USB.DIGCF_PRESENT | USB.DIGCF_DEVICEINTERFACE);
            // No device information list exists on this path, so there is nothing to destroy
            // before returning.
            if (hIxtelinDevInfo.ToInt32() == USB.INVALID_HANDLE_VALUE)
            {
                return false;
            }

            // prepare data that we need
            USB.SP_DEVICE_INTERFACE_DATA ifaceData;
            USB.SP_DEVINFO_DATA devInfoData;
            USB.SP_DEVICE_INTERFACE_DETAIL_DATA ifaceDetailData;
            Int32 devInfoSize, bufferSize;
            string devicePath = null;
            bool bFound = false;

            // Index-driven walk. SetupDiEnumDeviceInterfaces fails once nIndex passes the last
            // interface, which ends the loop with bFound still false.
            while (true)
            {
                // prepare ifaceData for reuse
                ifaceData = new USB.SP_DEVICE_INTERFACE_DATA();
                // SetupAPI rejects the structure unless cbSize is set to its native size, so the
                // structure is rebuilt and sized on every pass.
                ifaceData.cbSize = Marshal.SizeOf(ifaceData);

                // next interface please
                if (!USB.SetupDiEnumDeviceInterfaces(hIxtelinDevInfo, IntPtr.Zero, ref guidHidInterface, nIndex++, ref ifaceData))
                {
                    bResult = false;
                    break;
                }

                // prepare remaining data else we won't get it
                devInfoData = new USB.SP_DEVINFO_DATA();
                devInfoData.cbSize = Marshal.SizeOf(devInfoData);
                ifaceDetailData = new USB.SP_DEVICE_INTERFACE_DETAIL_DATA();
                // The native detail structure's cbSize must be its fixed header size rather than
                // the marshaled size of the managed struct with its path buffer. That header is 4
                // bytes plus one character, for example 6 with 2-byte characters, on 32-bit, and 8
                // on 64-bit because of alignment.
                ifaceDetailData.cbSize = IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8;
                devInfoSize = 0;
                bufferSize = USB.BUFFER_SIZE;

                // get path to device
                if (USB.SetupDiGetDeviceInterfaceDetail(hIxtelinDevInfo, ref ifaceData, ref ifaceDetailData, bufferSize, ref devInfoSize, ref devInfoData))
                {
                    // get path to device
                    devicePath = ifaceDetailData.DevicePath;

                    // The first matching path wins, so the enumeration order decides which
                    // interface is used when several paths contain the same VID, PID and MI text.
                    if (IsMatchedDeviceId(devicePath, strVid, strPid, strMINum))
                    {
                        bFound = true;
                        break;
                    }
                }
            }

            if (bFound)
            {
                // The handle is opened with access mask 0 and shared read and write. The
                // overlapped flag is requested, but every exchange below goes through the
                // synchronous HidD feature calls.
                IntPtr hDevice = USB.CreateFile(devicePath,
                                                    0,
                                                    USB.FILE_SHARE_READ | USB.FILE_SHARE_WRITE,
                                                    IntPtr.Zero,
                                                    USB.OPEN_EXISTING,
                                                    USB.FILE_ATTRIBUTE_NORMAL | USB.FILE_FLAG_OVERLAPPED,
                                                    IntPtr.Zero);

                if (hDevice.ToInt32() == USB.INVALID_HANDLE_VALUE)
                {
                    Int32 nErrCode = Marshal.GetLastWin32Error();
                    Console.WriteLine(String.Format("{0}: CreateFile failed with error: [{1}]", MethodBase.GetCurrentMethod().Name, nErrCode));
                    bResult = false;
                }
                else
                {
                    m_hDevice = hDevice;
                    bResult = true;
                }
            }

            // The list is released only after CreateFile, because devicePath came from the detail
            // data read out of it.
            if (IntPtr.Zero != hIxtelinDevInfo)
            {
                USB.SetupDiDestroyDeviceInfoList(hIxtelinDevInfo);
            }

            return bResult;
        }

        private bool ExecuteCommand(byte[] ptrBuffer, Int32 nBufferSize, bool bRetry)
        {
            // ptrBuffer is m_rbBuffer in every call, and the reply from HidD_GetFeature overwrites
            // the request in place.
            if (IntPtr.Zero == m_hDevice || null == ptrBuffer || ptrBuffer.Length <= 0)
            {
                return false;
            }

            //check if it is available to begin a communication process...
            if (IsChannelFree() == false)
            {
                return false;
            }

            //send command...
            bool bRet = USB.HidD_SetFeature(m_hDevice, ptrBuffer, nBufferSize);

            // The 100 ms pause gives the device time to process the request before the first
            // status poll.
            if (bRet)
            {
                Thread.Sleep(100);

                //check result status
                UInt32 uMaxRetries = MaxRetries();
                UInt32 uIndex;
                // Polls at most MaxRetries times. With retry on, a busy reply sleeps 300 ms before
                // the next poll, so, for example, 10 retries that all read busy take roughly 100 +
                // 10 * 300 = 3100 ms before failing. A status value outside the four tested ones
                // falls through and polls again without a pause.
                for (uIndex = 0; uIndex < uMaxRetries; uIndex++)
                {
                    // The result of this call is overwritten by every status branch below, so
                    // success is decided by the status byte in the buffer.
                    bRet = USB.HidD_GetFeature(m_hDevice, ptrBuffer, nBufferSize);

                    USB.eProtocolStatus stat = GetStatus(ptrBuffer, nBufferSize);

                    // With bRetry false, the first busy status ends the exchange as a failure.
                    // Only CheckDeviceInterface passes true.
                    if (USB.eProtocolStatus.STATUS_BUSY == stat)
                    {
                        //device busy, retry...
                        if (!bRetry)
                        {
                            bRet = false;
                            break;
                        }
                        Thread.Sleep(300);
                        continue;
                    }
                    else if (USB.eProtocolStatus.STATUS_FAIL == stat)
                    {
                        bRet = false;
                        break;
                    }
                    else if (USB.eProtocolStatus.STATUS_DONE == stat)
                    {
                        bRet = true;
                        break;
                    }
                    else if (USB.eProtocolStatus.STATUS_UNKNOWN == stat)
                    {
                        // An unknown status is treated as success, just like a done status.
                        bRet = true;
                        break;
                    }
                }

                // uIndex equals uMaxRetries only when the loop ran out without a break, which
                // means every poll read busy or an unlisted status.
                if (uIndex == uMaxRetries)
                {
                    bRet = false;
                }
            }

            ResetChannel();

            return bRet;
        }

        private bool IsChannelFree()
        {
            return true;
        }

        private void ResetChannel()
        {

        }

        private UInt32 MaxRetries()
        {
            return (UInt32)USB.ProtocolMisc.MAX_RETRIES;
        }

        /// <summary>
        /// Case-insensitive substring test. The path must contain both strVid and strPid, and it
        /// must also contain strMINum unless that is null or empty. For example,
        /// "\\?\hid#vid_1532&amp;pid_0203&amp;mi_00#..." matches "VID_1532", "PID_0203" and
        /// "MI_00". Because the test is by substring, a shorter identifier string matches more
        /// paths.
        /// </summary>
        public static bool IsMatchedDeviceId(string strDevicePath, string strVid, string strPid, string strMINum)
        {
            bool isMatch = false;
            if (String.IsNullOrEmpty(strDevicePath))
            {
                return isMatch;
            }

            String strDevicePathUp = strDevicePath.ToUpper();

            // Upper-casing both sides makes "vid_1532" in the path match "VID_1532" from the
            // caller.
            if (strDevicePathUp.IndexOf(strVid.ToUpper()) >= 0 &&
                strDevicePathUp.IndexOf(strPid.ToUpper()) >= 0)
            {
                if (String.IsNullOrEmpty(strMINum) || strDevicePathUp.IndexOf(strMINum.ToUpper()) >= 0)
                {
                    isMatch = true;
                }
            }

            return isMatch;
        }

        private USB.eProtocolStatus GetStatus(byte[] pvBuffer, Int32 uBufferSize)
        {
            if (null == pvBuffer || pvBuffer.Length <= 1)
                return USB.eProtocolStatus.STATUS_FAIL;
            // The raw byte is cast straight to the enum, so a value with no enum member reaches
            // ExecuteCommand as none of its four tested states.
            byte uStatus = pvBuffer[(int)USB.ProtocolCommandIndex.STATUS_BYTE];
            return (USB.eProtocolStatus)uStatus;
        }

        /// <summary>
        /// XORs every byte from CHECKSUM_BEGIN_BYTE through CHECKSUM_END_BYTE and stores the result
        /// at CHECKSUM_STORE_BYTE. The guard skips buffers too short to hold the store position.
        /// For example, covered bytes 0x02, 0x00 and 0x83 give 0x02 ^ 0x00 ^ 0x83 = 0x81.
        /// </summary>
        private void ChecksumSet(byte[] pvBuffer, UInt32 uBufferSize)
        {
            if ((null == pvBuffer) || (0 == pvBuffer.Length) || (uBufferSize <= (UInt32)USB.ProtocolCommandIndex.CHECKSUM_STORE_BYTE))
                return;

            // Starting from zero makes the XOR of a single covered byte equal that byte.
            byte uCrc = 0;
            for (Int32 uIndex = (Int32)USB.ProtocolCommandIndex.CHECKSUM_BEGIN_BYTE; uIndex <= (Int32)USB.ProtocolCommandIndex.CHECKSUM_END_BYTE; uIndex++)
            {
                uCrc = (byte)(pvBuffer[uIndex] ^ uCrc);
            }
            pvBuffer[(Int32)USB.ProtocolCommandIndex.CHECKSUM_STORE_BYTE] = uCrc;
        }

        /// <summary>
        /// Resetting to IntPtr.Zero lets later calls to OpenDevice, Close and ExecuteCommand see
        /// that no handle is held.
        /// </summary>
        private void Close()
        {
            if (IntPtr.Zero != m_hDevice)
            {
                USB.CloseHandle(m_hDevice);
                m_hDevice = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Returns the first device, in topology walk order, whose hex PID and VID equal the
        /// arguments either bare or with the "PID_" and "VID_" prefixes, or null if none matches.
        /// The comparison is ordinal, and GetDeviceInfo formats hex in uppercase, so "1532" or
        /// "VID_1532" match while lowercase forms do not.
        /// </summary>
        public static DeviceInfo GetAttachedRzDevice(string strVid, string strPid)
        {
            DeviceInfoList devInfoList = GetAttachedRzDevices();

            DeviceInfo devInfo = null;
            if (null != devInfoList)
            {
                if (devInfoList.Count > 0)
                {
                    for (int i = 0; i < devInfoList.Count; i++)
                    {
                        // Bare form: the arguments are compared directly with the four-digit hex
                        // strings, for example PID "0203" and VID "1532".
                        if (devInfoList[i].PID == strPid && devInfoList[i].VID == strVid)
                        {
                            devInfo = devInfoList[i];
                            break;
                        }

                        // Prefixed form, the same style used in HID device paths, for example
                        // "PID_0203" and "VID_1532".
                        if (String.Format("PID_{0}", devInfoList[i].PID) == strPid && String.Format("VID_{0}", devInfoList[i].VID) == strVid)
                        {
                            devInfo = devInfoList[i];
                            break;
                        }
                    }
                }
            }

            return devInfo;
        }

        /// <summary>
        /// Always returns a list, which is empty when no controller is found or no vendor device is
        /// attached. Controllers are visited in SetupDi index order, and each one's tree is walked
        /// depth-first from its root hub.
        /// </summary>
        public static DeviceInfoList GetAttachedRzDevices()
        {
            DeviceInfoList deviceInfoList = new DeviceInfoList();

            ReadOnlyCollection<USBController> usbControllerList = GetUSBHostControllers();

            foreach (USBController usbController in usbControllerList)
            {
                EnumAttachedRzDevices(usbController.GetRootHub(), deviceInfoList);
            }

            return deviceInfoList;
        }

        /// <summary>
        /// Walks hubs depth-first in port order. Only non-hub devices whose vendor equals
        /// IXTELIN_VENDOR_ID are added, so hubs never appear in the list.
        /// </summary>
        private static void EnumAttachedRzDevices(USBHub hub, DeviceInfoList rzDevInfoList)
        {
            // GetPorts opens the hub's DevicePath itself, so a hub whose path could not be
            // resolved yields no ports and ends this branch of the recursion.
            foreach (USBPort port in hub.GetPorts())
            {
                if (port.IsHub)
                {
                    EnumAttachedRzDevices(port.GetHub(), rzDevInfoList);
                }
                else if (port.IsDeviceConnected)
                {
                    // GetDeviceInfo reads string and configuration descriptors for every connected
                    // device before the vendor filter runs, so the filter does not reduce the
                    // descriptor requests.
                    DeviceInfo deviceInfo = port.GetDeviceInfo();
                    if (null != deviceInfo)
                    {
                        // deviceInfo.VID is four uppercase hex digits, so the prefix is added here
                        // to match the constant's format.
                        if (IXTELIN_VENDOR_ID == "VID_" + deviceInfo.VID)
                        {
                            rzDevInfoList.Add(deviceInfo);
                        }
                    }
                }
            }
        }

        #region USB Device Enumeration

        internal static ReadOnlyCollection<USBController> GetUSBHostControllers()
        {
            // Walks the host-controller interfaces by index until SetupDiEnumDeviceInterfaces
            // fails, recording each controller's device path for GetRootHub.
            List<USBController> ControllerList = new List<USBController>();

            // Uses a GUID for accessing Windows Device Manager's USB Host Controllers
            Guid guidDeviceInterface = new Guid(USB.GUID_DEVINTERFACE_HUBCONTROLLER);

            // Get Valid Device Instance Handle
            IntPtr hDevInfoSet = USB.SetupDiGetClassDevs(ref guidDeviceInterface, 0, IntPtr.Zero, USB.DIGCF_PRESENT | USB.DIGCF_DEVICEINTERFACE);

            // On an invalid handle the method returns an empty read-only collection rather than
            // null.
            if (hDevInfoSet.ToInt32() != USB.INVALID_HANDLE_VALUE)       // if device instance handle is valid
            {
                IntPtr pDevDetailBuffer = Marshal.AllocHGlobal(USB.BUFFER_SIZE);
                bool bSuccess;
                Int32 nIndex = 0;

                // The loop body runs once more after the last interface, and that failing pass
                // adds nothing because ControllerList.Add sits inside the success branch.
                do
                {
                    // Instantiate a new USBController object
                    USBController USBController = new USBController();
                    USBController.Index = nIndex;

                    USB.SP_DEVICE_INTERFACE_DATA DID;
                    DID = new USB.SP_DEVICE_INTERFACE_DATA();
                    DID.cbSize = Marshal.SizeOf(DID);

                    bSuccess = USB.SetupDiEnumDeviceInterfaces(hDevInfoSet, IntPtr.Zero, ref guidDeviceInterface, nIndex, ref DID);

                    if (bSuccess)
                    {
                        USB.SP_DEVINFO_DATA DevInfoData;
                        DevInfoData = new USB.SP_DEVINFO_DATA();
                        DevInfoData.cbSize = Marshal.SizeOf(DevInfoData);

                        USB.SP_DEVICE_INTERFACE_DETAIL_DATA DriverData;
                        DriverData = new USB.SP_DEVICE_INTERFACE_DETAIL_DATA();
                        // Same native header sizing as in OpenDevice, so the detail call accepts
                        // the structure on both 32-bit and 64-bit processes.
                        DriverData.cbSize = IntPtr.Size == 4 ? 4 + Marshal.SystemDefaultCharSize : 8;

                        Int32 devInfoSize = 0;
                        Int32 bufferSize = USB.BUFFER_SIZE;

                        // If this call fails, the controller is still added with an empty
                        // DevicePath. Its later GetRootHub cannot open it and returns a hub with
                        // zero ports.
                        if (USB.SetupDiGetDeviceInterfaceDetail(
							hDevInfoSet, ref DID, ref DriverData, bufferSize, ref devInfoSize, ref DevInfoData))
                        {
                            USBController.DevicePath = DriverData.DevicePath;
                        }
                        ControllerList.Add(USBController);
                    }

                    // The index advances on every pass, including the last failing one, because
                    // the loop condition reads bSuccess afterward.
                    nIndex++;   // Get next entry in list

                } while (bSuccess);

                Marshal.FreeHGlobal(pDevDetailBuffer);
                USB.SetupDiDestroyDeviceInfoList(hDevInfoSet);
            }

            return new ReadOnlyCollection<USBController>(ControllerList);
        }

        /// <summary>
        /// Asks the hub for one string descriptor of the device on port nPortNumber and returns its
        /// text. It returns an empty string when the IOCTL fails. Request and reply share one
        /// unmanaged block: the request header sits at the start and the descriptor is written
        /// directly after it.
        /// </summary>
        private static string GetStringDescriptor(IntPtr hPort, Int32 nPortNumber, Int32 nIndex)
        {
            string strRetVal = String.Empty;

            Int32 uBytes;
            Int32 descriptorSize = USB.BUFFER_SIZE;

            USB.USB_DESCRIPTOR_REQUEST Request;
            Request = new USB.USB_DESCRIPTOR_REQUEST();
            Request.ConnectionIndex = nPortNumber;
            // The descriptor type goes in the high byte and the string index in the low byte. For
            // example, index 2 gives (type << 8) + 2.
            Request.SetupPacket.wValue = (Int16)((USB.USB_STRING_DESCRIPTOR_TYPE << 8) + nIndex);
            // The descriptor may use only the space left after the request header, so the header
            // size is subtracted from the buffer size.
            Request.SetupPacket.wLength = (Int16)(descriptorSize - Marshal.SizeOf(Request));
            Request.SetupPacket.wIndex = 1033; // Language Code (English, US)

            string strBuf = new string('\0', descriptorSize / Marshal.SystemDefaultCharSize);    // Size of string is greater than descriptor size by 2
            IntPtr pRequest = Marshal.StringToHGlobalAuto(strBuf);
            Marshal.StructureToPtr(Request, pRequest, true);

            // The same block is passed as both input and output, so the device's reply lands right
            // after the request header.
            if (USB.DeviceIoControl(hPort, USB.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION, pRequest, descriptorSize, pRequest, descriptorSize, out uBytes, IntPtr.Zero))
            {
                IntPtr pStringDesc = new IntPtr(pRequest.ToInt64() + Marshal.SizeOf(Request));     // Add Request sizeof to Request pointer to get LPTSTR Descriptor portion
                USB.USB_STRING_DESCRIPTOR StringDesc = (USB.USB_STRING_DESCRIPTOR)Marshal.PtrToStructure(pStringDesc, typeof(USB.USB_STRING_DESCRIPTOR));
                strRetVal = StringDesc.bString;
            }
            // The block is freed after the descriptor text has been copied into a managed string,
            // so strRetVal stays valid.
            Marshal.FreeHGlobal(pRequest);

            return strRetVal;
        }

        #endregion USB Device Enumeration

        internal class USBController
        {
            #region Constructor

            public USBController()
            {
                Index = 0;
                DevicePath = String.Empty;
                DriverKeyName = String.Empty;
                DeviceDesc = String.Empty;
            }

            #endregion Constructor

            #region Public Methods

            /// <summary>
            /// This method creates a USBHub object for the USB Host Controller's 'Root Hub'. It queries the USB
            /// Host Controller for the 'Root Hub' device name and then uses it to retrieve the number of ports available
            /// on the USB Host Controller so that we know how many devices can be attached to it.
            /// </summary>
            /// <returns>Returns a instance of USBHub object which represents the USB Host Controller's 'Root Hub'</returns>
            public USBHub GetRootHub()
            {
                // Opens the controller, asks for its root hub's name, then opens the root hub and
                // reads its port count. The hub is always returned, and any failure leaves an
                // empty DevicePath or a PortCount of zero, which makes GetPorts return no ports.
                IntPtr hCtrl, hRootHub;

                // Prepare hub for populating USB port info
                USBHub RootHub = new USBHub();
                RootHub.IsRootHub = true;
                RootHub.DeviceDesc = "Root Hub";

                // Open an handle to the host controller
                hCtrl = USB.CreateFile(DevicePath, USB.GENERIC_WRITE, USB.FILE_SHARE_WRITE,
                                    IntPtr.Zero, USB.OPEN_EXISTING, 0, IntPtr.Zero);

                // Both unmanaged blocks and both handles are released inside this branch, so
                // nothing is allocated when the controller cannot be opened.
                if (hCtrl.ToInt32() != USB.INVALID_HANDLE_VALUE)
                {
                    // Now query USBHUB for the structure of a USB_ROOT_HUB_NAME node
                    Int32 nBytes;   // Bytes returned

                    USB.USB_ROOT_HUB_NAME RootHubName = new USB.USB_ROOT_HUB_NAME();

                    // The structure's marshaled size serves as both the input and output size of
                    // the name query.
                    Int32 nBytesReturned = Marshal.SizeOf(RootHubName);
                    IntPtr pRootHubName = Marshal.AllocHGlobal(nBytesReturned);

                    if (USB.DeviceIoControl(hCtrl, USB.IOCTL_USB_GET_ROOT_HUB_NAME, pRootHubName, nBytesReturned, pRootHubName, nBytesReturned, out nBytes, IntPtr.Zero))
                    {
                        RootHubName = (USB.USB_ROOT_HUB_NAME)Marshal.PtrToStructure(pRootHubName, typeof(USB.USB_ROOT_HUB_NAME));
                        // The IOCTL returns a bare symbolic name, and the "\\.\" prefix turns it
                        // into a path that CreateFile accepts.
                        RootHub.DevicePath = "\\\\.\\" + RootHubName.RootHubName;
                    }

                    // Open an handle to the USB Host Controller's Root Hub
                    hRootHub = USB.CreateFile(RootHub.DevicePath, USB.GENERIC_WRITE, USB.FILE_SHARE_WRITE,
                                    IntPtr.Zero, USB.OPEN_EXISTING, 0, IntPtr.Zero);

                    if (hRootHub.ToInt32() != USB.INVALID_HANDLE_VALUE)
                    {
                        USB.USB_NODE_INFORMATION NodeInfo;

                        NodeInfo = new USB.USB_NODE_INFORMATION();
                        // NodeType is set before the call so the returned structure is read as hub
                        // information.
                        NodeInfo.NodeType = (Int32)USB.USB_HUB_NODE.UsbHub;

                        nBytesReturned = Marshal.SizeOf(NodeInfo);
                        IntPtr pNodeInfo = Marshal.AllocHGlobal(nBytesReturned);
                        Marshal.StructureToPtr(NodeInfo, pNodeInfo, true);

                        if (USB.DeviceIoControl(hRootHub, USB.IOCTL_USB_GET_NODE_INFORMATION, pNodeInfo, nBytesReturned,
                                                pNodeInfo, nBytesReturned, out nBytes, IntPtr.Zero))
                        {
                            NodeInfo = (USB.USB_NODE_INFORMATION)Marshal.PtrToStructure(pNodeInfo, typeof(USB.USB_NODE_INFORMATION));

                            // Update the RootHub with information returned back from IOCTL call
                            RootHub.IsBusPowered = Convert.ToBoolean(NodeInfo.HubInformation.HubIsBusPowered);
                            // PortCount bounds the 1-based port loop in GetPorts, so a failed
                            // query here leaves it at 0 and the hub shows no ports.
                            RootHub.PortCount = NodeInfo.HubInformation.HubDescriptor.bNumberOfPorts;
                        }
                        Marshal.FreeHGlobal(pNodeInfo);
                        USB.CloseHandle(hRootHub);
                    }

                    Marshal.FreeHGlobal(pRootHubName);
                    USB.CloseHandle(hCtrl);
                }

                // Return USBHub object
                return RootHub;
            }

            #endregion Public Methods

            #region Properties

            internal Int32 Index { get; set; }

            internal String DriverKeyName { get; set; }

            internal String DevicePath { get; set; }

            internal String DeviceDesc { get; set; }

            #endregion Properties
        }

        public class USBHub
        {
            #region Constructor

            public USBHub()
            {
                PortCount = 0;
                DevicePath = String.Empty;
                DeviceDesc = String.Empty;
                DriverKey = String.Empty;
                Manufacturer = String.Empty;
                ProductName = String.Empty;
                SerialNumber = String.Empty;
                InstanceId = String.Empty;
                IsBusPowered = false;
                IsRootHub = false;
            }

            #endregion Constructor

            #region Public Methods

            /// <summary>
            /// This looks up the Connection Information for a given USB Host Controller.
            /// </summary>
            /// <returns>
            /// This method returns USBPort objects which represents every port available on
            /// the connection.
            /// </returns>
            internal ReadOnlyCollection<USBPort> GetPorts()
            {
                // Asks the hub once per port for connection information, numbering ports from 1
                // through PortCount. A port whose query fails is left out, so the list can be
                // shorter than PortCount and the PortNumber values can skip.
                List<USBPort> PortList = new List<USBPort>();
                IntPtr hHubDevice;

                // Open an handle to external hub...
                hHubDevice = USB.CreateFile(DevicePath, USB.GENERIC_WRITE, USB.FILE_SHARE_WRITE,
                                    IntPtr.Zero, USB.OPEN_EXISTING, 0, IntPtr.Zero);

                // An unresolved DevicePath makes CreateFile fail, and the method then returns an
                // empty collection.
                if (hHubDevice.ToInt32() != USB.INVALID_HANDLE_VALUE)
                {
                    // One unmanaged block sized for the extended connection structure is reused
                    // for every port.
                    Int32 nNodeSize = Marshal.SizeOf(typeof(USB.USB_NODE_CONNECTION_INFORMATION_EX));

                    IntPtr pNode = Marshal.AllocHGlobal(nNodeSize);

                    for (Int32 nIndex = 1; nIndex <= PortCount; nIndex++)
                    {
                        Int32 nBytes;

                        USB.USB_NODE_CONNECTION_INFORMATION_EX Node = new USB.USB_NODE_CONNECTION_INFORMATION_EX();
                        Node.ConnectionIndex = nIndex;

                        // The fresh structure is written over the block each time, so
                        // ConnectionIndex names the port being asked about and no earlier reply
                        // leaks into the request.
                        Marshal.StructureToPtr(Node, pNode, true);

                        if (USB.DeviceIoControl(hHubDevice, USB.IOCTL_USB_GET_NODE_CONNECTION_INFORMATION_EX, pNode, nNodeSize,
                                                pNode, nNodeSize, out nBytes, IntPtr.Zero))
                        {
                            Node = (USB.USB_NODE_CONNECTION_INFORMATION_EX)Marshal.PtrToStructure(pNode, typeof(USB.USB_NODE_CONNECTION_INFORMATION_EX));

                            USBPort Port = new USBPort();
                            Port.PortNumber = nIndex;
                            Port.HubDevicePath = DevicePath;
                            // Status and Speed keep the enum member names as text.
                            // IsDeviceConnected is derived from the raw status so callers need not
                            // parse that text.
                            USB.USB_CONNECTION_STATUS sts = (USB.USB_CONNECTION_STATUS)Node.ConnectionStatus;
                            Port.Status = sts.ToString();
                            USB.USB_DEVICE_SPEED Speed = (USB.USB_DEVICE_SPEED)Node.Speed;
                            Port.Speed = Speed.ToString();
                            Port.IsDeviceConnected = sts == USB.USB_CONNECTION_STATUS.DeviceConnected;
                            Port.IsHub = Convert.ToBoolean(Node.DeviceIsHub);
                            // The device descriptor that arrives with the connection information
                            // is kept on the port. GetDeviceInfo later builds VID, PID and the
                            // string indexes from it without another descriptor request.
                            Port.DeviceDescriptor = Node.DeviceDescriptor;

                            PortList.Add(Port);
                        }
                    }

                    Marshal.FreeHGlobal(pNode);
                    USB.CloseHandle(hHubDevice);
                }

                return new ReadOnlyCollection<USBPort>(PortList);
            }

            #endregion Public Methods

            #region Properties

            internal Int32 PortCount { get; set; }
            internal string DriverKey { get; set; }
            internal String DevicePath { get; set; }
            internal String DeviceDesc { get; set; }
            internal String Manufacturer { get; set; }
            internal String ProductName { get; set; }
            internal string SerialNumber { get; set; }
            internal String InstanceId { get; set; }
            internal bool IsBusPowered { get; set; }
            internal bool IsRootHub { get; set; }

            #endregion Properties
        }

        internal class USBPort
        {
            internal Int32 PortNumber { get; set; }
            internal String Status { get; set; }
            internal String HubDevicePath { get; set; }
            internal String Speed { get; set; }
            internal bool IsHub { get; set; }
            internal bool IsDeviceConnected { get; set; }
            /// <summary>
            /// Filled from the hub's connection information in GetPorts and read by GetDeviceInfo
            /// for the IDs and the string and configuration requests.
            /// </summary>
            internal USB.USB_DEVICE_DESCRIPTOR DeviceDescriptor;

            #region Constructor

            public USBPort()
            {
                PortNumber = 0;
                Status = String.Empty;
                HubDevicePath = String.Empty;
                Speed = String.Empty;
                IsHub = false;
                IsDeviceConnected = false;
            }

            #endregion Constructor

            #region Public Methods

            /// <summary>
            /// Returns null when nothing is connected. Otherwise it builds a DeviceInfo from the
            /// stored device descriptor and then, through the parent hub, adds strings and the
            /// first configuration's interfaces, HID descriptors and endpoints. If the hub cannot
            /// be opened, only the descriptor-derived fields are filled.
            /// </summary>
            public DeviceInfo GetDeviceInfo()
            {
                if (IsDeviceConnected == false)
                {
                    return null;
                }
                
                DeviceInfo deviceInfo = new DeviceInfo();
                // Formats the IDs as four uppercase hex digits, for example idVendor 0x1532
                // becomes "1532". GetAttachedRzDevice and EnumAttachedRzDevices compare against
                // this form.
                deviceInfo.VID = String.Format("{0:X4}", this.DeviceDescriptor.idVendor);
                deviceInfo.PID = String.Format("{0:X4}", this.DeviceDescriptor.idProduct);
                deviceInfo.AttachedPort = PortNumber.ToString();

                deviceInfo.DeviceDescriptor.bLength = this.DeviceDescriptor.bLength;
                deviceInfo.DeviceDescriptor.bDescriptorType = this.DeviceDescriptor.bDescriptorType;
                deviceInfo.DeviceDescriptor.bcdUSB = this.DeviceDescriptor.bcdUSB;
                deviceInfo.DeviceDescriptor.bDeviceClass = this.DeviceDescriptor.bDeviceClass;
                deviceInfo.DeviceDescriptor.bDeviceSubClass = this.DeviceDescriptor.bDeviceSubClass;
                deviceInfo.DeviceDescriptor.bDeviceProtocol = this.DeviceDescriptor.bDeviceProtocol;
                deviceInfo.DeviceDescriptor.bcdDevice = this.DeviceDescriptor.bcdDevice;
                deviceInfo.DeviceDescriptor.bMaxPacketSize = this.DeviceDescriptor.bMaxPacketSize0;
                deviceInfo.DeviceDescriptor.bNumConfigurations = this.DeviceDescriptor.bNumConfigurations;

                // Descriptor requests go to the parent hub with this port's number as the
                // connection index, not to the device itself.
                IntPtr hPort = USB.CreateFile(HubDevicePath, USB.GENERIC_WRITE, USB.FILE_SHARE_WRITE,
                                    IntPtr.Zero, USB.OPEN_EXISTING, 0, IntPtr.Zero);

                if (hPort.ToInt32() != USB.INVALID_HANDLE_VALUE)
                {
                    // Each string is requested by the index that the device descriptor gives for
                    // it. A failed request yields an empty string.
                    deviceInfo.Manufacturer = GetStringDescriptor(hPort, PortNumber, this.DeviceDescriptor.iManufacturer);
                    deviceInfo.SerialNumber = GetStringDescriptor(hPort, PortNumber, this.DeviceDescriptor.iSerialNumber);
                    deviceInfo.Name         = GetStringDescriptor(hPort, PortNumber, this.DeviceDescriptor.iProduct);

                    // Hubs are skipped, as are devices that report no configurations.
                    if (IsHub == false && deviceInfo.DeviceDescriptor.bNumConfigurations > 0)
                    {
                        Int32 uBytes;
                        Int32 descriptorSize = USB.BUFFER_SIZE;
                        USB.USB_DESCRIPTOR_REQUEST Request;
                        Request = new USB.USB_DESCRIPTOR_REQUEST();
                        Request.ConnectionIndex = PortNumber;
                        // The low byte is 0, which asks for the configuration descriptor at index
                        // 0, so only the first configuration is read.
                        Request.SetupPacket.wValue = (USB.USB_CONFIGURATION_DESCRIPTOR_TYPE << 8);
                        // The reply must fit in the buffer after the request header, the same
                        // sizing as in GetStringDescriptor.
                        Request.SetupPacket.wLength = (Int16)(descriptorSize - Marshal.SizeOf(Request));
                        Request.SetupPacket.wIndex = 1033; // Language Code (English, US)

                        string strBuf = new string('\0', descriptorSize / Marshal.SystemDefaultCharSize);    // Size of string is greater than descriptor size by 2

                        IntPtr pRequest = Marshal.StringToHGlobalAuto(strBuf);
                        Marshal.StructureToPtr(Request, pRequest, true);

                        if (USB.DeviceIoControl(hPort, USB.IOCTL_USB_GET_DESCRIPTOR_FROM_NODE_CONNECTION,
                                                pRequest, descriptorSize, pRequest, descriptorSize,
                                                out uBytes, IntPtr.Zero))
                        {
                            // The reply is a packed run of descriptors starting after the request
                            // header. The pointer moves through it by the marshaled size of each
                            // structure read: the configuration first, then for each interface its
                            // interface descriptor, an optional HID descriptor, and its endpoints.
                            IntPtr pConfigPortion = new IntPtr(pRequest.ToInt64() + Marshal.SizeOf(Request));
                            USB.USB_CONFIGURATION_DESCRIPTOR ConfigPortion = new USB.USB_CONFIGURATION_DESCRIPTOR();
                            ConfigPortion = (USB.USB_CONFIGURATION_DESCRIPTOR)Marshal.PtrToStructure(pConfigPortion, typeof(USB.USB_CONFIGURATION_DESCRIPTOR));

                            ConfigurationDescriptor configDesc = new ConfigurationDescriptor();
                            configDesc.bLength = ConfigPortion.bLength;
                            configDesc.bDescriptorType = ConfigPortion.bDescriptorType;
                            configDesc.wTotalLength = ConfigPortion.wTotalLength;
                            configDesc.bMaxPower = ConfigPortion.MaxPower;
                            configDesc.bNumInterfaces = ConfigPortion.bNumInterfaces;
                            configDesc.bConfigurationValue = ConfigPortion.bConfigurationValue;
                            configDesc.iConfigurationDesc = GetStringDescriptor(hPort, PortNumber, ConfigPortion.iConfiguration);

                            // Skips past the configuration header so the pointer rests on the
                            // first interface descriptor.
                            pConfigPortion = new IntPtr(pConfigPortion.ToInt64() + Marshal.SizeOf(ConfigPortion));

                            // Interfaces are read in the order they appear, up to the
                            // configuration's bNumInterfaces count.
                            for (int interfaceIndex = 0; interfaceIndex < configDesc.bNumInterfaces; interfaceIndex++)
                            {
                                USB.USB_INTERFACE_DESCRIPTOR InterfacePortion = new USB.USB_INTERFACE_DESCRIPTOR();
                                InterfacePortion = (USB.USB_INTERFACE_DESCRIPTOR)Marshal.PtrToStructure(pConfigPortion, typeof(USB.USB_INTERFACE_DESCRIPTOR));
                                InterfaceDescriptor interfaceDesc = new InterfaceDescriptor();
                                interfaceDesc.bLength = InterfacePortion.bLength;
                                interfaceDesc.bDescriptorType = InterfacePortion.bDescriptorType;
                                interfaceDesc.bInterfaceNumber = InterfacePortion.bInterfaceNumber;
                                interfaceDesc.bAlternateSetting = InterfacePortion.bAlternateSetting;
                                interfaceDesc.bNumEndpoints = InterfacePortion.bNumEndpoints;
                                interfaceDesc.bInterfaceClass = InterfacePortion.bInterfaceClass;
                                interfaceDesc.bInterfaceSubClass = InterfacePortion.bInterfaceSubClass;
                                interfaceDesc.bInterfaceProtocol = InterfacePortion.bInterfaceProtocol;
                                interfaceDesc.iInterfaceDesc = GetStringDescriptor(hPort, PortNumber, InterfacePortion.iInterface);

                                // The pointer now sits just past the interface descriptor, where
                                // the class descriptor or the first endpoint begins.
                                pConfigPortion = new IntPtr(pConfigPortion.ToInt64() + Marshal.SizeOf(InterfacePortion));

                                // Class 3 interfaces are followed here by a HID descriptor, which
                                // the code reads before the endpoints and then skips past.
                                if (InterfacePortion.bInterfaceClass == 3)
                                {
                                    USB.HID_DESCRIPTOR HidPortion = new USB.HID_DESCRIPTOR();
                                    HidPortion = (USB.HID_DESCRIPTOR)Marshal.PtrToStructure(pConfigPortion, typeof(USB.HID_DESCRIPTOR));
                                    interfaceDesc.HIDDescriptor.bLength = HidPortion.bLength;
                                    interfaceDesc.HIDDescriptor.bDescriptorType = HidPortion.bDescriptorType;
                                    interfaceDesc.HIDDescriptor.bcdHID = HidPortion.bcdHID;
                                    interfaceDesc.HIDDescriptor.bCountryCode = HidPortion.bCountryCode;
                                    interfaceDesc.HIDDescriptor.bReportType = HidPortion.bReportType;
                                    interfaceDesc.HIDDescriptor.wDescriptorLength = HidPortion.wDescriptorLength;
                                    pConfigPortion = new IntPtr(pConfigPortion.ToInt64() + Marshal.SizeOf(HidPortion));
                                }

                                pConfigPortion = new IntPtr(pConfigPortion.ToInt64());
                                // Reads exactly bNumEndpoints endpoint descriptors in order, each
                                // immediately after the previous one.
                                for (int endpointIndex = 0; endpointIndex < interfaceDesc.bNumEndpoints; endpointIndex++)
                                {
                                    USB.USB_ENDPOINT_DESCRIPTOR EndpointPortion = new USB.USB_ENDPOINT_DESCRIPTOR();
                                    EndpointPortion = (USB.USB_ENDPOINT_DESCRIPTOR)Marshal.PtrToStructure(pConfigPortion, typeof(USB.USB_ENDPOINT_DESCRIPTOR));
                                    EndpointDescriptor endPointDescriptor = new EndpointDescriptor();
                                    endPointDescriptor.bLength = EndpointPortion.bLength;
                                    endPointDescriptor.bDescriptorType = EndpointPortion.bDescriptorType;
                                    endPointDescriptor.bEndpointAddress = EndpointPortion.bEndpointAddress;
                                    endPointDescriptor.bmAttributes = EndpointPortion.bmAttributes;
                                    endPointDescriptor.wMaxPacketSize = EndpointPortion.wMaxPacketSize;
                                    endPointDescriptor.bInterval = EndpointPortion.bInterval;

                                    interfaceDesc.EndpointDescriptors.Add(endPointDescriptor);

                                    pConfigPortion = new IntPtr(pConfigPortion.ToInt64() + Marshal.SizeOf(EndpointPortion));
                                }
                                configDesc.InterfaceDescriptors.Add(interfaceDesc);
                            }
                            // Only one configuration descriptor is added, even when
                            // bNumConfigurations is greater than 1.
                            deviceInfo.DeviceDescriptor.ConfigurationDescriptors.Add(configDesc);

                        }

                        // The block is freed only after every structure has been copied out of it
                        // into managed objects.
                        Marshal.FreeHGlobal(pRequest);
                    }

                    USB.CloseHandle(hPort);
                }

                return deviceInfo;
            }

            /// <summary>
            /// Returns null for a port without a hub. Otherwise it asks the parent hub for the
            /// child hub's name on this port, opens that hub to read its port count, and takes the
            /// manufacturer, product and serial strings from GetDeviceInfo. When the parent cannot
            /// be opened, the hub comes back with an empty path and zero ports, which stops the
            /// recursion there.
            /// </summary>
            public USBHub GetHub()
            {
                if (false == IsHub)
                {
                    return null;
                }

                USBHub hub = new USBHub();
                hub.IsRootHub = false;
                hub.DeviceDesc = "External Hub";

                // Open an handle to the parent hub...
                IntPtr hHostDevice = USB.CreateFile(HubDevicePath, USB.GENERIC_WRITE, USB.FILE_SHARE_WRITE,
                                    IntPtr.Zero, USB.OPEN_EXISTING, 0, IntPtr.Zero);

                // The unmanaged name block and the parent handle are released at the end of this
                // branch, after the child hub's own handle has been closed.
                if (hHostDevice.ToInt32() != USB.INVALID_HANDLE_VALUE)
                {
                    Int32 nBytesReturned;

                    USB.USB_NODE_CONNECTION_NAME ConnectionName = new USB.USB_NODE_CONNECTION_NAME();
                    // ConnectionIndex selects which port's child node the parent hub should name.
                    ConnectionName.ConnectionIndex = PortNumber;

                    int nBytes = Marshal.SizeOf(ConnectionName);

                    IntPtr pConnectionName = Marshal.AllocHGlobal(nBytes);
                    Marshal.StructureToPtr(ConnectionName, pConnectionName, true);

                    if (USB.DeviceIoControl(hHostDevice, USB.IOCTL_USB_GET_NODE_CONNECTION_NAME, pConnectionName, nBytes,
                                            pConnectionName, nBytes, out nBytesReturned, IntPtr.Zero))
                    {
                        ConnectionName = (USB.USB_NODE_CONNECTION_NAME)Marshal.PtrToStructure(pConnectionName, typeof(USB.USB_NODE_CONNECTION_NAME));
                        // As with the root hub, the bare node name gets the "\\.\" prefix so
                        // CreateFile can open it.
                        hub.DevicePath = "\\\\.\\" + ConnectionName.NodeName;
                    }

                    // If the name query failed, hub.DevicePath is still empty, this open fails,
                    // and PortCount stays 0.
                    IntPtr hHubDevice = USB.CreateFile(hub.DevicePath, USB.GENERIC_WRITE, USB.FILE_SHARE_WRITE,
                                        IntPtr.Zero, USB.OPEN_EXISTING, 0, IntPtr.Zero);

                    if (hHubDevice.ToInt32() != USB.INVALID_HANDLE_VALUE)
                    {
                        USB.USB_NODE_INFORMATION NodeInfo;
                        NodeInfo = new USB.USB_NODE_INFORMATION();
                        NodeInfo.NodeType = (Int32)USB.USB_HUB_NODE.UsbHub;

                        nBytes = Marshal.SizeOf(NodeInfo);

                        IntPtr pNodeInfo = Marshal.AllocHGlobal(nBytes);
                        Marshal.StructureToPtr(NodeInfo, pNodeInfo, true);

                        if (USB.DeviceIoControl(hHubDevice, USB.IOCTL_USB_GET_NODE_INFORMATION, pNodeInfo, nBytes,
                                                pNodeInfo, nBytes, out nBytesReturned, IntPtr.Zero))
                        {
                            NodeInfo = (USB.USB_NODE_INFORMATION)Marshal.PtrToStructure(pNodeInfo, typeof(USB.USB_NODE_INFORMATION));

                            hub.IsBusPowered = Convert.ToBoolean(NodeInfo.HubInformation.HubIsBusPowered);
                            // This port count drives the 1-based loop in GetPorts when the
                            // recursion descends into this hub.
                            hub.PortCount = NodeInfo.HubInformation.HubDescriptor.bNumberOfPorts;
                        }

                        Marshal.FreeHGlobal(pNodeInfo);
                        USB.CloseHandle(hHubDevice);
                    }

                    // IsDeviceConnected was set from the same connection query that set IsHub, and
                    // GetDeviceInfo returns null when it is false. For a hub port it still reads
                    // the string descriptors but skips configuration parsing.
                    DeviceInfo deviceInfo = GetDeviceInfo();
                    hub.Manufacturer = deviceInfo.Manufacturer;
                    hub.ProductName = deviceInfo.Name;
                    hub.SerialNumber = deviceInfo.SerialNumber;

                    Marshal.FreeHGlobal(pConnectionName);
                    USB.CloseHandle(hHostDevice);
                }

                // The hub is returned even when parts of the lookup failed. An empty DevicePath or
                // a zero PortCount then shows up as an empty port list.
                return hub;
            }

            #endregion Public Methods
        }
    }
}
