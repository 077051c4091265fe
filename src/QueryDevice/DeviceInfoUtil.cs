namespace Ixtelin.Storage.QueryDevice
{
    using System;
    using System.Management;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Device information utility class
    /// </summary>
    public class DeviceInfoUtil
    {
        private const string FIRMWARE = "Firmware";

        private const string DRIVER = "Driver";

        private const char CharDelimiter = ';';

        private const string StringDelimiter = ";";

        /// <summary>
        /// Get the number of interface on a device with ChromaSDK
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="interfaceNumber">Output interface number</param>
        /// <returns>True if success; otherwise false</returns>
        /// <remark>Retry 3 times with 500 milliseconds of delay</remark>
        public static bool GetDeviceInterfaceNum(uint vid, uint pid, out uint interfaceNumber)
        {
            // Formats the ids as the four-digit upper-case hex tokens the string overloads expect,
            // e.g. vid 5426 becomes "VID_1532".
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));

            // 0xFF is the "not found" marker; the inner call resets it to 0xFF on every pass, so
            // it only changes when an interface matches.
            interfaceNumber = 0xFF;
            int retryCount = 0;
            int numberRetry = 3;

            // At most three attempts, with a 500 ms sleep after each miss, so a device that never
            // answers blocks the caller for about 1.5 seconds.
            for (retryCount = 0; retryCount < numberRetry; retryCount++)
            {
                // Scans interfaces MI_00 through MI_FD (0xFE is 254 candidates); the returned
                // string is ignored and only the out value is used.
                GetDeviceInterfaceNum(strVID, strPID, 0xFE, out interfaceNumber);
                if (0xFF != interfaceNumber)
                {
                    break;
                }

                // Delay time to retry
                Thread.Sleep(500);
            }

            // Success means some pass found an interface, so interface numbers 0 to 0xFD count as
            // success and 0xFF as failure.
            return (0xFF != interfaceNumber);
        }

        /// <summary>
        /// Get the number of interface on a device with ChromaSDK
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="nInterfaceNum">Number of interface to loop</param>
        /// <param name="mi">Output interface number</param>
        /// <returns>String that contains interface number</returns>
        public static string GetDeviceInterfaceNum(string strVid, string strPid, int nInterfaceNum, out uint mi)
        {
            string interfaceNumber = string.Empty;

            // Stays 0xFF and the returned string stays empty when no interface in the range
            // matches, including when nInterfaceNum is zero or negative.
            mi = 0xFF;
            DeviceProtocol deviceProtocol = new DeviceProtocol();

            //Check each interface on a device
            for (int miVal = 0; miVal < nInterfaceNum; miVal++)
            {
                // Two-digit upper-case hex, e.g. miVal 10 gives "MI_0A".
                string strMINum = "MI_" + string.Format("{0:X2}", miVal);
                if (deviceProtocol.CheckDeviceInterface(strVid, strPid, strMINum))
                {
                    interfaceNumber = strMINum;
                    mi = (uint)miVal;
                    break;
                }
            }

            return interfaceNumber;
        }

        /// <summary>
        /// Get firmware version of a device
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface Number</param>
        /// <returns>Firmware version</returns>
        public static string GetFirmwareVersion(uint vid, uint pid, uint mi)
        {
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));
            // Interface numbers above 0xFF would print more than two hex digits and no longer
            // match the MI_XX form.
            var strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            return GetFirmwareVersion(strVID, strPID, strMINum);
        }

        /// <summary>
        /// Get firmware version of a device
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface Number</param>
        /// <param name="major">Output firmware major version</param>
        /// <param name="minor">Output firmware minor version</param>
        /// <returns>True if success; otherwise false</returns>
        public static bool GetFirmwareVersion(uint vid, uint pid, uint mi, out byte major, out byte minor)
        {
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));
            var strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            string version = GetFirmwareVersion(strVID, strPID, strMINum, out major, out minor);

            // "0.0" is the failure value from the string overload; a real version always prints
            // with two decimals, e.g. "1.00", so it cannot equal "0.0".
            return !version.Equals(USB.INVALID_FIRMWARE_VERSION);
        }

        /// <summary>
        /// Get firmware version of a device
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="strMINum">Interface Number; Format should be - MI_XX</param>
        /// <returns>Firmware version; return "0.0" if failed</returns>
        public static string GetFirmwareVersion(string strVid, string strPid, string strMINum)
        {
            byte major = 0;
            byte minor = 0;

            return GetFirmwareVersion(strVid, strPid, strMINum, out major, out minor);
        }

        /// <summary>
        /// Get firmware version of a device
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="strMINum">Interface Number; Format should be - MI_XX</param>
        /// <param name="major">Output firmware major version</param>
        /// <param name="minor">Output firmware minor version</param>
        /// <returns>Firmware version; return "0.0" if failed</returns>
        public static string GetFirmwareVersion(
            string strVid, string strPid, string strMINum, out byte major, out byte minor)
        {
            // Kept as "0.0" when the protocol layer reports -1, which callers treat as failure.
            string firmwareVersion = USB.INVALID_FIRMWARE_VERSION;
            DeviceProtocol deviceProtocol = new DeviceProtocol();

            double firmVersionVal = deviceProtocol.GetFirmwareVersion(strVid, strPid, strMINum, out major, out minor);
            if (firmVersionVal != -1)
            {
                // Formats with two decimal places, e.g. 1.05 becomes "1.05" and 2.1 becomes
                // "2.10", using the current culture's decimal separator.
                firmwareVersion = string.Format("{0:0.00}", firmVersionVal);
            }

            return firmwareVersion;
        }

        /// <summary>
        /// Get firmware version of a device
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface Number</param>
        /// <returns>Firmware version</returns>
        public static string GetFirmwareVersionEx(uint vid, uint pid, uint mi)
        {
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));
            var strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            return GetFirmwareVersionEx(strVID, strPID, strMINum);
        }

        /// <summary>
        /// Get firmware version of a device
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface Number</param>
        /// <param name="major">Output firmware major version</param>
        /// <param name="minor">Output firmware minor version</param>
        /// <param name="build">Output build number</param>
        /// <param name="revision">Output revision number</param>
        /// <returns>True if success; otherwise false</returns>
        public static bool GetFirmwareVersionEx(
            uint vid, uint pid, uint mi, out byte major, out byte minor, out byte build, out byte revision)
        {
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));
            var strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            string version = GetFirmwareVersionEx(strVID, strPID, strMINum, out major, out minor, out build, out revision);

            return !String.IsNullOrEmpty(version);
        }

        /// <summary>
        /// Get firmware version on a device (works for peripheral devices)
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="strMINum">Interface Number; Format should be - MI_XX</param>
        /// <returns>Firmware version; Empty string if failed</returns>
        public static string GetFirmwareVersionEx(string strVid, string strPid, string strMINum)
        {
            byte major = 0;
            byte minor = 0;
            byte build = 0;
            byte revision = 0;

            return GetFirmwareVersionEx(strVid, strPid, strMINum, out major, out minor, out build, out revision);
        }

        /// <summary>
        /// Get firmware version on a device (works for peripheral devices)
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="strMINum">Interface Number; Format should be - MI_XX</param>
        /// <param name="major">Output firmware major version</param>
        /// <param name="minor">Output firmware minor version</param>
        /// <param name="build">Output build number</param>
        /// <param name="revision">Output revision number</param>
        /// <returns>Firmware version; Empty string if failed</returns>
        public static string GetFirmwareVersionEx(
            string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            string firmwareVersion = string.Empty;
            DeviceProtocol deviceProtocol = new DeviceProtocol();
            var version = deviceProtocol.GetFirmwareVersionEx(
                strVid, strPid, strMINum, out major, out minor, out build, out revision);
            if (uint.MaxValue != version)
            {
                firmwareVersion = string.Format("{0}.{1}.{2}.{3}", major, minor, build, revision);
            }

            return firmwareVersion;
        }

        /// <summary>
        /// Get dock firmware version
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface Number</param>
        /// <param name="major">Output firmware major version</param>
        /// <param name="minor">Output firmware minor version</param>
        /// <param name="build">Output build number</param>
        /// <param name="revision">Output revision number</param>
        /// <returns>True if success; otherwise false</returns>
        public static bool GetDockFirmwareVersionEx(
            uint vid, uint pid, uint mi, out byte major, out byte minor, out byte build, out byte revision)
        {
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));
            var strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            return GetDockFirmwareVersionEx(strVID, strPID, strMINum, out major, out minor, out build, out revision);
        }

        /// <summary>
        /// Get dock firmware version
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="strMINum">Interface Number; Format should be - MI_XX</param>
        /// <param name="major">Output firmware major version</param>
        /// <param name="minor">Output firmware minor version</param>
        /// <param name="build">Output build number</param>
        /// <param name="revision">Output revision number</param>
        /// <returns>True if success; otherwise false</returns>
        public static bool GetDockFirmwareVersionEx(
            string strVid, string strPid, string strMINum, out byte major, out byte minor, out byte build, out byte revision)
        {
            DeviceProtocol deviceProtocol = new DeviceProtocol();
            var version = deviceProtocol.GetDockFirmwareVersionEx(strVid, strPid, strMINum, out major, out minor, out build, out revision);

            // The out bytes are returned as the protocol layer set them even when this is false,
            // so callers must check the result first.
            return (uint.MaxValue != version);
        }

        /// <summary>
        /// Get serial number of a device
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface Number</param>
        /// <param name="serialNumber">Output string that holds serial number</param>
        /// <returns>True if success; otherwise false</returns>
        public static bool GetSerialNumber(uint vid, uint pid, uint mi, out string serialNumber)
        {
            var strVID = string.Format("VID_{0}", vid.ToString("X4"));
            var strPID = string.Format("PID_{0}", pid.ToString("X4"));
            var strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            serialNumber = GetSerialNumber(strVID, strPID, strMINum);

            // "0" is the failure value of the private overload, so it is rejected along with null
            // or empty.
            return (!string.IsNullOrEmpty(serialNumber) && serialNumber != USB.INVALID_SERIAL_NUMBER);
        }

        /// <summary>
        /// Get serial number (string) of a device
        /// </summary>
        /// <param name="strVid">Vendor ID; Format should be - VID_XXXX</param>
        /// <param name="strPid">Product ID; Format should be - PID_XXXX</param>
        /// <param name="strMINum">Interface Number; Format should be - MI_XX</param>
        /// <returns>Serial number; return "0" if failed</returns>
        private static string GetSerialNumber(string strVid, string strPid, string strMINum)
        {
            string serialNumber = USB.INVALID_SERIAL_NUMBER;

            // Fixed 91-byte buffer; its length is passed so the protocol layer knows the limit.
            byte[] bSerialNum = new byte[91];
            DeviceProtocol deviceProtocol = new DeviceProtocol();

            if (deviceProtocol.GetSerialNumber(strVid, strPid, strMINum, ref bSerialNum, bSerialNum.Length))
            {
                // Decodes the whole buffer as ASCII, then trims trailing NULs; NULs inside the
                // text are kept.
                var val = Encoding.ASCII.GetString(bSerialNum, 0, bSerialNum.Length);
                serialNumber = val.TrimEnd(new char[] { '\0' });
            }

            // A buffer that was all zeros trims to empty, which is mapped back to the "0" failure
            // value.
            if (string.IsNullOrEmpty(serialNumber))
            {
                serialNumber = USB.INVALID_SERIAL_NUMBER;
            }

            return serialNumber;
        }

        /// <summary>
        /// Get the computer's BIOS service tag
        /// </summary>
        /// <param name="serialNumber">Out string</param>
        /// <returns>True if success; otherwise false</returns>
        public static bool GetBIOSSerialNumber(out string serialNumber)
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BIOS");

            bool retVal = false;
            serialNumber = USB.INVALID_SERIAL_NUMBER;
            // With several BIOS entries the last one wins, and both the serial and the result come
            // from that last entry. The searcher, its results and each object hold WMI resources
            // and are disposed.
            using (searcher)
            using (ManagementObjectCollection results = searcher.Get())
            foreach (ManagementObject queryObj in results)
            {
                try
                {
                    // ToString on a null property value throws; the catch turns that into false
                    // while serialNumber keeps any earlier value.
                    serialNumber = queryObj.GetPropertyValue("SerialNumber").ToString();
                    retVal = true;
                }
                catch
                {
                    retVal = false;
                }
                finally
                {
                    queryObj.Dispose();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Get device information that is stored in bootloader firmware
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <returns>Product ID from device info</returns>
        public static uint GetBootloaderDeviceInfo(uint vid, uint pid)
        {
            string strVid = string.Format("VID_{0}", vid.ToString("X4"));
            string strPid = string.Format("PID_{0}", pid.ToString("X4"));

            uint productId = GetBootloaderDeviceInfo(strVid, strPid);
            return productId;
        }

        /// <summary>
        /// Get device information that is stored in bootloader firmware
        /// </summary>
        /// <param name="strVid">Vendor ID</param>
        /// <param name="strPid">Product ID</param>
        /// <returns>Product ID from device info</returns>
        public static uint GetBootloaderDeviceInfo(string strVid, string strPid)
        {
            // Stays 0 when the protocol layer sets nothing, so 0 reads as "no product id"; the
            // call's own result is not checked.
            uint productID = 0;

            DeviceProtocol deviceProtocol = new DeviceProtocol();
            deviceProtocol.GetBootloaderDevicePID(strVid, strPid, out productID);

            return productID;
        }

        /// <summary>
        /// Get device's keyboard layout and edition information
        /// </summary>
        /// <param name="vid">Vendor ID</param>
        /// <param name="pid">Product ID</param>
        /// <param name="mi">Interface number</param>
        /// <param name="keyboardLayout">Keyboard layout</param>
        /// <param name="edition">Edition</param>
        /// <returns>True if success</returns>
        public static bool GetEditionInformation(uint vid, uint pid, uint mi, out byte keyboardLayout, out byte edition)
        {
            string strVid = string.Format("VID_{0}", vid.ToString("X4"));
            string strPid = string.Format("PID_{0}", pid.ToString("X4"));
            string strMINum = string.Format("MI_{0}", mi.ToString("X2"));

            return GetEditionInformation(strVid, strPid, strMINum, out keyboardLayout, out edition);
        }

        /// <summary>
        /// Get device's keyboard layout and edition information
        /// </summary>
        /// <param name="strVid">Vendor ID</param>
        /// <param name="strPid">Product ID</param>
        /// <param name="strMINum">Interface number</param>
        /// <param name="keyboardLayout">Keyboard layout</param>
        /// <param name="edition">Edition</param>
        /// <returns>True if success</returns>
        public static bool GetEditionInformation(string strVid, string strPid, string strMINum, out byte keyboardLayout, out byte edition)
        {
            // 0xFF is the default for both outputs when the protocol layer does not overwrite
            // them; trust the bool result rather than these values.
            keyboardLayout = 0xFF;
            edition = 0xFF;

            DeviceProtocol deviceProtocol = new DeviceProtocol();
            return deviceProtocol.GetEditionInformation(strVid, strPid, strMINum, out keyboardLayout, out edition);
        }
    }
}
