/*
 * Tests syncing of settings between the local project folder and the Cop server. The constructor
 * signs in a new user and builds a spec with a fresh project folder and ServerImmediate saving, so
 * writes through spec also reach the server. writeLocal writes to the same folder with a default
 * spec, and putOnServer sends a PutSettingRequest directly. The listing in names, through
 * GetSettingsInfo, is what runs the sync, so each test stages differing local and server state
 * before calling it. The conflict tests also call ResetSyncList first and hook DataSyncConflict
 * around the listing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Stubs;
using Xunit;

namespace IxdaRa.Tests
{
    [Collection("storage")]
    public class SyncTests
    {
        private readonly StandIn standIn;
        private readonly IIxtelinStorage storage;
        /// <summary>
        /// This is the MainStorage singleton that StandIn initialized. The tests use it for
        /// PutSetting and ResetSyncList, which they call on MainStorage rather than through the
        /// interface.
        /// </summary>
        private readonly MainStorage main = Singleton<MainStorage>.Instance;
        private readonly StorageSpecification spec;

        public SyncTests(StandIn standIn)
        {
            this.standIn = standIn;
            storage = standIn.Storage;
            standIn.SignIn();
            spec = new StorageSpecification
            {
                ProjectFolder = "Sync-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                SavePreference = Storage_SavePreference.ServerImmediate
            };
        }

        private bool onServer(string name)
        {
            // Server paths end with a bar and then the spec's ServerName, so the suffix match
            // picks only settings from this test's folder.
            lock (standIn.Cop)
                return standIn.Cop.Settings.Any(s => s.Path.EndsWith("|" + spec.ServerName) && s.Name == name);
        }

        private void putOnServer(string name, string text)
        {
            // The content is sent as Base64 of its UTF-8 bytes.
            main.PutSetting(new PutSettingRequest(spec.ServerName, name, Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), 0));
        }

        private void writeLocal(string name, string text)
        {
            // No SavePreference is given, and in the sync tests a file written this way counts as
            // present only on the local side.
            StorageSpecification local = new StorageSpecification { ProjectFolder = spec.ProjectFolder };
            storage.WriteSetting(local, name, text);
        }

        private string[] names()
        {
            return storage.GetSettingsInfo(spec).Select(s => s.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void LocalOnlyUploadedServerOnlyDownloadedQueuedDeleteApplied()
        {
            // The start time is set one second early so that a log written in the same second
            // still passes the LastWriteTime check.
            DateTime start = DateTime.Now.AddSeconds(-1);
            putOnServer("gone.txt", "to delete");
            // A queued delete counts only when it is newer than the server copy, in whole seconds.
            System.Threading.Thread.Sleep(2000);
            writeLocal("local.txt", "from disk");
            putOnServer("server.txt", "from the cloud");
            storage.WriteSetting(spec, "both.txt", "same");
            StorageSpecification queued = new StorageSpecification { ProjectFolder = spec.ProjectFolder, SavePreference = Storage_SavePreference.ServerASync };
            // ServerASync queues the delete instead of sending it. The sync applies the queued
            // delete, so gone.txt is gone from the server afterward.
            storage.DeleteSetting(queued, "gone.txt");

            Assert.Equal(new[] { "both.txt", "local.txt", "server.txt" }, names());
            Assert.True(onServer("local.txt"));
            Assert.False(onServer("gone.txt"));
            Assert.Equal("from the cloud", File.ReadAllText(spec.GetFilename("server.txt")));
            // No uploads are left queued once the sync has run.
            Assert.Equal(0, StorageSetting.GetUploadCount());

            string logs = Path.Combine(storage.ProjectFolder(), "Logs");
            // The sync writes a DataSync_ log under the project's Logs folder.
            Assert.Contains(new DirectoryInfo(logs).GetFiles("DataSync_*.log"), f => f.LastWriteTime >= start);
        }

        private void makeConflict()
        {
            storage.WriteSetting(spec, "local-newer.txt", "local wins");
            // Shifting the times by a minute either way makes one file newer locally and the other
            // newer on the server. Both names still exist on both sides.
            File.SetLastWriteTime(spec.GetFilename("local-newer.txt"), DateTime.Now.AddMinutes(1));
            storage.WriteSetting(spec, "server-newer.txt", "server copy");
            File.SetLastWriteTime(spec.GetFilename("server-newer.txt"), DateTime.Now.AddMinutes(-1));
            writeLocal("local-only.txt", "only here");
            putOnServer("server-only.txt", "only there");
            // Resetting the sync list makes the next names() call compare both sides again.
            main.ResetSyncList();
        }

        [Fact]
        public void ConflictPreferLocalUploadsAndDeletesServerOnly()
        {
            makeConflict();
            int asked = 0;
            DataSyncConflict handler = syncer => { asked++; return DataSyncAction.PreferLocal; };
            storage.DataSyncConflict += handler;
            string[] result = names();
            storage.DataSyncConflict -= handler;

            // The handler is asked once for the whole folder, not once per differing file.
            Assert.Equal(1, asked);
            // PreferLocal keeps both timed files and the local-only file and uploads the
            // local-only one. The file that existed only on the server is dropped from both the
            // listing and the server.
            Assert.Equal(new[] { "local-newer.txt", "local-only.txt", "server-newer.txt" }, result);
            Assert.True(onServer("local-only.txt"));
            Assert.False(onServer("server-only.txt"));
        }

        [Fact]
        public void ConflictPreferServerDownloadsAndDeletesLocalOnly()
        {
            makeConflict();
            DataSyncConflict handler = syncer => DataSyncAction.PreferServer;
            storage.DataSyncConflict += handler;
            string[] result = names();
            storage.DataSyncConflict -= handler;

            // PreferServer downloads the server-only file and removes the local-only file from the
            // listing. The local-only file never reaches the server.
            Assert.Equal(new[] { "local-newer.txt", "server-newer.txt", "server-only.txt" }, result);
            Assert.False(onServer("local-only.txt"));
            Assert.Equal("only there", File.ReadAllText(spec.GetFilename("server-only.txt")));
        }

        [Fact]
        public void SettingUpdaterCopiesNewerServerSettingsInsideStorageOnly()
        {
            storage.WriteSetting(spec, "text.txt", "server text");
            storage.WriteSetting(spec, "blob.bin", new byte[] { 1, 2, 3 });
            // Aging the local text file makes the server copy, uploaded at write time, the newer
            // one.
            File.SetLastWriteTime(spec.GetFilename("text.txt"), DateTime.Now.AddMinutes(-1));
            SettingDefinition[] server = storage.EnumerateServer(spec.ServerName, "").OrderBy(s => s.Name).ToArray();

            // Because the list is sorted by name, index 0 is blob.bin and index 1 is text.txt.
            SettingUpdater blob = new SettingUpdater(server[0]);
            // blob.bin kept its own write time, so the server copy is not newer, yet
            // CopyBinarySetting still succeeds when asked.
            Assert.False(blob.ServerIsNewer());
            Assert.True(blob.CopyBinarySetting());
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(spec.GetFilename("blob.bin")));

            File.WriteAllText(spec.GetFilename("text.txt"), "stale");
            File.SetLastWriteTime(spec.GetFilename("text.txt"), DateTime.Now.AddMinutes(-1));
            SettingUpdater text = new SettingUpdater(server[1]);
            Assert.True(text.ServerIsNewer());
            Assert.True(text.CopyTextSetting());
            Assert.Equal("server text", File.ReadAllText(spec.GetFilename("text.txt")));
            // After the copy, a fresh updater no longer finds the server newer than the local
            // file.
            Assert.False(new SettingUpdater(server[1]).ServerIsNewer());

            // A name that climbs out of the folder must be refused by both copy methods, and no
            // file may appear at the resolved path.
            SettingDefinition outside = new SettingDefinition { Path = spec.ServerName, Name = "../../../../escape.txt", DownloadURL = server[1].DownloadURL };
            SettingUpdater escape = new SettingUpdater(outside);
            Assert.False(escape.CopyTextSetting());
            Assert.False(escape.CopyBinarySetting());
            Assert.False(File.Exists(escape.LocalFilename));
        }
    }
}
