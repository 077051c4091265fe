/*
 * Plain data holders for one attached device: identifier strings, then descriptor objects nested
 * device → configurations → interfaces → endpoints, with a HID descriptor per interface, plus
 * per-interface hardware, class and driver details. Constructors pre-create most child lists and
 * objects, so a caller filling the tree can add entries without creating containers first.
 * FirmwareInfo is the one type with behavior: Query fills its two version strings from
 * DeviceInfoUtil for a given identifier triple.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using Ixtelin.Storage.QueryDevice;

namespace Ixtelin.Storage.QueryDevice
{
    /// <summary>
    /// DeviceInfoList treats two entries as the same device when VID, PID and SerialNumber are all
    /// equal.
    /// </summary>
    [DataContract(Name = "DeviceInfo", Namespace = "")]
    public class DeviceInfo
    {
        public String VID { get; set; }

        public String PID { get; set; }

        public String MINum { get; set; }

        public String Name { get; set; }

        public String AttachedPort { get; set; }

        public String Manufacturer { get; set; }

        public String SerialNumber { get; set; }

        public DeviceDescriptor DeviceDescriptor { get; set; }

        public List<DeviceInterfaceInfo> DeviceInterfaceInfoList { get; set; }

        public FirmwareInfo FirmwareInfo { get; set; }

        public DeviceInfo()
        {
            VID = String.Empty;
            PID = String.Empty;
            MINum = String.Empty;
            Name = String.Empty;
            AttachedPort = String.Empty;
            SerialNumber = String.Empty;
            // Built here so descriptor data can be filled in without null checks.
            DeviceDescriptor = new DeviceDescriptor();
            // Starts empty; each entry describes one interface's hardware and driver details.
            DeviceInterfaceInfoList = new List<DeviceInterfaceInfo>();
            FirmwareInfo = new FirmwareInfo();
        }
    }

    /// <summary>
    /// Fields mirror the standard USB device descriptor, each widened to Int32; bcd-prefixed fields
    /// hold binary-coded-decimal versions, for example 0x0200 for USB 2.0.
    /// </summary>
    public class DeviceDescriptor
    {
        public Int32 bLength { get; set; }

        public Int32 bDescriptorType { get; set; }

        public Int32 bcdUSB { get; set; }

        public Int32 bDeviceClass { get; set; }

        public Int32 bDeviceSubClass { get; set; }

        public Int32 bDeviceProtocol { get; set; }

        public Int32 bMaxPacketSize { get; set; }

        public Int32 bcdDevice { get; set; }

        public Int32 bNumConfigurations { get; set; }

        /// <summary>
        /// Created empty; one entry per configuration.
        /// </summary>
        public List<ConfigurationDescriptor> ConfigurationDescriptors { get; set; }

        public DeviceDescriptor()
        {
            ConfigurationDescriptors = new List<ConfigurationDescriptor>();
        }
    }

    /// <summary>
    /// Mirrors the USB configuration descriptor, except that iConfigurationDesc holds text rather
    /// than a string index.
    /// </summary>
    public class ConfigurationDescriptor
    {
        public Int32 bLength { get; set; }

        public Int32 bDescriptorType { get; set; }

        /// <summary>
        /// Total byte length of this configuration with all its interface and endpoint descriptors.
        /// </summary>
        public Int32 wTotalLength { get; set; }

        public Int32 bNumInterfaces { get; set; }

        public Int32 bConfigurationValue { get; set; }

        public String iConfigurationDesc { get; set; }

        public Int32 bMaxPower { get; set; }

        /// <summary>
        /// Created empty; one entry per interface and alternate setting.
        /// </summary>
        public List<InterfaceDescriptor> InterfaceDescriptors { get; set; }

        public ConfigurationDescriptor()
        {
            InterfaceDescriptors = new List<InterfaceDescriptor>();
        }
    }

    /// <summary>
    /// Mirrors the USB interface descriptor; iInterfaceDesc holds text, not an index.
    /// </summary>
    public class InterfaceDescriptor
    {
        public Int32 bLength{ get; set;}

        public Int32 bDescriptorType { get; set; }

        public Int32 bInterfaceNumber { get; set; }

        public Int32 bAlternateSetting { get; set; }

        public Int32 bNumEndpoints { get; set; }

        public Int32 bInterfaceClass { get; set; }

        public Int32 bInterfaceSubClass { get; set; }

        public Int32 bInterfaceProtocol { get; set; }

        public String iInterfaceDesc { get; set; }

        public List<EndpointDescriptor> EndpointDescriptors { get; set; }

        /// <summary>
        /// A public field rather than a property, pre-created in the constructor like the endpoint
        /// list.
        /// </summary>
        public HIDDescriptor HIDDescriptor;

        public InterfaceDescriptor()
        {
            EndpointDescriptors = new List<EndpointDescriptor>();
            HIDDescriptor = new HIDDescriptor();
        }
    }

    /// <summary>
    /// Mirrors the USB endpoint descriptor; in USB, bit 7 of bEndpointAddress gives the direction
    /// and the low bits the endpoint number.
    /// </summary>
    public class EndpointDescriptor
    {
        public Int32 bLength { get; set; }

        public Int32 bDescriptorType { get; set; }

        public Int32 bEndpointAddress { get; set; }

        public Int32 bmAttributes { get; set; }

        public Int32 wMaxPacketSize { get; set; }

        public Int32 bInterval { get; set; }
    }

    /// <summary>
    /// Mirrors the USB HID class descriptor fields, each widened to Int32.
    /// </summary>
    public class HIDDescriptor
    {
        public Int32 bLength { get; set; }
        public Int32 bDescriptorType { get; set; }
        public Int32 bcdHID { get; set; }
        public Int32 bCountryCode { get; set; }
        public Int32 bReportType { get; set; }
        public Int32 wDescriptorLength { get; set; }
    }

    public class DeviceInterfaceInfo
    {
        public HardwareKeyInfo HardwareKeyInfo { get; set; }

        public List<DriverInfo> DriverInfoList { get; set; }

        public DeviceInterfaceInfo()
        {
            HardwareKeyInfo = new HardwareKeyInfo();
            // Unlike the other lists in this file, this starts null, so callers must create it
            // before adding and check it before reading.
            DriverInfoList = null;
        }
    }

    /// <summary>
    /// Has no constructor, so ClassKeyInfo and DriverKeyInfo stay null until a caller assigns them.
    /// </summary>
    public class HardwareKeyInfo
    {
        public String Class { get; set; }

        public String ClassGuid { get; set; }

        public String DeviceDesc { get; set; }

        public String HardwareId { get; set; }

        public String CompatibleIds { get; set; }

        public String Manufacturer { get; set; }

        public String DriverKey { get; set; }

        public String ServiceKey { get; set; }

        public String UpperFilters { get; set; }

        public String LowerFilters { get; set; }

        public ClassKeyInfo ClassKeyInfo { get; set; }

        public DriverKeyInfo DriverKeyInfo { get; set; }
    }

    /// <summary>
    /// Class-level details of the device, kept apart from the per-device HardwareKeyInfo.
    /// </summary>
    public class ClassKeyInfo
    {
        public String ClassName { get; set; }

        public String ClassDescription { get; set; }

        public String IconPath { get; set; }

        public String Installer32 { get; set; }

        public String ServiceKey { get; set; }

        public String UpperFilters { get; set; }

        public String LowerFilters { get; set; }
    }

    /// <summary>
    /// Driver details as text; DriverDate and DriverVersion are kept unparsed.
    /// </summary>
    public class DriverKeyInfo
    {
        public String CoInstallers32 { get; set; }

        public String DriverDate { get; set; }

        public String DriverVersion { get; set; }

        public String DriverDescription { get; set; }

        public String DriverProviderName { get; set; }

        public String IncludedInfs { get; set; }

        public String InfPath { get; set; }

        public String InfSection { get; set; }

        public String InfSectionExt { get; set; }

        public String MatchingDeviceID { get; set; }
    }

    /// <summary>
    /// One driver file entry in a DeviceInterfaceInfo's DriverInfoList.
    /// </summary>
    public class DriverInfo
    {
        public String DriverName { get; set; }

        public String DriverVersion { get; set; }

        public String DriverDescription { get; set; }

        public String ProductName { get; set; }

        public String DriverProviderName { get; set; }

        public String DriverFilePath { get; set; }
    }

    /// <summary>
    /// Both versions stay null until Query runs.
    /// </summary>
    public class FirmwareInfo
    {
        public String LocalFWVersion { get; set; }

        public String LocalFWVersionEx { get; set; }

        // Update FW Version in XML
        public void Query(String strVid, String strPid, String strMINum)
        {
            // Each call overwrites both values with the utility's results for the given
            // identifiers.
            LocalFWVersion = DeviceInfoUtil.GetFirmwareVersion(strVid, strPid, strMINum);
            LocalFWVersionEx = DeviceInfoUtil.GetFirmwareVersionEx(strVid, strPid, strMINum);
        }
    }
}
