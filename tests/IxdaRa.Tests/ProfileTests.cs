/*
 * Exercises the server-backed profile calls of IIxtelinStorage against the Cop server run by the
 * StandIn fixture: user info fields, avatar images, device codes and plug records. Each test that
 * needs an account calls SignIn first, which registers a new random user, so profile and plug data
 * from other tests is kept apart. The assertions check both what the library returns and what the
 * Cop server holds, read back through standIn.Cop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml.Linq;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;
using Xunit;

namespace IxdaRa.Tests
{
    [Collection("storage")]
    public class ProfileTests
    {
        private readonly StandIn standIn;
        private readonly IIxtelinStorage storage;

        public ProfileTests(StandIn standIn)
        {
            this.standIn = standIn;
            storage = standIn.Storage;
        }

        [Fact]
        public void ProfileFieldsSavedAndReadBackWithoutPrivateFields()
        {
            string email = standIn.SignIn();
            NameValueCollection fields = new NameValueCollection { { "FirstName", "Ada" }, { "Phone", "555" } };
            Assert.Equal(UserInfoStatus.Success, storage.PutUserInfo(fields).Status);
            XDocument more = new XDocument(new XElement("User", new XElement("City", "Oslo"), new XElement("ZipCode", "0150"), new XElement("LoginID", "x")));
            Assert.Equal(UserInfoStatus.Success, storage.PutUserInfo(more).Status);

            Dictionary<string, string> kept = standIn.Cop.FindUser(email).Profile;
            // Only City and FirstName are kept. Phone, ZipCode and LoginID were sent but are
            // dropped, and FirstName survives the second PutUserInfo, so the second call merged
            // into the profile instead of replacing it.
            Assert.Equal(new[] { "City", "FirstName" }, new SortedSet<string>(kept.Keys));

            // The collection is pre-filled with a stale key to show that GetUserInfo clears it
            // before filling it.
            NameValueCollection read = new NameValueCollection { { "stale", "value" } };
            Assert.Equal(UserInfoStatus.Success, storage.GetUserInfo(read).Status);
            Assert.Equal("Ada", read["FirstName"]);
            Assert.Null(read["stale"]);
            Assert.Equal("Oslo", storage.GetUserInfo().UserInfoData.Root.Element("City").Value);

            // Once the tokens expire, the read fails with Undefined and reports 4001 among its
            // error codes. It also leaves the collection empty rather than holding the earlier
            // values.
            standIn.Cop.ExpireTokens();
            UserInfoResponse refused = storage.GetUserInfo(read);
            Assert.Equal(UserInfoStatus.Undefined, refused.Status);
            Assert.Contains("4001", refused.ErrorCodes);
            Assert.Empty(read);
        }

        [Fact]
        public void AvatarStoredAndReadBackAsImage()
        {
            standIn.SignIn();
            string file = Path.Combine(standIn.DataFolder, "avatar.png");
            // A 5x3 PNG with one red pixel lets the read-back check that both the size and the
            // pixel data survive the round trip.
            using (Bitmap bitmap = new Bitmap(5, 3))
            {
                bitmap.SetPixel(1, 1, Color.Red);
                bitmap.Save(file, ImageFormat.Png);
            }
            Assert.Equal(UserInfoStatus.Success, storage.PutAvatar(file).Status);
            Image image;
            Assert.Equal(UserInfoStatus.Success, storage.GetAvatar(out image).Status);
            Assert.Equal(new Size(5, 3), image.Size);
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)image).GetPixel(1, 1).ToArgb());

            string notImage = Path.Combine(standIn.DataFolder, "avatar.txt");
            File.WriteAllText(notImage, "not an image");
            // A file holding text is refused as InvalidData instead of being stored.
            Assert.Equal(UserInfoStatus.InvalidData, storage.PutAvatar(notImage).Status);
        }

        [Fact]
        public void DeviceInfoIsTheCodeTheServerHolds()
        {
            // DataFolder is the folder handed to the Cop server at start. VID and PID are written
            // in decimal: 0x1532 is 5426 and 0x43 is 67.
            File.WriteAllText(Path.Combine(standIn.DataFolder, "deviceinfo.xml"),
                "<Devices><Device VID=\"5426\" PID=\"67\" SN=\"PM1234\" Code=\"GOLD-7\"/></Devices>");
            string info;
            // Before sign-in the lookup returns false. Once signed in, an unknown serial still
            // returns true, with an empty code.
            Assert.False(storage.GetDeviceInfo(0x1532, 0x43, "PM1234", out info));
            standIn.SignIn();
            Assert.True(storage.GetDeviceInfo(0x1532, 0x43, "PM1234", out info));
            Assert.Equal("GOLD-7", info);
            Assert.True(storage.GetDeviceInfo(0x1532, 0x43, "OTHER", out info));
            Assert.Equal(string.Empty, info);
        }

        [Fact]
        public void PlugAndUnplugRecordedOnServer()
        {
            string email = standIn.SignIn();
            IxtelinPlugin mouse = new IxtelinPlugin(0x1532, 0x43) { SerialNumber = "PM1" };
            IxtelinPlugin pad = new IxtelinPlugin(0x1532, 0x0C02) { SerialNumber = "PD2" };
            storage.RegisterPlugin(new List<IxtelinPlugin> { mouse, pad });
            // The server keeps one vendor/product/serial entry per device in decimal, in
            // registration order, so 0x0C02 appears as 3074. Unplugging removes only the matching
            // entry.
            Assert.Equal(new[] { "5426/67/PM1", "5426/3074/PD2" }, standIn.Cop.Plugged[email]);
            storage.RegisterUnPlug(new List<IxtelinPlugin> { mouse });
            Assert.Equal(new[] { "5426/3074/PD2" }, standIn.Cop.Plugged[email]);
        }
    }
}
