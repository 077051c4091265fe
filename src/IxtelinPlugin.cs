using Ixtelin.Emily.Common;
using Ixtelin.Storage.QueryDevice;
using System;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Ixtelin Plugin represents a Ixtelin-made PNP device. It reads the serial number
    /// and the firmware version of the device; if it fails to get the serial number, it returns an empty string.
    /// </summary>
    public class IxtelinPlugin
    {
        #region Member Properties

        /// <summary>
        /// Gets or sets the VID.
        /// </summary>
        /// <value>
        /// The VID.
        /// </value>
        public UInt32 VID { get; set; }

        /// <summary>
        /// Gets or sets the PID.
        /// </summary>
        /// <value>
        /// The PID.
        /// </value>
        public UInt32 PID { get; set; }


        /// <summary>
        /// Gets or sets the serial number.
        /// </summary>
        /// <value>
        /// The serial number.
        /// </value>
        public string SerialNumber { get; set; }

        #endregion Member Properties

        #region Constants

        // Blade Device for querying the serial number through other API
        private const UInt16 BladePID = 0x116;

        // AudDevice uniform PID for querying the serial number through other API     
        private const UInt16 MaryHeadsetPID = 0x002C;     

        #endregion Constants

        /// <summary>
        /// Initializes a new instance of the <see cref="IxtelinPlugin"/> class.
        /// </summary>
        /// <param name="vid">The vid.</param>
        /// <param name="pid">The pid.</param>
        public IxtelinPlugin(uint vid, uint pid)
        {
            VID = vid;
            PID = pid;
            SerialNumber = String.Empty;
        }

        /// <summary>
        /// Reads the serial number. If the serial number for device is unavaialbe, returns a string empty.
        /// </summary>
        /// <param name="deviceHandle">The evice handle.</param>
        /// <returns>
        /// Serial Number
        /// </returns>
        public string ReadSerialNumber(long deviceHandle)
        {
            // The interface number is used only when GetDeviceInterfaceNum succeeds.
            uint interfaceNumber = 0xFF;
            string serialNumber = "unknown";

            // The PID decides the source: the BIOS, the audio device manager, or the device
            // interface.
            if (PID == BladePID)
            {
                if (DeviceInfoUtil.GetBIOSSerialNumber(out serialNumber))
                {
                    // SerialNumber changes only on success, so after a failure it keeps its
                    // previous value, which is empty for a new instance.
                    SerialNumber = serialNumber;
                }
            }
            else if (PID == MaryHeadsetPID)
            {
                if (AudioDeviceInfo.GetSerialNumber(deviceHandle, out serialNumber))
                {
                    SerialNumber = serialNumber;
                }
            }
            else
            {
                if (DeviceInfoUtil.GetDeviceInterfaceNum(VID, PID, out interfaceNumber))
                {
                    if (DeviceInfoUtil.GetSerialNumber(VID, PID, interfaceNumber, out serialNumber))
                    {
                        SerialNumber = serialNumber;
                    }
                }
            }

            //some devices got serial number with unprintable chars, so we need to remove such chars
            string asciiString = string.Empty;
            // The filtered result is only returned; SerialNumber keeps the raw value.
            for (int i = 0; i < SerialNumber.Length; i++)
            {
                // Only codes 32 to 127 are kept, so "AB\0C" becomes "ABC"; a serial made only of
                // control characters returns empty.
                if (SerialNumber[i] < 32 || SerialNumber[i] > 127)
                {
                    continue;
                }
                asciiString = asciiString + SerialNumber[i];
            }

            return asciiString;
        }

        /// <summary>
        /// Reads the firmware version.
        /// </summary>
        /// <returns>
        /// Firmware Version
        /// </returns>
        public string ReadFirmwareVersion()
        {
            uint interfaceNumber = 0xFF;
            string firmwareVersion = "unknown";

            // If no interface number is found, the result is "unknown" and GetFirmwareVersion is
            // not called.
            if (DeviceInfoUtil.GetDeviceInterfaceNum(VID, PID, out interfaceNumber))
            {
                firmwareVersion = DeviceInfoUtil.GetFirmwareVersion(VID, PID, interfaceNumber);
            }

            return firmwareVersion;
        }
    }
}
