using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

using Ixtelin.Emily.Common;


namespace Ixtelin.Storage.COPProtocol
{
    /// <summary>
    /// The COP protocol manager -
    /// The COP is the protocol used to connect between
    /// Cloud Storage endpoints and COP API server. There are two
    /// primary usage areas for COP, the onboarding process where
    /// the COP API serveris used to guide user on how to use 
    /// Cloud Storage. The second area where COP is used is for
    /// operating Cloud Storage.
    /// </summary>
    public class COPManager : Emily.Common.Singleton<COPManager>
    {
        #region Class Member Variables
        /// <summary>
        /// The internal timeout to cop action
        /// </summary>
        private Int32 __emilyTimeout;
        /// <summary>
        /// The COP command
        /// </summary>
        private Dictionary<COPEndPoint, string> __commands;
        /// <summary>
        /// The logger
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.
            MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The remove list
        /// </summary>
        private static string[] removeList = new string[]
            {
                "contactemail",
                "id",
                "loginid",
                "password",
                "phone",
                "phonetype",
	            "securityanswer",
                "securityquestion",
                "zipcode"
            };
        #endregion

        #region Methods
        #region COP GET, PUT, DELETE AND LIST SETTING
        public COPRequest GetGetSettingRequest(IxtelinUser user, GetSettingRequest request)
        {
            // Every request in this class uses POST. The operation is named by the mapped address
            // path, such as setting/get, not by the HTTP verb.
            COPRequest copRequest = new COPRequest(COPEndPoint.SettingGet, COPAction.POST);

            string productName = Emily.Common.Singleton<MainStorage>.Instance.Project.ToString();
            string version = string.Empty; 			//Version=string.Empty and we only said Name=Synapse

            // A get sends an empty Data element, whereas the list request omits Data entirely.
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User", new XElement("ID", user.ServerID),
                    new XElement("Token", user.ServerToken)),
                new XElement("Setting", new XElement("Name", request.Name), new XElement("Path", request.Path),
                    new XElement("Data", string.Empty)), new XElement("Product",
                    new XElement("Name", productName), new XElement("Version", version))));

            return copRequest;
        }

        public COPRequest GetPutSettingRequest(IxtelinUser user, PutSettingRequest request)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.SettingPut, COPAction.POST);

            string productName = Emily.Common.Singleton<MainStorage>.Instance.Project.ToString();
            string version = string.Empty; 			//Version=string.Empty and we only said Name=Synapse

            // Only the put request carries Encoding next to Data.
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User", new XElement("ID", user.ServerID),
                new XElement("Token", user.ServerToken)), new XElement("Setting", new XElement("Name", request.Name),
                new XElement("Path", request.Path), new XElement("Data", request.Data), new XElement("Encoding", request.Encoding)),
                new XElement("Product", new XElement("Name", productName),
                new XElement("Version", version))));

            return copRequest;
        }

        public COPRequest GetDeleteSettingRequest(IxtelinUser user, string path, string name)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.SettingDelete, COPAction.POST);

            string productName = Emily.Common.Singleton<MainStorage>.Instance.Project.ToString();
            string version = string.Empty; 			//Version=string.Empty and we only said Name=Synapse

            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User", new XElement("ID", user.ServerID),
                new XElement("Token", user.ServerToken)), new XElement("Setting", new XElement("Name", name),
                new XElement("Path", path), new XElement("Data", string.Empty)), new XElement("Product", new XElement("Name", productName),
                new XElement("Version", version))));

            return copRequest;
        }

        public COPRequest GetGetSettingListRequest(IxtelinUser user, string PathExpression, string NameExpression)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.SettingList, COPAction.POST);

            string productName = Emily.Common.Singleton<MainStorage>.Instance.Project.ToString();
            string version = string.Empty; 			//Version=string.Empty and we only said Name=Synapse

            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User", new XElement("ID", user.ServerID),
                   new XElement("Token", user.ServerToken)), new XElement("Setting", new XElement("Name", NameExpression),
                   new XElement("Path", PathExpression)), new XElement("Product", new XElement("Name", productName),
                   new XElement("Version", version))));

            return copRequest;
        }
        #endregion


        #region COP Register
        public COPRequest GetRegisterRequest(RegisterUserRequest request)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.Register, COPAction.POST);

            //Feth Locale with Language= [en|zh|ja|ko|th|vi...]
            string language = Emily.Common.CLocalization.getInstance().getLocaleRegisterCode();

            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                 new XElement("COP",
                   new XElement("User",
                       new XElement("ID", request.ID),
                       new XElement("Password1", request.Password1),
                       new XElement("Password2", request.Password2),
                       new XElement("Language", language))
                       )
                    );

            // Nickname is optional. It is appended after Language only when non-empty, so a blank
            // nickname sends no element.
            if (!string.IsNullOrEmpty(request.Nickname))
            {
                XElement userElement = copRequest.RequestData.Element("COP").Element("User");
                userElement.Add(new XElement("Nickname", request.Nickname));
            }

            return copRequest;
        }
        #endregion

        #region Device Info

        public COPRequest GetDeviceInfoRequest(IxtelinUser user, IxtelinDevice device, string serialNumber)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.DeviceInfoGet, COPAction.POST);
            //
            // Synapse Device to deal here
            //
            //    
            // Send PID
            //
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP",
                new XElement("User",
                                   new XElement("ID", user.ServerID),
                                   new XElement("Token", user.ServerToken)),
                new XElement("DeviceList", new XElement("Device", new XElement("PID", device.PID),
                new XElement("VID", device.VID),
                new XElement("SN", serialNumber)))));


            return copRequest;
        }

        #endregion

        #endregion

        #region Constructor
        internal COPManager()
        { }
        #endregion

        #region Property

        /// <summary>
        /// Initializes the server.
        /// </summary>
        /// <param name="emilyServer">The emily server.</param>
        /// <param name="emilyTimeout">The emily timeout.</param>
        public void InitializeServer(string emilyServer, Int32 emilyTimeout)
        {
            //
            // Get Stored settings
            //
            string storedEmilyServer = StorageSettings.Default.EmilyServer;
            // The larger of the stored and the passed timeout wins, so a caller can raise the
            // timeout but never lower it. For example, a stored 10000 and a passed 5000 give
            // 10000.
            Int32 storedEmilyTimeout = StorageSettings.Default.EmilyTimeout;

            //
            // Set emily timeout
            //
            __emilyTimeout = Math.Max(storedEmilyTimeout, emilyTimeout);


            //
            // Dump emily server if necessary
            //

            if (string.IsNullOrEmpty(emilyServer))
            {
                // Only the stored setting replaces a null or empty argument. That setting must
                // then be non-null, because the slash check below calls EndsWith on it.
                emilyServer = storedEmilyServer;
            }

            //
            // Make sure emily server ends with a slash
            //
            if (emilyServer.EndsWith("/") == false)
            {
                // Every address below is this base plus a relative path. A base ending in "/1"
                // gains the slash, so Login resolves to ".../1/login/get" and not
                // ".../1login/get".
                emilyServer = emilyServer + "/";
            }
            //
            // Initialize dictionary
            //
            __commands = new Dictionary<COPEndPoint, string>();
            //
            // Login, Lougout, Register Product
            //
            #region DIC

            __commands.Add(COPEndPoint.Login, emilyServer + "login/get");
            // Each endpoint may be added only once, since Dictionary.Add throws on a duplicate
            // key. Calling InitializeServer again builds a fresh dictionary, so repeated calls
            // replace the map instead of colliding.
            __commands.Add(COPEndPoint.Logout, emilyServer + "login/delete");
            __commands.Add(COPEndPoint.Register, emilyServer + "user/put");
            __commands.Add(COPEndPoint.ChangePassword, emilyServer + "user/post");
            //
            // Product Calls
            //
            __commands.Add(COPEndPoint.UserInfoGet, emilyServer + "user/get");
            // This is the same address as ChangePassword. Only the request body differs.
            __commands.Add(COPEndPoint.UserInfoPut, emilyServer + "user/post");
            __commands.Add(COPEndPoint.SyncGet, emilyServer + "sync/get");
            __commands.Add(COPEndPoint.ProductGet, emilyServer + "product/get");
            __commands.Add(COPEndPoint.DeviceInfoGet, emilyServer + "deviceinfo/get");
            __commands.Add(COPEndPoint.DevicePluginGet, emilyServer + "deviceplugin/get");
            __commands.Add(COPEndPoint.DevicePluginDelete, emilyServer + "deviceplugin/delete");
            //
            // Setting calls
            //
            __commands.Add(COPEndPoint.SettingPut, emilyServer + "setting/put");
            __commands.Add(COPEndPoint.SettingGet, emilyServer + "setting/get");
            __commands.Add(COPEndPoint.SettingDelete, emilyServer + "setting/delete");
            __commands.Add(COPEndPoint.SettingList, emilyServer + "settingslist/get");
            #endregion

        }

        /// <summary>
        /// Gets the emily timeout.
        /// </summary>
        /// <value>
        /// The emily timeout.
        /// </value>
        public Int32 EmilyTimeout
        {
            get
            {
                // Stays 0 until InitializeServer runs. Unlike the indexer, this getter does not
                // trigger lazy initialization.
                return __emilyTimeout;
            }
        }

        /// <summary>
        /// Gets the <see cref="System.String" /> with the specified cop command.
        /// </summary>
        /// <value>
        /// The <see cref="System.String" />.
        /// </value>
        public string this[COPEndPoint copCommand]
        {
            get
            {
                // Initializes lazily from stored settings if InitializeServer has not run yet. The
                // timeout then equals the stored value, since the larger of stored and stored is
                // stored.
                if (__commands == null)
                {
                    //
                    // Get Stored settings
                    //
                    string emilyServer = StorageSettings.Default.EmilyServer;
                    Int32 emilyTimeout = StorageSettings.Default.EmilyTimeout;

                    InitializeServer(emilyServer, emilyTimeout);
                }
                if (__commands.ContainsKey(copCommand))
                {
                    return __commands[copCommand];
                }
                else
                {
                    // An endpoint missing from the map yields an empty string, not an exception.
                    return string.Empty;
                }
            }
        }

        #endregion

        /// <summary>
        /// Gets the logout request
        /// </summary>
        /// <returns>logout request</returns>
        public COPRequest GetLogoutRequest(IxtelinUser user)
        {
            COPRequest copRequest = new COPRequest(
                COPEndPoint.Logout,
                COPAction.POST);

            // A null ServerID or ServerToken produces an empty element rather than an exception,
            // because XElement ignores null content.
            copRequest.RequestData = new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User",
                new XElement("ID", user.ServerID),
                new XElement("Token", user.ServerToken))));

            return copRequest;
        }
        /// <summary>
        /// Gets the sync request
        /// </summary>
        /// <returns></returns>
        public COPRequest GetSyncRequest(IxtelinPlatform platform, IxtelinDevice device)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.SyncGet, COPAction.POST);

            // ModuleList is always sent empty, and no User element is included, so this request
            // carries no ID or Token.
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("Platform", new XElement("OS", platform.OS), new XElement("Locale",
                platform.Locale)), new XElement("DeviceList", new XElement("Device", new XElement("PID", device.PID),
                new XElement("VID", device.VID), new XElement("ModuleList")))));

            return copRequest;
        }

        /// <summary>
        /// Gets the COP request to log the user in
        /// </summary>
        /// <returns></returns>
        public COPRequest GetLoginRequest(LoginRequest request)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.Login, COPAction.POST);

            // Login sends no Token, only the username as ID together with the password.
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User", new XElement("ID", request.Username),
                new XElement("Password", request.Password))));

            return copRequest;
        }
        /// <summary>
        /// Gets the change password request
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        public COPRequest GetChangePasswordRequest(ChangePasswordRequest request)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.ChangePassword, COPAction.POST);

            // OldPassword goes into Password, while NewPassword1 and NewPassword2 go into
            // Password1 and Password2. ID and Token come from the request, not from an IxtelinUser.
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User", new XElement("ID", request.ID),
                new XElement("Token", request.Token), new XElement("Password", request.OldPassword),
                new XElement("Password1", request.NewPassword1), new XElement("Password2", request.NewPassword2))));

            return copRequest;
        }

        /// <summary>
        /// Builds a plug or unplug request.
        /// </summary>
        /// <param name="endPoint">The end point.</param>
        /// <param name="user">The user.</param>
        /// <param name="pluginList">The plugin list.</param>
        /// <returns></returns>
        private COPRequest plugUnplug(COPEndPoint endPoint, IxtelinUser user, List<IxtelinPlugin> pluginList)
        {
            // Plug and unplug share this body. Only the endpoint, and so the address, differs.
            COPRequest copRequest = new COPRequest(endPoint, COPAction.POST);
            //
            // Synapse Device to deal here
            //
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                   new XElement("COP", new XElement("User",
                       new XElement("ID", user.ServerID),
                       new XElement("Token", user.ServerToken)),
                   new XElement("DeviceList")));

            // Devices are appended to the element inside the document being sent, so it is looked
            // up after the document is built.
            XElement deviceList = copRequest.RequestData.Element("COP").Element("DeviceList");

            // An empty list still sends an empty DeviceList element. A null list throws here.
            foreach (IxtelinPlugin plugin in pluginList)
            {
                XElement deviceElement = new XElement("Device",
                    new XElement("PID", plugin.PID),
                    new XElement("VID", plugin.VID),
                    new XElement("SN", plugin.SerialNumber));

                deviceList.Add(deviceElement);
            }
            return copRequest;
        }

        /// <summary>
        /// Gets the device plugin request.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="pluginList">The plugin list.</param>
        /// <returns></returns>
        public COPRequest GetDevicePluginRequest(IxtelinUser user, List<IxtelinPlugin> pluginList)
        {
            // Maps to the deviceplugin/get address.
            return plugUnplug(COPEndPoint.DevicePluginGet, user, pluginList);
        }

        /// <summary>
        /// Gets the device unplug request.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="pluginList">The plugin list.</param>
        /// <returns></returns>
        public COPRequest GetDeviceUnplugRequest(IxtelinUser user, List<IxtelinPlugin> pluginList)
        {
            // Maps to the deviceplugin/delete address.
            return plugUnplug(COPEndPoint.DevicePluginDelete, user, pluginList);
        }

        /// <summary>
        /// Gets the user information request
        /// </summary>
        /// <returns></returns>
        public COPRequest GetUserInfoRequest(IxtelinUser currentUser)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.UserInfoGet, COPAction.POST);
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User",
                new XElement("ID", currentUser.ServerID),
                new XElement("Token", currentUser.ServerToken))));

            return copRequest;
        }

        /// <summary>
        /// Puts the user information request.
        /// </summary>
        /// <param name="currentUser">The current user.</param>
        /// <param name="userInfoData">The user info data.</param>
        /// <returns></returns>
        public COPRequest PutUserInfoRequest(IxtelinUser currentUser, XDocument userInfoData)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.UserInfoPut, COPAction.POST);
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User",
                new XElement("ID", currentUser.ServerID),
                new XElement("Token", currentUser.ServerToken))));

            XElement userElement = copRequest.RequestData.Element("COP").Element("User");
            // Descendants matches User elements at any depth, so the children of several User
            // elements are all merged into this one.
            foreach (XElement child in userInfoData.Descendants("User").Elements())
            {
                string userElementName = child.Name.LocalName.ToLowerInvariant();
                // Names are lowercased before the lookup, so removeList entries must stay
                // lowercase. For example, "ZipCode" and "ZIPCODE" are both dropped. Filtering "id"
                // keeps the ID taken from currentUser as the only ID.
                if (!removeList.Contains(userElementName))
                {
                    // Add clones an element that already has a parent, so userInfoData itself is
                    // left unchanged.
                    userElement.Add(child);
                }
            }
            return copRequest;
        }

        /// <summary>
        /// Puts the user information request.
        /// </summary>
        /// <param name="currentUser">The current user.</param>
        /// <param name="userInfoData">The user info data.</param>
        /// <returns></returns>
        public COPRequest PutUserInfoRequest(IxtelinUser currentUser, NameValueCollection userInfoData)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.UserInfoPut, COPAction.POST);
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("User",
                new XElement("ID", currentUser.ServerID),
                new XElement("Token", currentUser.ServerToken))));

            XElement userElement = copRequest.RequestData.Element("COP").Element("User");
            foreach (string key in userInfoData.AllKeys)
            {
                // Same case-insensitive filter as the XDocument overload.
                if (!removeList.Contains(key.ToLowerInvariant()))
                {
                    // For a key with several values, the indexer returns them joined by commas.
                    // For example, "a" and "b" become "a,b".
                    string value = userInfoData[key];
                    // The key becomes the element name, so it must be a valid XML name or the
                    // XElement constructor throws.
                    userElement.Add(new XElement(key, value));
                }
            }
            return copRequest;
        }

        /// <summary>
        /// Gets the product request.
        ///  You can only request the product of the HID device that you are currently interested in!
        ///  We not allowed to get all product list
        /// </summary>
        /// <returns></returns>
        public COPRequest GetProductRequest(IxtelinPlatform platform, string productName)
        {
            COPRequest copRequest = new COPRequest(COPEndPoint.ProductGet, COPAction.POST);

            // The product Version is always sent empty here.
            copRequest.RequestData = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP", new XElement("Platform",
                    new XElement("OS", platform.OS), new XElement("Locale",
                platform.Locale)), new XElement("Product", new XElement("Name", productName),
                  new XElement("Version", string.Empty))));

            return copRequest;

        }
    }
}
