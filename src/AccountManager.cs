/*
 * Keeps an in-memory list of user accounts stored as XML files in a shared, local-only folder, and
 * creates or refreshes an account after a login response. The constructor builds one
 * StorageSpecification, caches its folder name and loads every stored account before any other
 * call, so CreateAccount and FindAccount can rely on Accounts being filled. CreateAccount takes
 * the server ID and token from the response, reuses the matching account or allocates a new home
 * folder, saves the account file, and only then adds a new account to the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixtelin.Storage.QueryDevice;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    public sealed class AccountManager
    {
        /// <summary>
        /// Project folder under which every account file is stored; all accounts share it because
        /// the spec uses the all-users preference.
        /// </summary>
        internal static String _rootFolder = "Accounts";
        /// <summary>
        /// Prefix passed to home-folder allocation and, as "AM_*.xml", to enumeration, so loading
        /// finds the account files whose home-folder names carry this prefix.
        /// </summary>
        internal static String _rootPattern = "AM_";

        public List<IxtelinAccount> Accounts { get; set; }
        public StorageSpecification StorageSpec { get; set; }

        private static readonly Emily.Common.ILogger _logger = new Emily.Common.Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // INSTANCE DATA MEMBERS
        private String _homeFolderUserAccounts;

        /// <summary>
        /// AccountsManager constructor to maintain users home folders
        /// </summary>
        /// <param name="project">storage project</param>
        public AccountManager(Storage_Project project)
        {
            StorageSpec = new StorageSpecification
            {
                UserPreference = Storage_UserPreference.AllUsers,
                LoadPreference = Storage_LoadPreference.LocalOnly,
                SavePreference = Storage_SavePreference.LocalOnly,
                Project = project,
                ProjectFolder = _rootFolder
            };

            // Cached before loading so CreateAccount can hand the same parent folder to
            // AllocateUserFolder.
            _homeFolderUserAccounts = StorageSpec.FolderName;

            loadAllAccounts();

            var isAutoLogin = IxtelinLogins.AutoLoginEnabled;
        }

        // INSTANCE METHODS
        public void Shutdown()
        {
        }

        // INTERNAL METHODS
        internal IxtelinAccount FindAccount(String username)
        {
            var accountKey = username.Trim().ToLower();
            return Accounts.SingleOrDefault(p => p.UserName.Equals(accountKey));
        }

        internal IxtelinUser CreateAccount(LoginRequest request, XDocument copResponse, bool isOfflineMode)
        {
            // server side id and token received from successful cop login
            var data = from rec in copResponse.Descendants("User")
                       select new
                       {
                           // A missing ID or Token element casts to null and becomes an empty
                           // string, so each anonymous record has non-null fields.
                           id = (string)rec.Element("ID") ?? String.Empty,
                           token = (string)rec.Element("Token") ?? String.Empty
                       };

            // Only the first User element is used; with no User element this is null.
            var userInfo = data.FirstOrDefault();

            String serverID;
            String serverToken;

            if (userInfo == null)
            {
                // no server ID or token we offer emily limited services whether it is online or offline
                if (isOfflineMode)
                {
                    serverID = "offline-ID";
                    serverToken = "offline-TKN";
                }
                else
                {
                    // Online with no User element: no user is built and no account file is
                    // touched.
                    return null;
                }
            }
            else
            {
                serverID = userInfo.id;
                serverToken = userInfo.token;
            }

            // The user is built before the account lookup so a new account can copy its server ID
            // and token.
            var user = new IxtelinUser(request, serverID, serverToken, isOfflineMode);

            var account = this.FindAccount(request.Username);
            var isNewAccount = account == null;

            if (isNewAccount)
            {
                // Only a new account gets a freshly allocated home folder; an existing account
                // keeps its folder and stored values and is re-saved as they are.
                var homeFolder = Emily.Common.Singleton<MainStorage>.Instance.AllocateUserFolder(_homeFolderUserAccounts, _rootPattern);

                account = new IxtelinAccount(homeFolder, user);
            }

            // create save account location from last directory name in home folder path
            var accountFilename = Emily.Common.Util.LastDirectoryName(account.HomeFolder);

            // compose a xml file name for account with .xml extension
            var accountFile = String.Format("{0}.xml", accountFilename);

            // save to account list folder under current user folder
            account.SaveStorage(StorageSpec, accountFile);

            // The list is changed only after SaveStorage returns, so an exception while saving
            // leaves Accounts without the new entry.
            if (isNewAccount)
            {
                this.Accounts.Add(account);
            }

            user.UserAccount = account;

            return user;
        }

        /// <summary>
        /// Any exception while enumerating or loading drops every account loaded so far and deletes
        /// the whole accounts folder recursively, so the next save starts from an empty folder;
        /// errors during that delete are ignored.
        /// </summary>
        private void loadAllAccounts()
        {
            this.Accounts = new List<IxtelinAccount>();

            try
            {
                // enum account list first, fail first find if anything wrong
                var names = Emily.Common.Singleton<MainStorage>.Instance.EnumerateLocal(StorageSpec.FolderName, _rootPattern + "*.xml");

                foreach (var name in names)
                {
                    // name.Name is only the file name; the spec supplies the folder, so each
                    // stored file is read back through the same storage layer that wrote it.
                    var account = (IxtelinAccount)IxtelinStorable.LoadObject(typeof(IxtelinAccount), StorageSpec, name.Name);

                    _logger.Debug("Existing name={0}, folder={1}", account.UserName, account.HomeFolder);
                    this.Accounts.Add(account);
                }
            }
            catch (Exception e)
            {
                _logger.Debug(e, "Accounts folder corrupted");

                // accountlist folder got corrupted, reset and continue
                try
                {
                    // Reset first so Accounts ends empty rather than partly filled even if the
                    // folder delete below fails.
                    this.Accounts = new List<IxtelinAccount>();
                    
                    System.IO.Directory.Delete(StorageSpec.FolderName, true);
                }
                catch { }
            }

            // regardless, delete LastLogin.xml file (deprecated from 1.4)
            try
            {
                var loginFile = Path.Combine(this.StorageSpec.FolderName, "LastLogin.xml");

                if (File.Exists(loginFile))
                    File.Delete(loginFile);
            }
            catch { }
        }
    }
}
