using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixtelin.Storage.QueryDevice
{
    /// <summary>
    /// List of devices where identity is VID, PID and serial number together; the other fields are
    /// ignored.
    /// </summary>
    public class DeviceInfoList : List<DeviceInfo>
    {

        /// <summary>
        /// check if specific device already added to device list
        /// </summary>
        /// <param name="devInfo">DeviceInfo</param>
        /// <returns>true - checked device is already in collection</returns>
        public Boolean Exists(DeviceInfo devInfo)
        {
            // A null device reports true so that callers do not add it.
            if (devInfo == null)
            {
                // should not reach here, put true to stop add
                return true;
            }

            // Null entries in the list are skipped when comparing.
            for (int i = 0; i < this.Count; i++)
            {
                DeviceInfo info = this[i];
                if (info != null)
                {
                    if (info.VID == devInfo.VID
                        && info.PID == devInfo.PID
                        && info.SerialNumber == devInfo.SerialNumber)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// delete a specific device from device list
        /// </summary>
        /// <param name="devInfo">DeviceInfo</param>
        public void Delete(DeviceInfo devInfo)
        {
            if (devInfo == null)
            {
                return;
            }

            // After RemoveAt(i) the index steps back, so the entry that moved into slot i is
            // checked too and every match is removed.
            for (int i = 0; i < this.Count; i++)
            {
                DeviceInfo info = this[i];
                if (info != null)
                {
                    if (info.VID == devInfo.VID
                        && info.PID == devInfo.PID
                        && info.SerialNumber == devInfo.SerialNumber)
                    {
                        // Device already found in list
                        this.RemoveAt(i--);
                    }
                }
            }
        }
    }
}
