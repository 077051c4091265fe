/*
 * Looks up an audio device's serial number by its handle. A COM device manager is created and its
 * devices are enumerated by index until one reports the requested handle. That device's serial
 * bytes are then turned into a hex string. Every failure is logged and ends in false, with the
 * default serial value.
 */
using Ixtelin.Emily.Common;
using System;
using System.Reflection;

namespace Ixtelin.Storage.QueryDevice
{
    /// <summary>
    /// Collects information from Audio Devices (mainly Audio Headset HID devices)
    /// </summary>
    public class AudioDeviceInfo
    {
        /// <summary>
        /// Gets the serial number.
        /// </summary>
        /// <param name="handle">Handle of the device.</param>
        /// <param name="serialNumber">The serial number.</param>
        /// <returns>Returns whether the serial number is retrieved.</returns>
        public static bool GetSerialNumber(long handle, out string serialNumber)
        {
            // Also serves as the loop condition, and becomes true only once a serial has been
            // read.
            bool result = false;
            uint index = 0;
            string serial = USB.INVALID_SERIAL_NUMBER;
            // The buffer holds 32 bytes; dataSize is overwritten with the number of bytes the
            // device returns.
            byte[] data = new byte[32];
            uint dataSize = 32;
            try
            {
                _logger.Debug("{0}: Instantiate RzAudDevceMgr", MethodBase.GetCurrentMethod().Name);
                // The manager is created from its COM class id; if this fails, the outer catch
                // handles it.
                rzaudiodlllib.RzAudDeviceMgr deviceMgr = (rzaudiodlllib.RzAudDeviceMgr)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("9868152F-C76C-49B2-B99F-5F2CDC671806")));

                _logger.Debug("{0}: Walk all audio devices looking for a device handle that matches: [{1}]", MethodBase.GetCurrentMethod().Name, handle);
                while (!result)
                {
                    ulong deviceHandle = 0;
                    try
                    {
                        deviceMgr.EnumDevices(index, out rzaudiodlllib.IDevice device);
                        rzdevicedllLib.IRzDeviceHandle handleInterface = (rzdevicedllLib.IRzDeviceHandle)device;
                        handleInterface.GetDevHandle(out deviceHandle);
                        _logger.Debug("{0}: Audio device [{1}] has handle: [{2}]", MethodBase.GetCurrentMethod().Name, index, deviceHandle);
                        // The unsigned handle is cast to long so it can be compared with the
                        // caller's value.
                        if ((long)deviceHandle == handle)
                        {
                            _logger.Debug("{0}: Got match to: [{1}]", MethodBase.GetCurrentMethod().Name, handle);
                            try
                            {
                                rzdevicedllLib.ISerialNo serialNumberInterface = (rzdevicedllLib.ISerialNo)handleInterface;
                                // The call receives a reference to data[0], the start of the byte
                                // buffer.
                                serialNumberInterface.GetSerialNo(out data[0], out dataSize);
                                // Bytes are formatted as dash-separated hex, for example {0x0A,
                                // 0x1B} with dataSize 2 gives "0A-1B", which becomes "0A1B". A
                                // dataSize above 32 throws here.
                                serial = BitConverter.ToString(data, 0, (int)dataSize);
                                serial = serial.Replace("-", "");
                                result = true;
                                _logger.Debug("{0}: Got serial number: [{1}]", MethodBase.GetCurrentMethod().Name, serial);
                                break;
                            }
                            catch (Exception ex)
                            {
                                // A failed read on the matching device is only logged; the walk
                                // then moves on to the next index.
                                _logger.Debug("{0}: Failed to get serial number: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                            }
                        }
                        // next device; enumerating past the last one throws and ends the walk
                        index++;
                    }
                    catch (Exception ex)
                    {
                        // Any failure in enumerating, casting or getting the handle stops the
                        // walk, leaving result false.
                        _logger.Debug("{0}: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Debug("{0}: [{1}]", MethodBase.GetCurrentMethod().Name, ex.Message);
            }
            // The out value is always set, to the default serial when no match was read.
            serialNumber = serial;
            return result;
        }

        private static readonly Emily.Common.ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
