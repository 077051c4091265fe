/*
 * These tests check device queries against the devices the Devices text describes, which the
 * constructor hands to standIn.WindowsApi before each test. They read interface numbers, firmware
 * versions, serial numbers and edition data by vendor and product id. They also walk the hubs to
 * list attached vendor devices, map a bootloader id to its device id, match DeviceInfoList
 * entries, report plugged devices to the server, and log network-status window messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Storage.QueryDevice;
using Xunit;

namespace IxdaRa.Tests
{
    /// <summary>
    /// Runs against the Windows API stand-in (stubs/winapi), fed the devices below.
    /// </summary>
    [Collection("storage")]
    public class DeviceTests
    {
        /// <summary>
        /// Each line describes one entry of the device tree or one device's answers; the expected
        /// values in the tests trace back here, for example the 1532/0043 entry yields serial
        /// PM123ABC, layout 3 and edition 1.
        /// </summary>
        public const string Devices = @"
controller ROOT1
hub ROOT1 4
usb ROOT1 1 1532 0043 0200 Ixtelin Mouse PM123 2
exthub ROOT1 3 EXT1
hub EXT1 2
usb EXT1 1 046D C077 0100 Other Mouse X1 1
usb EXT1 2 1532 110D 0043 Ixtelin Bootloader BL1 1
hid 1532 0043 1 done 1.5 1.5.2.7 - PM123ABC 3 1
hid 1532 0C02 0 done 2.0 - 3.1.0.4 - 0 0
hid 1532 0050 0 busy 1.0 1.0.0.0 - S 0 0
";
        private readonly StandIn standIn;

        public DeviceTests(StandIn standIn)
        {
            this.standIn = standIn;
            // The device text is loaded again for each test because xUnit builds a new instance
            // for each one.
            standIn.WindowsApi(Devices);
        }

        [Fact]
        public void HidQueriesReturnWhatTheDeviceAnswers()
        {
            uint mi;
            // The interface number found here, 1, is passed to every later query for this device.
            Assert.True(DeviceInfoUtil.GetDeviceInterfaceNum(0x1532, 0x43, out mi));
            Assert.Equal(1u, mi);
            // The basic version comes back here as "1.05", while the extended query returns the
            // four-part version.
            Assert.Equal("1.05", DeviceInfoUtil.GetFirmwareVersion(0x1532, 0x43, mi));
            Assert.Equal("1.5.2.7", DeviceInfoUtil.GetFirmwareVersionEx(0x1532, 0x43, mi));
            byte major, minor, build, revision;
            // Product 0043 has no dock firmware, but 0C02 does and gives the four bytes 3, 1, 0
            // and 4.
            Assert.False(DeviceInfoUtil.GetDockFirmwareVersionEx(0x1532, 0x43, mi, out major, out minor, out build, out revision));
            Assert.True(DeviceInfoUtil.GetDockFirmwareVersionEx(0x1532, 0x0C02, 0, out major, out minor, out build, out revision));
            Assert.Equal(new byte[] { 3, 1, 0, 4 }, new[] { major, minor, build, revision });
            string serial;
            Assert.True(DeviceInfoUtil.GetSerialNumber(0x1532, 0x43, mi, out serial));
            Assert.Equal("PM123ABC", serial);
            byte layout, edition;
            Assert.True(DeviceInfoUtil.GetEditionInformation(0x1532, 0x43, mi, out layout, out edition));
            Assert.Equal(new byte[] { 3, 1 }, new[] { layout, edition });

            FirmwareInfo info = new FirmwareInfo();
            // Query takes the prefixed string forms of the ids and gives the same versions as the
            // numeric calls.
            info.Query("VID_1532", "PID_0043", "MI_01");
            Assert.Equal("1.05", info.LocalFWVersion);
            Assert.Equal("1.5.2.7", info.LocalFWVersionEx);
        }

        [Fact]
        public void UpdaterWorkListReadsDockThenExtendedThenBasicVersion()
        {
            string version;
            // For 0C02 the result is the dock version; 0043 has no dock, so the extended version
            // is returned. These calls pass 0 as vendor id and still get the same answers as calls
            // with 0x1532.
            Assert.True(UpdaterWorkList.GetFirmwareVersion(0, 0x0C02, out version));
            Assert.Equal("3.1.0.4", version);
            Assert.True(UpdaterWorkList.GetFirmwareVersion(0x1532, 0x43, out version));
            Assert.Equal("1.5.2.7", version);
            byte value;
            Assert.True(UpdaterWorkList.GetEditionInformation(0, 0x43, out value));
            Assert.Equal(1, value);
            Assert.True(UpdaterWorkList.GetKeyboardLayoutInformation(0, 0x43, out value));
            Assert.Equal(3, value);
        }

        [Fact]
        public void AbsentBusyAndFailingDevicesAreReported()
        {
            uint mi;
            Assert.False(DeviceInfoUtil.GetDeviceInterfaceNum(0x1532, 0x99, out mi));
            Assert.Equal(0xFFu, mi);
            string version;
            Assert.False(UpdaterWorkList.GetFirmwareVersion(0, 0x99, out version));
            Assert.Equal("0.0.0.0", version);
            byte value;
            Assert.False(UpdaterWorkList.GetEditionInformation(0, 0, out value));
            Assert.Equal(0xFF, value);

            string serial;
            // The busy 0050 device gives serial "0" and version "0.0", and 0C02 gives no serial
            // and an empty extended version.
            Assert.False(DeviceInfoUtil.GetSerialNumber(0x1532, 0x50, 0, out serial));
            Assert.Equal("0", serial);
            Assert.Equal("0.0", DeviceInfoUtil.GetFirmwareVersion(0x1532, 0x50, 0));
            Assert.False(DeviceInfoUtil.GetSerialNumber(0x1532, 0x0C02, 0, out serial));
            Assert.Equal(string.Empty, DeviceInfoUtil.GetFirmwareVersionEx(0x1532, 0x0C02, 0));
        }

        [Fact]
        public void AttachedVendorDevicesFoundThroughHubs()
        {
            // The walk goes through the root hub and the external hub and keeps only vendor 1532
            // devices, so 0043 and 110D are found and 046D is skipped.
            DeviceInfoList devices = DeviceProtocol.GetAttachedRzDevices();
            Assert.Equal(new[] { "0043", "110D" }, devices.Select(d => d.PID));
            DeviceInfo mouse = devices[0];
            Assert.Equal("Mouse", mouse.Name);
            Assert.Equal("Ixtelin", mouse.Manufacturer);
            Assert.Equal("PM123", mouse.SerialNumber);
            Assert.Equal("1", mouse.AttachedPort);
            InterfaceDescriptor[] interfaces = mouse.DeviceDescriptor.ConfigurationDescriptors.Single().InterfaceDescriptors.ToArray();
            Assert.Equal(2, interfaces.Length);
            // Interface class 3 is HID in the USB standard. In endpoint address 0x82, the top bit
            // marks an IN endpoint and the low bits give endpoint 2.
            Assert.All(interfaces, i => Assert.Equal(3, i.bInterfaceClass));
            Assert.Equal(0x82, interfaces[1].EndpointDescriptors.Single().bEndpointAddress);
            Assert.Equal("HID_Interface", interfaces[1].iInterfaceDesc);

            // The lookup accepts ids with or without the VID_ and PID_ prefixes, and a device of
            // another vendor gives null.
            Assert.Equal("BL1", DeviceProtocol.GetAttachedRzDevice("1532", "110D").SerialNumber);
            Assert.Equal("2", DeviceProtocol.GetAttachedRzDevice("VID_1532", "PID_110D").AttachedPort);
            Assert.Null(DeviceProtocol.GetAttachedRzDevice("VID_046D", "PID_C077"));
            uint realPid;
            // The bootloader id 110D maps to device id 0x43, and an unknown id gives 0.
            Assert.True(new DeviceProtocol().GetBootloaderDevicePID("VID_1532", "PID_110D", out realPid));
            Assert.Equal(0x43u, realPid);
            Assert.Equal(0x43u, DeviceInfoUtil.GetBootloaderDeviceInfo(0x1532, 0x110D));
            Assert.Equal(0u, DeviceInfoUtil.GetBootloaderDeviceInfo(0x1532, 0x1111));
        }

        [Fact]
        public void DeviceInfoListMatchesOnVidPidAndSerial()
        {
            DeviceInfoList list = DeviceProtocol.GetAttachedRzDevices();
            // The list now holds PM123, BL1, a second PM123 and OTHER. Delete removes both PM123
            // entries because they match on vendor, product and serial, and OTHER stays because
            // only its serial differs. Exists(null) returns true.
            list.Add(DeviceProtocol.GetAttachedRzDevice("1532", "0043"));
            list.Add(new DeviceInfo { VID = "1532", PID = "0043", SerialNumber = "OTHER" });
            Assert.True(list.Exists(new DeviceInfo { VID = "1532", PID = "0043", SerialNumber = "PM123" }));
            Assert.True(list.Exists(null));
            list.Delete(new DeviceInfo { VID = "1532", PID = "0043", SerialNumber = "PM123" });
            Assert.Equal(new[] { "BL1", "OTHER" }, list.Select(d => d.SerialNumber));
        }

        [Fact]
        public void PluginReadsDeviceThenServerRecordsIt()
        {
            string email = standIn.SignIn();
            IxtelinPlugin mouse = new IxtelinPlugin(0x1532, 0x43);
            // The plugin reads its serial through interface 0.
            Assert.Equal("PM123ABC", mouse.ReadSerialNumber(0));
            Assert.Equal("1.05", mouse.ReadFirmwareVersion());
            standIn.Storage.RegisterPlugin(new List<IxtelinPlugin> { mouse });
            // The server records vendor, product and serial as "5426/67/PM123ABC", since 0x1532 is
            // 5426 and 0x43 is 67 in decimal.
            Assert.Equal(new[] { "5426/67/PM123ABC" }, standIn.Cop.Plugged[email]);
            standIn.Storage.RegisterUnPlug(new List<IxtelinPlugin> { mouse });
            Assert.Empty(standIn.Cop.Plugged[email]);
        }

        [Fact]
        public void RegisteredWindowGetsNetworkStatusAroundEachRequest()
        {
            IntPtr window = new IntPtr(4242);
            string log = standIn.WindowMessages();
            Assert.True(standIn.Storage.RegisterForNetworkStatus(window));
            Assert.True(Singleton<MainStorage>.Instance.NetworkIsUp);
            standIn.Storage.RegisterUser(new RegisterUserRequest());
            standIn.Storage.UnRegisterForNetworkStatus(window);
            standIn.Storage.RegisterUser(new RegisterUserRequest());

            // The log holds exactly three messages, all for handle 4242, so the request made after
            // UnRegisterForNetworkStatus adds none.
            Assert.Equal(new[] { "4242 0x413 1 0", "4242 0x413 10 0", "4242 0x413 11 0" }, File.ReadAllLines(log));
        }
    }
}
