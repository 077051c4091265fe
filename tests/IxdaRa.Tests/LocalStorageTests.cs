/*
 * Checks local-disk storage through the IIxtelinStorage shared by the "storage" collection. It
 * covers project folder creation, typed setting round trips, the size cap, folder deletion and XML
 * persistence of a storable object. Each test that writes uses a new folder named from a fresh
 * GUID, so tests sharing the one storage instance do not see each other's files. WriteSetting and
 * ReadSetting return nothing, so results are read from the spec afterward, through SaveResultLocal
 * and LoadResultLocal.
 */
using System;
using System.IO;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace IxdaRa.Tests
{
    [Collection("storage")]
    public class LocalStorageTests
    {
        private readonly IIxtelinStorage storage;

        public LocalStorageTests(StandIn standIn)
        {
            storage = standIn.Storage;
        }

        [Fact]
        public void InitializeMakesProjectFolders()
        {
            Assert.Equal(Storage_Project.Emily, storage.Project);
            Assert.Equal("Synapse", storage.ProjectName);
            Assert.True(Directory.Exists(storage.ProjectFolder()));
            Assert.True(Directory.Exists(storage.ProjectSubFolder("Extra")));
            // Subfolders are nested under the project folder rather than placed beside it.
            Assert.StartsWith(storage.ProjectFolder(), storage.ProjectSubFolder("Extra"));
            // The user folder path ends with Ixtelin and the project name, followed by each
            // argument in order, as the EndsWith check shows.
            string user = storage.WindowsUserFolder("One", "Two");
            Assert.True(Directory.Exists(user));
            Assert.EndsWith(Path.Combine("Ixtelin", "Synapse", "One", "Two"), user);
            Assert.Equal(Storage_Project.Mel, storage.ParseProjectName("Mel"));
            // An unknown project name throws rather than falling back to a default project.
            Assert.Throws<InvalidCastException>(() => storage.ParseProjectName("Nobody"));
        }

        /// <summary>
        /// Setting both the load and save preferences to LocalOnly keeps reads and writes on the
        /// local side, which is the side the *Local result properties report.
        /// </summary>
        private static StorageSpecification localSpec(string folder)
        {
            return new StorageSpecification
            {
                UserPreference = Storage_UserPreference.AllUsers,
                ProjectFolder = folder,
                LoadPreference = Storage_LoadPreference.LocalOnly,
                SavePreference = Storage_SavePreference.LocalOnly
            };
        }

        [Fact]
        public void LocalSettingsRoundTrip()
        {
            StorageSpecification spec = localSpec("Local-" + Guid.NewGuid().ToString("N"));
            storage.WriteSetting(spec, "text", "hello {world}");
            Assert.Equal(Storage_SaveResult.Success, spec.SaveResultLocal);
            storage.WriteSetting(spec, "number", 42);
            storage.WriteSetting(spec, "bytes", new byte[] { 1, 2, 3 });

            string text;
            int number;
            byte[] bytes;
            storage.ReadSetting(spec, "text", out text);
            Assert.Equal(Storage_LoadResult.Success, spec.LoadResultLocal);
            storage.ReadSetting(spec, "number", out number);
            storage.ReadSetting(spec, "bytes", out bytes);
            Assert.Equal("hello {world}", text);
            Assert.Equal(42, number);
            Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
            // There is one file per setting written, whatever its type, and the wildcard counts
            // every file in the folder, so the count is three.
            Assert.Equal(3, storage.EnumerateLocal(spec.FolderName, "*").Count);

            storage.DeleteSetting(spec, "text");
            storage.ReadSetting(spec, "text", out text);
            // After a delete, the string reads back null and the result names the missing data
            // specifically.
            Assert.Null(text);
            Assert.Equal(Storage_LoadResult.Failed_DataNotFound, spec.LoadResultLocal);
            storage.ReadSetting(spec, "number-missing", out number);
            // A missing int reads as 0, so only LoadResultLocal tells an absent setting apart from
            // a stored zero.
            Assert.Equal(0, number);
        }

        [Fact]
        public void ValueOverMaxDataSizeIsRefused()
        {
            StorageSpecification spec = localSpec("Local-" + Guid.NewGuid().ToString("N"));
            // Both a string and a byte array of 1000001 elements are refused with the same result.
            storage.WriteSetting(spec, "big", new string('x', 1000001));
            Assert.Equal(Storage_SaveResult.Failed_MaxDataSizeExceeded, spec.SaveResultLocal);
            storage.WriteSetting(spec, "big", new byte[1000001]);
            Assert.Equal(Storage_SaveResult.Failed_MaxDataSizeExceeded, spec.SaveResultLocal);
            // A refused write leaves no file behind.
            Assert.False(File.Exists(spec.GetFilename("big")));
        }

        [Fact]
        public void DeleteFolderRemovesItsSettings()
        {
            string folder = "Local-" + Guid.NewGuid().ToString("N");
            StorageSpecification spec = localSpec(folder);
            // The sub spec is the parent folder plus Sub, so DeleteFolder on the parent spec with
            // the name Sub must reach the directory that holds both settings.
            StorageSpecification sub = localSpec(Path.Combine(folder, "Sub"));
            storage.WriteSetting(sub, "a", "1");
            storage.WriteSetting(sub, "b", "2");
            storage.DeleteFolder(spec, "Sub");
            Assert.False(Directory.Exists(Path.Combine(spec.FolderName, "Sub")));
        }

        [Fact]
        public void StorableSavesAndLoadsAsXml()
        {
            StorageSpecification spec = localSpec("Local-" + Guid.NewGuid().ToString("N"));
            UpdaterWorkItem item = new UpdaterWorkItem(new IxtelinUpdate { Name = "Driver", Version = "1.2" }, UpdaterWorkAction.Install);
            item.SaveStorage(spec, "item.xml");
            // LoadObject returns object for the given Type, hence the cast. A missing file gives
            // null rather than an exception.
            UpdaterWorkItem loaded = (UpdaterWorkItem)IxtelinStorable.LoadObject(typeof(UpdaterWorkItem), spec, "item.xml");
            Assert.Equal("Driver", loaded.UpdateItem.Name);
            Assert.Equal(UpdaterWorkAction.Install, loaded.UpdateAction);
            Assert.Null(IxtelinStorable.LoadObject(typeof(UpdaterWorkItem), spec, "missing.xml"));
        }
    }
}
