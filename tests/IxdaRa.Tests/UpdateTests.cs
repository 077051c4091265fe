/*
 * Tests the update flow of MainStorage against manifest files served by the Cop server from
 * DataFolder. It covers update lists for products and devices, CheckForUpdates and
 * InstallConfigurator deciding what to install, file downloads, and result tracking in
 * UpdaterWorkList. UpdaterWorkList keeps static Current and Previous lists, so the constructor
 * clears both and loads the standard device list into the Windows API file before each test.
 * installAll marks every current item Succeeded, reports each one and then completes the
 * installation. The later checks rely on that order to see the items as installed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace IxdaRa.Tests
{
    [Collection("storage")]
    public class UpdateTests
    {
        private readonly StandIn standIn;
        private readonly MainStorage main = Singleton<MainStorage>.Instance;

        public UpdateTests(StandIn standIn)
        {
            this.standIn = standIn;
            // Each test starts from the plain device list, and tests that need a foreground window
            // append to it.
            standIn.WindowsApi(DeviceTests.Devices);
            UpdaterWorkList.Current = null;
            UpdaterWorkList.Previous = null;
        }

        public static string Module(string name, string version, string type, string file)
        {
            // The same name fills both Name and DisplayName. $SERVER in the URL becomes the Cop
            // server's prefix, as the first DownloadURL check shows.
            return string.Format("<Module><Name>{0}</Name><DisplayName>{0}</DisplayName><Version>{1}</Version><ModuleType>{2}</ModuleType>" +
                "<FileName>{3}</FileName><DownloadURL>$SERVER/files/files/{3}</DownloadURL><InstallationFlag>normal</InstallationFlag></Module>", name, version, type, file);
        }

        private void manifest(string folder, string name, params string[] modules)
        {
            string path = Path.Combine(standIn.DataFolder, folder);
            Directory.CreateDirectory(path);
            File.WriteAllText(Path.Combine(path, name), "<Manifest><ModuleList>" + string.Concat(modules) + "</ModuleList></Manifest>");
        }

        private string product()
        {
            // A fresh product name on each call keeps each test's manifests apart in the shared
            // DataFolder.
            string name = "Product" + Guid.NewGuid().ToString("N").Substring(0, 6);
            manifest(Path.Combine("product", name), "app.xml", Module("Common Configurator", "2.0.0.1", "Application", "setup.exe"));
            manifest(Path.Combine("product", name), "driver.xml", Module("Common Driver", "1.1", "Driver", "driver.exe"));
            return name;
        }

        private static void installAll()
        {
            UpdaterWorkList list = UpdaterWorkList.Current;
            foreach (UpdaterWorkItem item in list.WorkList)
            {
                // The result is set before ItemCompleted, because ItemCompleted acts on it; a
                // Skipped result, for example, restores the previous version.
                item.UpdateResult = UpdaterWorkResult.Succeeded;
                list.ItemCompleted(item);
            }
            // Completing the installation is what lets the next CheckForUpdates treat these
            // versions as installed.
            list.InstallationCompleted();
        }

        [Fact]
        public void ProductUpdatesPendingUntilInstalledThenNewerVersion()
        {
            string name = product();
            List<IxtelinUpdate> updates = main.GetUpdateList(name);
            Assert.Equal(new[] { "Common Configurator", "Common Driver" }, updates.Select(u => u.Name));
            Assert.Equal(standIn.Cop.Prefix + "files/files/setup.exe", updates[0].DownloadURL);

            Assert.True(main.CheckForUpdates(name));
            // The work list is also saved to disk under ProductUpdates, besides being held in
            // Current.
            Assert.True(File.Exists(Path.Combine(main.ProjectFolder(), "ProductUpdates", "UpdaterWorkList.current.xml")));
            Assert.All(UpdaterWorkList.Current.WorkList, i => Assert.Equal(UpdaterWorkAction.Install, i.UpdateAction));
            installAll();
            Assert.False(main.CheckForUpdates(name));
            // Once installed, the same version is marked Skip, and CheckForUpdates reports nothing
            // to do.
            Assert.Equal(UpdaterWorkAction.Skip, UpdaterWorkList.Current.FindItem("Common Driver").UpdateAction);

            manifest(Path.Combine("product", name), "driver.xml", Module("Common Driver", "1.2", "Driver", "driver.exe"));
            Assert.True(main.CheckForUpdates(name));
            UpdaterWorkItem driver = UpdaterWorkList.Current.FindItem("Common Driver");
            // A higher version of an installed module is marked Update rather than Install.
            Assert.Equal(UpdaterWorkAction.Update, driver.UpdateAction);
            Assert.Equal("1.2", driver.UpdateItem.Version);
            // A pending entry that is replaced no longer counts; one offered again stays pending.
            manifest(Path.Combine("product", name), "driver.xml", Module("Common Driver", "1.3", "Driver", "driver.exe"));
            Assert.True(main.CheckForUpdates(name));
            // Only the 1.3 driver counts as required, and the repeated check below still reports
            // it as pending.
            Assert.Equal(1, UpdaterWorkList.Current.UpdatesRequired);
            Assert.True(main.CheckForUpdates(name));

            // An unknown product gives false and an empty list rather than an error.
            Assert.False(main.CheckForUpdates("NoSuchProduct"));
            Assert.Empty(main.GetUpdateList("NoSuchProduct"));
        }

        [Fact]
        public void NoCheckWhileFullScreenAppInFront()
        {
            string name = product();
            // Both lines give the same 1920x1080 size, so the foreground window covers the whole
            // screen.
            standIn.WindowsApi(DeviceTests.Devices + "foreground 99 0 0 1920 1080\nscreen 1920 1080\n");
            int before = standIn.Cop.Requests.Count;
            Assert.False(main.CheckForUpdates(name));
            bool notSupported;
            Assert.False(main.InstallConfigurator(0x43, out notSupported));
            Assert.True(notSupported);
            // The request count is unchanged, so both calls return before contacting the server,
            // and InstallConfigurator reports notSupported here.
            Assert.Equal(before, standIn.Cop.Requests.Count);

            standIn.WindowsApi(DeviceTests.Devices + "foreground 99 10 10 800 600\n");
            // A window smaller than the screen no longer blocks the check.
            Assert.True(main.CheckForUpdates(name));
        }

        [Fact]
        public void DeviceUpdatesFirmwareByVersionAndBootloaderResolved()
        {
            // The device folder is named vendor_product in decimal, that is 0x1532 and 0x43.
            manifest("device/5426_67", "mouse.xml",
                Module("Common Configurator", "3.0", "Application", "setup.exe"),
                Module("Common Driver", "3.0", "Driver", "driver.exe"),
                Module("Mouse Firmware", "1.6.0.0", "Firmware", "fw.bin"));
            List<IxtelinUpdate> updates = main.GetUpdateList(new IxtelinDevice(0x1532, 0x43));
            Assert.Equal(3, updates.Count);

            bool notSupported;
            Assert.True(main.InstallConfigurator(0x43, out notSupported));
            Assert.False(notSupported);
            // The first round leaves out the firmware, and it is added only once the configurator
            // and driver are installed.
            Assert.Null(UpdaterWorkList.Current.FindItem("Mouse Firmware"));
            installAll();
            Assert.True(main.InstallConfigurator(0x43, out notSupported));
            UpdaterWorkItem firmware = UpdaterWorkList.Current.FindItem("Mouse Firmware");
            Assert.Equal(UpdaterWorkAction.Install, firmware.UpdateAction);
            Assert.Equal("1.6.0.0", firmware.UpdateItem.Version);

            // A product ID without a manifest gives false and sets notSupported.
            Assert.False(main.InstallConfigurator(0x0C99, out notSupported));
            Assert.True(notSupported);
            UpdaterWorkList.Current.WorkList.Remove(firmware);
            // Once the firmware item is removed, calling with 0x110D is supported and brings Mouse
            // Firmware back as Install.
            main.InstallConfigurator(0x110D, out notSupported);
            Assert.False(notSupported);
            Assert.Equal(UpdaterWorkAction.Install, UpdaterWorkList.Current.FindItem("Mouse Firmware").UpdateAction);
        }

        [Fact]
        public void DownloadSavesFileAndRefusesNamesOutsideFolder()
        {
            File.WriteAllText(Path.Combine(standIn.DataFolder, "files-setup.bin"), new string('u', 70000));
            Directory.CreateDirectory(Path.Combine(standIn.DataFolder, "files"));
            // The URL path files/files/setup.exe serves DataFolder/files/setup.exe, as the
            // 70000-byte length checks confirm.
            File.Copy(Path.Combine(standIn.DataFolder, "files-setup.bin"), Path.Combine(standIn.DataFolder, "files", "setup.exe"), true);
            string folder = Path.Combine(standIn.DataFolder, "downloads-" + Guid.NewGuid().ToString("N"));
            IxtelinUpdate update = new IxtelinUpdate { FileName = "setup.exe", DownloadURL = standIn.Cop.Prefix + "files/files/setup.exe" };

            string file;
            main.DownloadUpdate(update, folder, out file);
            // Without OriginalFileName, the file is saved under FileName inside the folder, which
            // did not exist beforehand.
            Assert.Equal(Path.Combine(folder, "setup.exe"), file);
            Assert.Equal(70000, new FileInfo(file).Length);

            long progress = 0;
            // When OriginalFileName is set, it replaces FileName as the saved name.
            update.OriginalFileName = "renamed.exe";
            main.DownloadUpdateAsync(update, folder, out file, (sender, e) => progress = e.BytesReceived);
            Assert.Equal(Path.Combine(folder, "renamed.exe"), file);
            // The callback received the running byte count at least once before the call returned.
            Assert.True(progress > 0);

            update.OriginalFileName = "../escaped.exe";
            main.DownloadUpdate(update, folder, out file);
            // A name that leaves the folder yields an empty path and writes nothing outside it.
            Assert.Equal(string.Empty, file);
            Assert.False(File.Exists(Path.Combine(standIn.DataFolder, "escaped.exe")));

            IxtelinUpdate missing = new IxtelinUpdate { FileName = "missing.exe", DownloadURL = standIn.Cop.Prefix + "files/files/missing.exe" };
            main.DownloadUpdate(missing, folder, out file);
            // A file missing on the server also yields an empty path and leaves no file behind.
            Assert.Equal(string.Empty, file);
            Assert.False(File.Exists(Path.Combine(folder, "missing.exe")));

            ManualResetEvent done = new ManualResetEvent(false);
            // The error starts non-null, so a completion callback that never runs makes the Null
            // check fail.
            Exception error = new Exception("not finished");
            // DownloadFile returns the WebClient and reports completion through the callback, and
            // the test waits up to 10 seconds for it.
            WebClient client = update.DownloadFile(Path.Combine(folder, "direct.exe"), (sender, e) => { error = e.Error; done.Set(); }, null);
            Assert.True(done.WaitOne(10000));
            Assert.Null(error);
            Assert.Equal(70000, new FileInfo(Path.Combine(folder, "direct.exe")).Length);
            client.Dispose();
        }

        [Fact]
        public void WorkListCountsResultsAndSkippedGoesBackToPrevious()
        {
            // SaveInitial stores the given versions as Previous and leaves nothing required.
            UpdaterWorkList initial = UpdaterWorkList.SaveInitial(new List<IxtelinUpdate>
            {
                new IxtelinUpdate { Name = "Common Configurator", Version = "1.0" },
                new IxtelinUpdate { Name = "Common Driver", Version = "1.0" },
            });
            Assert.Equal(0, initial.UpdatesRequired);
            Assert.Equal(2, UpdaterWorkList.Previous.WorkList.Count);

            UpdaterWorkList list = new UpdaterWorkList();
            UpdaterWorkItem app = new UpdaterWorkItem(new IxtelinUpdate { Name = "Common Configurator", Version = "2.0" }, UpdaterWorkAction.Update);
            UpdaterWorkItem driver = new UpdaterWorkItem(new IxtelinUpdate { Name = "Common Driver", Version = "2.0" }, UpdaterWorkAction.Update);
            list.Add(app);
            list.Add(driver);
            // The name-and-version overload adds an item that does not count toward
            // UpdatesRequired, unlike the two Update items.
            list.Add("Other", "0.1");
            Assert.Equal(2, list.UpdatesRequired);
            Assert.Same(driver, list.FindItem("Common Driver"));
            Assert.Null(list.FindItem("Missing"));

            app.UpdateResult = UpdaterWorkResult.Succeeded;
            list.ItemCompleted(app);
            driver.UpdateResult = UpdaterWorkResult.Skipped;
            list.ItemCompleted(driver);
            // A skipped item falls back to the version held in Previous, which is 1.0 here.
            Assert.Equal("1.0", driver.UpdateItem.Version);
            Assert.Equal(2, list.UpdatesCompleted);
            // IsInstalled found Common Configurator from the word Configurator. Other was never
            // marked Succeeded, so it is not installed.
            Assert.True(list.IsInstalled("Configurator"));
            Assert.False(list.IsInstalled("Other"));
            // Not in the previous list: it keeps its own version and is still counted.
            UpdaterWorkItem other = list.FindItem("Other");
            other.UpdateResult = UpdaterWorkResult.Skipped;
            list.ItemCompleted(other);
            Assert.Equal("0.1", other.UpdateItem.Version);
            Assert.Equal(3, list.UpdatesCompleted);
            // ItemCompleted has made this three-item list Current.
            Assert.Equal(3, UpdaterWorkList.Current.WorkList.Count);

            list.InstallationCompleted();
            // With every item succeeded or skipped, the overall result is Succeeded and nothing is
            // required.
            Assert.Equal(UpdaterOverallResult.Succeeded, list.UpdateResult);
            Assert.Equal(0, list.UpdatesRequired);
            app.UpdateResult = UpdaterWorkResult.DownloadFailed;
            // Marking one item DownloadFailed and completing again gives Failed and one required
            // item, and Previous takes the failed result too.
            list.InstallationCompleted();
            Assert.Equal(UpdaterOverallResult.Failed, list.UpdateResult);
            Assert.Equal(1, list.UpdatesRequired);
            Assert.Equal(UpdaterOverallResult.Failed, UpdaterWorkList.Previous.UpdateResult);
        }

        [Fact]
        public void NormalItemIsNewerWhenDifferentForcedOnlyWhenHigher()
        {
            UpdaterWorkItem normal = new UpdaterWorkItem(new IxtelinUpdate { Version = "1.9" }, UpdaterWorkAction.None);
            Assert.True(normal.IsNewer("2.0"));
            Assert.False(normal.IsNewer("1.9.0.0"));
            Assert.False(normal.IsNewer("bad"));
            UpdaterWorkItem forced = new UpdaterWorkItem(new IxtelinUpdate { Version = "1.10", InstallationFlag = InstallationFlagType.Forced }, UpdaterWorkAction.None);
            Assert.True(forced.IsNewer("1.9"));
            Assert.False(forced.IsNewer("1.10.0.1"));
            // The overload that takes an item compares against that item's version.
            Assert.True(forced.IsNewer(normal));
        }
    }
}
