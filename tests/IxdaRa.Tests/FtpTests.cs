/*
 * These tests start a Python FTP server script over a data folder holding two manifests, then read
 * the manifests through MainStorage. The constructor writes the manifests with UpdateTests.Module,
 * finds the script by walking up from the base directory, starts it, and waits up to about five
 * seconds for port 21 to accept connections. xUnit disposes each instance after its test, and
 * Dispose stops the server so the next test can start its own.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace IxdaRa.Tests
{
    /// <summary>
    /// Reads manifests from the FTP-over-TLS stand-in (stubs/ftp), which stubs/ftp/setup.sh sets up
    /// for updates.example.
    /// </summary>
    [Collection("storage")]
    public class FtpTests : IDisposable
    {
        private readonly MainStorage main = Singleton<MainStorage>.Instance;
        private readonly Process server;

        public FtpTests(StandIn standIn)
        {
            string folder = Path.Combine(standIn.DataFolder, "ftp");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Synapse Manifest.xml"), "<Manifest><ModuleList>" +
                UpdateTests.Module("Common Configurator", "2.0", "Application", "setup.exe") + UpdateTests.Module("Common Driver", "2.0", "Driver", "driver.exe") + "</ModuleList></Manifest>");
            // The device manifest is named with the ids in decimal, 5426 and 67 for 0x1532 and
            // 0x43, which is how the device lookup below finds it.
            File.WriteAllText(Path.Combine(folder, "Device Manifest_5426_67.xml"), "<Manifest><ModuleList>" +
                UpdateTests.Module("Mouse Firmware", "1.6", "Firmware", "fw.bin") + "</ModuleList></Manifest>");

            string script = AppDomain.CurrentDomain.BaseDirectory;
            // TrimEnd('/') makes GetDirectoryName return the parent folder; with a trailing slash
            // it would only drop the slash and return the same folder.
            while (!File.Exists(Path.Combine(script, "stubs", "ftp", "ftpserver.py")))
                script = Path.GetDirectoryName(script.TrimEnd('/'));
            server = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format("\"{0}\" \"{1}\"", Path.Combine(script, "stubs", "ftp", "ftpserver.py"), folder)) { UseShellExecute = false });
            // There are up to 50 tries 100 ms apart, and the loop stops at the first connection
            // that succeeds.
            for (int i = 0; i < 50; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", 21))
                        break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waiting for the process to exit frees port 21 before the next test's server starts.
            server.Kill();
            server.WaitForExit();
        }

        [Fact]
        public void ManifestsReadOverFtpWithTls()
        {
            Assert.Equal("Common Configurator", main.GetManifest("Synapse Manifest.xml").Descendants("Name").First().Value);
            // Updates can be listed by manifest name or by device, and a missing manifest gives a
            // document with no root and an empty update list.
            Assert.Equal(new[] { "Common Configurator", "Common Driver" }, main.GetFTPUpdates("Synapse").Select(u => u.Name));
            Assert.Equal("1.6", main.GetFTPUpdates(new IxtelinDevice(0x1532, 0x43)).Single().Version);
            Assert.Null(main.GetManifest("Missing Manifest.xml").Root);
            Assert.Empty(main.GetFTPUpdates("Missing"));

            // The FTP account comes from the settings.
            StandIn.Settings["FtpPassword"] = "not-the-password";
            try
            {
                // With a wrong FTP password, reading fails and gives a document with no root.
                Assert.Null(main.GetManifest("Synapse Manifest.xml").Root);
            }
            finally
            {
                // The password is restored in finally so later tests connect normally.
                StandIn.Settings["FtpPassword"] = StandIn.Settings.Properties["FtpPassword"].DefaultValue;
            }
        }
    }
}
