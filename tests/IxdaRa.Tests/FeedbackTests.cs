/*
 * These tests check feedback posts sent to the server object, covering both their form fields and
 * the zip of logs, and check that log entries reach the configured log file. lastPost reads the
 * newest post under a lock on standIn.Cop. The first test builds its report through the static
 * SubmitFeedbackReport, while the second fills a Feedback object directly and calls SubmitReport.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Ixtelin.Stubs;
using Xunit;

namespace IxdaRa.Tests
{
    [Collection("storage")]
    public class FeedbackTests
    {
        private readonly StandIn standIn;
        private readonly IIxtelinStorage storage;

        public FeedbackTests(StandIn standIn)
        {
            this.standIn = standIn;
            storage = standIn.Storage;
        }

        private CopServer.FeedbackPost lastPost()
        {
            lock (standIn.Cop)
                return standIn.Cop.Feedbacks.Last();
        }

        [Fact]
        public void ReportWithLogsPostsFieldsAndZip()
        {
            standIn.SignIn();
            // A saved update work list is what the zip is expected to carry as the current and
            // previous UpdaterWorkList files.
            UpdaterWorkList.SaveInitial(new System.Collections.Generic.List<IxtelinUpdate> { new IxtelinUpdate { Name = "Driver", Version = "1.0" } });
            // The final true asks for logs, which makes the post carry the zip_log file.
            Feedback.SubmitFeedbackReport(Feedback.FeedbackProduct.Mel, Feedback.FeedbackCategory.FeatureRequest, "Title", "Details", true);

            CopServer.FeedbackPost post = lastPost();
            // The ID comes from the signed-in user, product Mel maps to "0070" and FeatureRequest
            // to "2", and an unset CPU type is sent as "--notdefined". The exact count of 18 fails
            // the test if a field is added or dropped.
            Assert.Equal(storage.CurrentUser.ServerID, post.Fields["ixtelin_id"]);
            Assert.Equal("127.0.0.1", post.Fields["server_ip"]);
            Assert.Equal("0070", post.Fields["product"]);
            Assert.Equal("2", post.Fields["category"]);
            Assert.Equal("Title", post.Fields["title"]);
            Assert.Equal("Details", post.Fields["description"]);
            Assert.Equal("--notdefined", post.Fields["cpu_type"]);
            Assert.Equal(18, post.Fields.Count);
            using (ZipArchive zip = new ZipArchive(new MemoryStream(post.Files["zip_log"])))
            {
                // Backslashes are turned into slashes so entry names compare the same whatever
                // separator the zip uses.
                string[] entries = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToArray();
                Assert.Contains("FeedbackLogs/" + Path.GetFileName(Log4netLogger.LogFileName()), entries);
                Assert.Contains("ProductUpdates/UpdaterWorkList.current.xml", entries);
                Assert.Contains("ProductUpdates/UpdaterWorkList.previous.xml", entries);
            }
        }

        [Fact]
        public void CallerFilledReportWithoutLogsSendsNoFile()
        {
            // Fields set by the caller are sent as given, product Heidi maps to "0020", and the
            // unset category goes out as "3". Without logs the post carries no files.
            Feedback feedback = new Feedback { IxtelinID = "preset-id", Title = "No logs", CPUType = "x64", Product = Feedback.FeedbackProduct.Heidi };
            Assert.Equal("Submit OK", feedback.SubmitReport());

            CopServer.FeedbackPost post = lastPost();
            Assert.Equal("preset-id", post.Fields["ixtelin_id"]);
            Assert.Equal("192.168.1.1", post.Fields["server_ip"]);
            Assert.Equal("0020", post.Fields["product"]);
            Assert.Equal("x64", post.Fields["cpu_type"]);
            Assert.Equal("3", post.Fields["category"]);
            Assert.Empty(post.Files);
        }

        [Fact]
        public void LogEntriesGoToTheConfiguredFile()
        {
            string file = Log4netLogger.LogFileName();
            Assert.EndsWith(Path.Combine("logs", "IxdaRa.log"), file);
            // A new GUID in the marker keeps an entry from an earlier run from matching.
            string marker = "entry {" + Guid.NewGuid().ToString("N") + "}";
            storage.WriteLogEntry(marker);
            // FileShare.ReadWrite lets the test read the file while the logger still holds it open
            // for writing, and the logged line carries the logger name before the message.
            using (StreamReader reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Contains("Ixtelin.Storage.MainStorage - " + marker, reader.ReadToEnd());
        }
    }
}
