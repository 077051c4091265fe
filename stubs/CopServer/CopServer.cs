// Stand-in for the COP cloud account service that COPManager addresses, and for the feedback form
// address. It is not the real service: a small HttpListener on a loopback prefix that keeps users,
// tokens, profiles, avatars, settings and plugged devices in memory, and answers product/get,
// sync/get and deviceinfo/get from a data folder given at start. Sign-in is a plain stand-in.
//
// Start: CopServer.exe http://127.0.0.1:PORT/ DATAFOLDER   (Ctrl+C stops it)
// The library's base address is then http://127.0.0.1:PORT/1/ and the feedback form
// http://127.0.0.1:PORT/feedback.
//
// Data folder:
//   product/NAME/*.xml         manifests listed by product/get for product NAME
//   device/VID_PID/*.xml       manifests listed by sync/get for that device (decimal VID and PID)
//   deviceinfo.xml             <Devices><Device VID="" PID="" SN="" Code=""/></Devices>
//   any other file             served under files/; in .xml files "$SERVER/" becomes the address
//                              of the stand-in, so manifests can name files it serves
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace Ixtelin.Stubs
{
    public class CopServer
    {
        public class User
        {
            public string Email;
            public string Password;
            public string ServerID;
            public string Token;
            public Dictionary<string, string> Profile = new Dictionary<string, string>();
            public byte[] Avatar;
        }

        public class Setting
        {
            public string Path;
            public string Name;
            public string Data;
            public int Encoding;
            public long Timestamp;
            public string DataID;
        }

        public class FeedbackPost
        {
            public NameValueCollection Fields = new NameValueCollection();
            public Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        }

        public const string InvalidToken = "4001";
        public const string InvalidLogin = "4002";
        public const string MissingData = "4101";
        public const string PasswordMismatch = "4102";
        public const string UserExists = "4103";
        public const string WrongPassword = "4104";
        public const string SettingNotFound = "4116";

        public readonly List<User> Users = new List<User>();
        public readonly List<Setting> Settings = new List<Setting>();
        public readonly Dictionary<string, List<string>> Plugged = new Dictionary<string, List<string>>();
        public readonly List<FeedbackPost> Feedbacks = new List<FeedbackPost>();
        public readonly List<string> Requests = new List<string>();
        public string Prefix { get; private set; }
        public string DataFolder { get; private set; }

        private HttpListener listener;
        private int nextID = 1000;

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: CopServer.exe http://127.0.0.1:PORT/ [DATAFOLDER]");
                return;
            }
            CopServer server = new CopServer();
            server.Start(args[0], args.Length > 1 ? args[1] : ".");
            Console.WriteLine("COP stand-in listening on {0}1/ (feedback: {0}feedback)", server.Prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix, string dataFolder)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            DataFolder = Path.GetFullPath(dataFolder);
            listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            Thread thread = new Thread(listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        public User FindUser(string email)
        {
            lock (this)
                return Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Drops every token, as a server does when its sessions expire.</summary>
        public void ExpireTokens()
        {
            lock (this)
                foreach (User u in Users)
                    u.Token = null;
        }

        private void listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => serve(context));
            }
        }

        private void serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath.Substring(new Uri(Prefix).AbsolutePath.Length);
            byte[] reply;
            string contentType = "application/xml";
            try
            {
                lock (this)
                    Requests.Add(path);
                if (path.StartsWith("data/") || path.StartsWith("avatar/") || path.StartsWith("files/"))
                {
                    reply = getFile(path);
                    contentType = "application/octet-stream";
                }
                else if (path == "feedback")
                {
                    reply = Encoding.UTF8.GetBytes(feedback(context.Request));
                    contentType = "text/plain";
                }
                else
                {
                    XDocument request = XDocument.Load(context.Request.InputStream);
                    XElement answer;
                    lock (this)
                        answer = cop(path.StartsWith("1/") ? path.Substring(2) : path, request.Root);
                    reply = answer == null ? null : Encoding.UTF8.GetBytes(new XDocument(answer).ToString());
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: {1}", path, ex.Message);
                reply = null;
            }
            if (reply == null)
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = reply.Length;
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
        }

        #region COP calls
        private XElement cop(string call, XElement request)
        {
            XElement user = request.Element("User");
            switch (call)
            {
                case "login/get":
                {
                    User u = FindUser((string)user.Element("ID"));
                    if (u == null || u.Password != (string)user.Element("Password"))
                        return fail(InvalidLogin);
                    u.Token = Guid.NewGuid().ToString("N");
                    return ok(new XElement("User", new XElement("ID", u.ServerID), new XElement("Token", u.Token)));
                }
                case "user/put":
                {
                    string id = (string)user.Element("ID");
                    string password1 = (string)user.Element("Password1");
                    if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(password1))
                        return fail(MissingData);
                    if (password1 != (string)user.Element("Password2"))
                        return fail(PasswordMismatch);
                    if (FindUser(id) != null)
                        return fail(UserExists);
                    User u = new User { Email = id, Password = password1, ServerID = (nextID++).ToString() };
                    if (user.Element("Nickname") != null)
                        u.Profile["Nickname"] = (string)user.Element("Nickname");
                    Users.Add(u);
                    return ok();
                }
            }

            if (call == "product/get")
                return ok(product((string)request.Element("Product").Element("Name")));
            if (call == "sync/get")
                return ok(device(request.Element("DeviceList").Element("Device")));

            User current = Users.FirstOrDefault(u => u.ServerID == (string)user.Element("ID") && u.Token != null && u.Token == (string)user.Element("Token"));
            if (current == null)
                return fail(InvalidToken);

            switch (call)
            {
                case "login/delete":
                    current.Token = null;
                    return ok();
                case "user/get":
                    return ok(new XElement("User", current.Profile.Select(p => new XElement(p.Key, p.Value)),
                        current.Avatar == null ? null : new XElement("Avatar", Prefix + "avatar/" + current.ServerID)));
                case "user/post":
                    if (user.Element("Password1") != null)
                    {
                        if (current.Password != (string)user.Element("Password"))
                            return fail(WrongPassword);
                        if (string.IsNullOrEmpty((string)user.Element("Password1")) || (string)user.Element("Password1") != (string)user.Element("Password2"))
                            return fail(PasswordMismatch);
                        current.Password = (string)user.Element("Password1");
                        return ok();
                    }
                    foreach (XElement field in user.Elements().Where(e => e.Name != "ID" && e.Name != "Token"))
                    {
                        if (field.Name == "Avatar")
                            current.Avatar = Convert.FromBase64String(field.Value);
                        else
                            current.Profile[field.Name.LocalName] = field.Value;
                    }
                    return ok();
                case "setting/put":
                {
                    XElement s = request.Element("Setting");
                    Setting setting = findSetting(current, (string)s.Element("Path"), (string)s.Element("Name"));
                    if (setting == null)
                    {
                        setting = new Setting { Path = current.ServerID + "|" + (string)s.Element("Path"), Name = (string)s.Element("Name") };
                        Settings.Add(setting);
                    }
                    setting.Data = (string)s.Element("Data") ?? string.Empty;
                    setting.Encoding = (int?)s.Element("Encoding") ?? 0;
                    setting.Timestamp = now();
                    setting.DataID = Guid.NewGuid().ToString("N");
                    return ok(settingElement(setting));
                }
                case "setting/get":
                case "setting/delete":
                {
                    XElement s = request.Element("Setting");
                    Setting setting = findSetting(current, (string)s.Element("Path"), (string)s.Element("Name"));
                    if (setting == null)
                        return fail(SettingNotFound);
                    if (call == "setting/delete")
                    {
                        Settings.Remove(setting);
                        return ok();
                    }
                    return ok(settingElement(setting));
                }
                case "settingslist/get":
                {
                    XElement s = request.Element("Setting");
                    Regex path = wildcard(current.ServerID + "|" + (string)s.Element("Path"));
                    string name = (string)s.Element("Name");
                    Regex names = string.IsNullOrEmpty(name) ? wildcard("%") : wildcard(name);
                    return ok(new XElement("SettingsList", Settings
                        .Where(p => path.IsMatch(p.Path) && names.IsMatch(p.Name))
                        .Select(settingElement)));
                }
                case "deviceinfo/get":
                {
                    XElement d = request.Element("DeviceList").Element("Device");
                    string file = Path.Combine(DataFolder, "deviceinfo.xml");
                    XElement known = !File.Exists(file) ? null : XDocument.Load(file).Root.Elements("Device").FirstOrDefault(e =>
                        (string)e.Attribute("VID") == (string)d.Element("VID") && (string)e.Attribute("PID") == (string)d.Element("PID")
                        && (string)e.Attribute("SN") == (string)d.Element("SN"));
                    return ok(new XElement("DeviceList", new XElement("Device",
                        new XElement("Data", new XElement("Code", known == null ? string.Empty : (string)known.Attribute("Code"))))));
                }
                case "deviceplugin/get":
                case "deviceplugin/delete":
                {
                    List<string> plugged;
                    if (!Plugged.TryGetValue(current.Email, out plugged))
                        Plugged[current.Email] = plugged = new List<string>();
                    foreach (XElement d in request.Element("DeviceList").Elements("Device"))
                    {
                        string key = string.Format("{0}/{1}/{2}", (string)d.Element("VID"), (string)d.Element("PID"), (string)d.Element("SN"));
                        plugged.Remove(key);
                        if (call == "deviceplugin/get")
                            plugged.Add(key);
                    }
                    return ok();
                }
            }
            return null;
        }

        private Setting findSetting(User user, string path, string name)
        {
            string key = user.ServerID + "|" + path;
            return Settings.FirstOrDefault(s => string.Equals(s.Path, key, StringComparison.OrdinalIgnoreCase)
                && string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private XElement settingElement(Setting setting)
        {
            return new XElement("Setting",
                new XElement("Path", setting.Path.Substring(setting.Path.IndexOf('|') + 1)),
                new XElement("Name", setting.Name),
                new XElement("Data", string.IsNullOrEmpty(setting.Data) ? string.Empty : Prefix + "data/" + setting.DataID),
                new XElement("Encoding", setting.Encoding),
                new XElement("UpdateTimestamp", setting.Timestamp),
                new XElement("SaveTimestamp", setting.Timestamp));
        }

        private static Regex wildcard(string pattern)
        {
            return new Regex("^" + Regex.Escape(pattern).Replace("%", ".*") + "$", RegexOptions.IgnoreCase);
        }

        private XElement product(string name)
        {
            return new XElement("Product", new XElement("Name", name), new XElement("Version", string.Empty),
                new XElement("ModuleList", manifests(Path.Combine("product", name))));
        }

        private XElement device(XElement device)
        {
            string vid = (string)device.Element("VID"), pid = (string)device.Element("PID");
            return new XElement("DeviceList", new XElement("Device", new XElement("PID", pid), new XElement("VID", vid),
                new XElement("ModuleList", manifests(Path.Combine("device", vid + "_" + pid)))));
        }

        private IEnumerable<XElement> manifests(string folder)
        {
            string full = Path.Combine(DataFolder, folder);
            if (!Directory.Exists(full))
                return new XElement[0];
            return Directory.GetFiles(full, "*.xml").OrderBy(f => f).Select(f => new XElement("Module",
                new XElement("DownloadURL", Prefix + "files/" + folder.Replace('\\', '/') + "/" + Path.GetFileName(f))));
        }
        #endregion

        #region replies
        private static long now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        private static XElement ok(params object[] content)
        {
            return reply(0, "OK", new string[0], content);
        }

        private static XElement fail(params string[] codes)
        {
            return reply(-1, "Request failed", codes, new object[0]);
        }

        private static XElement reply(int errno, string message, string[] codes, object[] content)
        {
            return new XElement("COP",
                new XElement("Status", new XElement("Errno", errno), new XElement("Message", message)),
                new XElement("RequestStatus", new XElement("Errno", errno), new XElement("Message", message),
                    new XElement("Timestamp", now()), new XElement("Server", "127.0.0.1"),
                    new XElement("ErrorList", codes.Select(c => new XElement("Error", new XElement("ErrorCode", c))))),
                content);
        }
        #endregion

        #region files and forms
        private byte[] getFile(string path)
        {
            lock (this)
            {
                if (path.StartsWith("data/"))
                {
                    Setting setting = Settings.FirstOrDefault(s => "data/" + s.DataID == path);
                    return setting == null ? null : Encoding.ASCII.GetBytes(setting.Data);
                }
                if (path.StartsWith("avatar/"))
                {
                    User user = Users.FirstOrDefault(u => "avatar/" + u.ServerID == path);
                    return user == null ? null : user.Avatar;
                }
            }
            string full = Path.GetFullPath(Path.Combine(DataFolder, Uri.UnescapeDataString(path.Substring("files/".Length))));
            if (!full.StartsWith(DataFolder + Path.DirectorySeparatorChar) || !File.Exists(full))
                return null;
            if (full.EndsWith(".xml"))
                return Encoding.UTF8.GetBytes(File.ReadAllText(full).Replace("$SERVER/", Prefix));
            return File.ReadAllBytes(full);
        }

        private string feedback(HttpListenerRequest request)
        {
            byte[] body;
            using (MemoryStream memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                body = memory.ToArray();
            }
            string boundary = "--" + request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            FeedbackPost post = new FeedbackPost();
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(body);
            foreach (string part in text.Split(new[] { boundary }, StringSplitOptions.None))
            {
                int split = part.IndexOf("\r\n\r\n");
                if (split < 0)
                    continue;
                string head = part.Substring(0, split);
                string value = part.Substring(split + 4, part.Length - split - 6);
                string name = Regex.Match(head, "name=\"([^\"]*)\"").Groups[1].Value;
                if (head.Contains("filename="))
                    post.Files[name] = Encoding.GetEncoding("ISO-8859-1").GetBytes(value);
                else
                    post.Fields.Add(name, Encoding.UTF8.GetString(Encoding.GetEncoding("ISO-8859-1").GetBytes(value)));
            }
            lock (this)
                Feedbacks.Add(post);
            Console.WriteLine("feedback: {0} fields, {1} files", post.Fields.Count, post.Files.Count);
            return "OK";
        }
        #endregion
    }
}
