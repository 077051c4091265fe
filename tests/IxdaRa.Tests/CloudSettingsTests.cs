/*
 * These tests cover settings kept for a StorageSpecification both as local files and on the server
 * object, reached through storage.WriteSetting, ReadSetting and DeleteSetting and through
 * lower-level MainStorage calls. cloudSpec gives each test its own project folder, so settings
 * from other tests or runs cannot match. onServer finds a server setting by name and by a path
 * ending in "|" plus ServerName, and putOnServer writes straight to the server to change it behind
 * the local copy. The tests cover immediate saves, failures while signed out, and the queued
 * ServerASync path, whose uploads are polled for with waitFor.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Stubs;
using Xunit;

namespace IxdaRa.Tests
{
    [Collection("storage")]
    public class CloudSettingsTests
    {
        private readonly StandIn standIn;
        private readonly IIxtelinStorage storage;
        private readonly MainStorage main = Singleton<MainStorage>.Instance;

        public CloudSettingsTests(StandIn standIn)
        {
            this.standIn = standIn;
            storage = standIn.Storage;
        }

        private static StorageSpecification cloudSpec(string prefix, Storage_SavePreference save)
        {
            // The folder name is the prefix, a dash and eight random hex characters, for example
            // "Now-" followed by eight characters. The first test expects a read under the
            // MostRecent preference to return the newer of the local and server copies.
            return new StorageSpecification
            {
                ProjectFolder = prefix + "-" + Guid.NewGuid().ToString("N").Substring(0, 8),
                SavePreference = save,
                LoadPreference = Storage_LoadPreference.MostRecent
            };
        }

        private CopServer.Setting onServer(StorageSpecification spec, string name)
        {
            // The server's Settings list is read under a lock on standIn.Cop because queued
            // uploads can change it while a test polls.
            lock (standIn.Cop)
                return standIn.Cop.Settings.FirstOrDefault(s => s.Path.EndsWith("|" + spec.ServerName) && s.Name == name);
        }

        private void putOnServer(StorageSpecification spec, string name, string text)
        {
            // The text goes to the server as UTF-8 bytes in Base64.
            main.PutSetting(new PutSettingRequest(spec.ServerName, name, Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), 0));
        }

        private static void waitFor(Func<bool> done, int seconds)
        {
            // Polling every 200 ms until the condition holds or the deadline passes; 15 seconds
            // allows about 75 checks. The last assert makes a timeout fail the test.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
                Thread.Sleep(200);
            Assert.True(done());
        }

        [Fact]
        public void ServerImmediateWritesListsReadsNewerAndDeletes()
        {
            standIn.SignIn();
            StorageSpecification spec = cloudSpec("Now", Storage_SavePreference.ServerImmediate);
            // A string, an int and a byte array each become one server setting, three in all; the
            // byte array is stored with Encoding 1.
            storage.WriteSetting(spec, "text.txt", "first");
            Assert.Equal(Storage_SaveResult.Success, spec.SaveResultServer);
            storage.WriteSetting(spec, "count", 7);
            storage.WriteSetting(spec, "blob", new byte[] { 9, 8 });
            Assert.Equal("Zmlyc3Q=", onServer(spec, "text.txt").Data);
            Assert.Equal(1, onServer(spec, "blob").Encoding);
            Assert.Equal(3, storage.EnumerateServer(spec.ServerName, "").Count);

            string value;
            // After the server copy changes, the first read still returns the local value because
            // the local file is newer. Back-dating the file by a minute makes the next read take
            // the server value.
            putOnServer(spec, "text.txt", "from another machine");
            storage.ReadSetting(spec, "text.txt", out value);
            Assert.Equal("first", value);
            File.SetLastWriteTime(spec.GetFilename("text.txt"), DateTime.Now.AddMinutes(-1));
            storage.ReadSetting(spec, "text.txt", out value);
            Assert.Equal("from another machine", value);
            Assert.Equal(Storage_LoadResult.Success, spec.LoadResultServer);

            GetSettingResponse got = main.GetSetting(new GetSettingRequest(spec.ServerName, "count"));
            Assert.Equal(SettingStatus.Success, got.Status);
            // ReadServer decodes the setting data, so the int 7 comes back as the text "7".
            Assert.True(main.ReadServer(got.SettingData, out value));
            Assert.Equal("7", value);
            // Asking for a name that does not exist gives ServiceNotAvailable, not a not-found
            // status.
            Assert.Equal(SettingStatus.ServiceNotAvailable, main.GetSetting(new GetSettingRequest(spec.ServerName, "none")).Status);

            // DeleteSetting removes both the server copy and the local file, and deleting it from
            // the server once more still reports Success.
            storage.DeleteSetting(spec, "text.txt");
            Assert.Null(onServer(spec, "text.txt"));
            Assert.False(File.Exists(spec.GetFilename("text.txt")));
            main.DeleteServerSetting(spec, "text.txt");
            Assert.Equal(Storage_SaveResult.Success, spec.SaveResultServer);
        }

        [Fact]
        public void NotSignedInGivesNotAuthenticated()
        {
            storage.Logout();
            StorageSpecification spec = cloudSpec("Anon", Storage_SavePreference.ServerImmediate);
            // When signed out, the local save succeeds while every server-side call reports
            // NotAuthenticated or returns empty.
            storage.WriteSetting(spec, "text.txt", "x");
            Assert.Equal(Storage_SaveResult.Success, spec.SaveResultLocal);
            Assert.Equal(Storage_SaveResult.Failed_NotAuthenticated, spec.SaveResultServer);
            Assert.Equal(SettingStatus.NotAuthenticated, main.GetSetting(new GetSettingRequest(spec.ServerName, "text.txt")).Status);
            main.DeleteServerSetting(spec, "text.txt");
            Assert.Equal(Storage_SaveResult.Failed_NotAuthenticated, spec.SaveResultServer);
            Assert.False(new DataSyncItem(new FileInfo(spec.GetFilename("text.txt"))).Upload(Path.GetDirectoryName(spec.FolderName)));
            storage.DeleteSetting(spec, "text.txt");
            Assert.Equal(Storage_SaveResult.Failed_NotAuthenticated, spec.SaveResultServer);
            Assert.Empty(storage.EnumerateServer(spec.ServerName, ""));
            Assert.Empty(storage.GetSettingsInfo(spec));
        }

        [Fact]
        public void ServerASyncQueuesThenUploadsAndEmptiesQueue()
        {
            string email = standIn.SignIn("async-pw");
            StorageSpecification spec = cloudSpec("Queued", Storage_SavePreference.ServerASync);
            // An ASync write only queues the upload, so the server has nothing yet and the queue
            // holds one item until the background upload drains it.
            storage.WriteSetting(spec, "later.txt", "queued value");
            Assert.Equal(Storage_SaveResult.Success_QueuedForServer, spec.SaveResultServer);
            Assert.Null(onServer(spec, "later.txt"));
            Assert.Equal(1, StorageSetting.GetUploadCount());
            waitFor(() => onServer(spec, "later.txt") != null && StorageSetting.GetUploadCount() == 0, 15);

            // Deleting is queued the same way and must also leave an empty queue.
            storage.DeleteSetting(spec, "later.txt");
            waitFor(() => onServer(spec, "later.txt") == null && StorageSetting.GetUploadCount() == 0, 15);

            // With the password saved and all server tokens expired, the queued write is still
            // expected to arrive within 30 seconds. Afterwards the user holds the token the server
            // now has.
            IxtelinLogins.AddLogin(email, "async-pw");
            standIn.Cop.ExpireTokens();
            storage.WriteSetting(spec, "retry.txt", "after sign-in");
            waitFor(() => onServer(spec, "retry.txt") != null && StorageSetting.GetUploadCount() == 0, 30);
            Assert.Equal(standIn.Cop.FindUser(email).Token, storage.CurrentUser.ServerToken);
        }
    }
}
