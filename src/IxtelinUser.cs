/*
 * Models the logged-in user and the locally saved login. IxtelinUser is built from a LoginRequest
 * plus the server's ID and token, and keeps the email trimmed and lowercased. Its ChangePassword
 * sends a request through the MainStorage singleton and, on success, refreshes the stored login
 * through IxtelinLogins. SavedCredentials is a DataContract record holding a lowercased user name
 * and the IxtelinCrypto.Encrypt output of "account||password". GetPassword reverses that,
 * LoadCredentials fetches the last login, and SaveCredentials hands the recovered plain password
 * back to IxtelinLogins.
 */
using System;
using System.Collections.Generic;
using Ixtelin.Emily.Common;
using System.Reflection;
using System.Runtime.Serialization;

namespace Ixtelin.Storage
{
    public class IxtelinUser
    {
        #region Properties
        public string EMailAddress { get; set; }

        public string NickName { get; set; }

        public string ServerID { get; set; }

        public string ServerToken { get; set; }

        public string ServerIP { get; set; }

        public IxtelinAccount UserAccount { get; set; }

        /// <summary>
        /// True when logged in offline mode
        /// </summary>
        public bool OfflineMode { get; set; }
        #endregion

        /// <summary>
        /// Null and empty both come out as String.Empty, so callers never receive null here.
        /// </summary>
        public string LoggedInAs
        {
            get
            {
                if (!String.IsNullOrEmpty(EMailAddress))
                    return EMailAddress;
                return String.Empty;
            }
        }

        /// <summary>
        /// Strings start empty rather than null, so LoggedInAs and string comparisons work before
        /// any login.
        /// </summary>
        public IxtelinUser()
        {
            ServerID = String.Empty;
            ServerToken = String.Empty;
            EMailAddress = String.Empty;
            NickName = String.Empty;
            UserAccount = null;
            OfflineMode = false;
            ServerIP = "192.168.1.1";
        }

        public IxtelinUser(LoginRequest loginRequest, string serverID, string serverToken, bool offlineMode)
        {
            ServerID = serverID;
            ServerToken = serverToken;
            EMailAddress = loginRequest.Username.Trim().ToLower();
            // The nickname starts out as the normalized email.
            NickName = EMailAddress;
            UserAccount = null;
            OfflineMode = offlineMode;
            ServerIP = "192.168.1.1";
        }

        public ChangePasswordResponse ChangePassword(string oldPassword, string newPassword1, string newPassword2)
        {
            var request = new ChangePasswordRequest
            {
                ID = this.ServerID,
                Token = this.ServerToken,
                OldPassword = oldPassword,
                NewPassword1 = newPassword1,
                NewPassword2 = newPassword2
            };
            // The response is returned whatever its status, and only on Success is the local login
            // store touched.
            ChangePasswordResponse response = Singleton<MainStorage>.Instance.ChangePassword(request);
            // The stored login is keyed by MainStorage's CurrentUser.UserAccount.UserName, not by
            // this instance's email, so that account must be set or the update throws.
            if (response.Status == ChangePasswordStatus.Success)
            {
                // update our login store with the new password
                IxtelinLogins.ChangePassword(Singleton<MainStorage>.Instance.CurrentUser.UserAccount.UserName, newPassword1);
            }
            return response;
        }

    }

    [DataContract(Name = "SavedCredentials", Namespace = "")]
    public class SavedCredentials : IxtelinStorable
    {
        private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serialized under the element names Username and Password in that order;
        /// DataContractSerializer still fills the private setters on load.
        /// </summary>
        [DataMember(Name = "Username", Order = 11)]
        public string UserName { get; private set; }
        /// <summary>
        /// Holds the encrypted "account||password" text or an empty string, never the plain
        /// password.
        /// </summary>
        [DataMember(Name = "Password", Order = 12)]
        public string Password { get; private set; }

        public SavedCredentials()
        {
        }

        /// <summary>
        /// Null or empty passwords stay empty and skip encryption; otherwise user "Bob" with
        /// password "secret" produces Encrypt("bob||secret").
        /// </summary>
        private string makePassword(string username, string password)
        {
            if (String.IsNullOrEmpty(password))
                return String.Empty;
            string key = String.Format("{0}||{1}", AccountName(username), password);
            return IxtelinCrypto.Encrypt(key);
        }

        public SavedCredentials(string username, string password)
        {
            // Lowercased but not trimmed, unlike IxtelinUser's email.
            UserName = AccountName(username);
            Password = makePassword(UserName, password);
        }

        /// <summary>
        /// Get the password
        /// </summary>
        /// <returns></returns>
        public string GetPassword()
        {
            // Empty means no password was ever set or ResetPassword has run.
            if (String.IsNullOrEmpty(Password))
                return String.Empty;
            // The decrypted text starts with the account name and a two-character separator, so
            // with UserName "bob" and text "bob||secret", removing 3 + 2 = 5 characters leaves
            // "secret"; this only works if UserName is unchanged since encryption.
            string key = IxtelinCrypto.Decrypt(Password);

            // strip account plus password seperator
            return key.Remove(0, UserName.Length + 2);
        }

        /// <summary>
        /// Remove the password to prepare this credential set for storage
        /// </summary>
        public void ResetPassword()
        {
            // Afterwards GetPassword returns empty, so a later SaveCredentials would store an
            // empty password.
            Password = String.Empty;
        }

        public void SetPassword(string password)
        {
            Password = makePassword(UserName, password);
        }

        public static SavedCredentials LoadCredentials()
        {
            // LastLogin may yield null, which is logged as --none-- and passed on to the caller
            // unchanged.
            SavedCredentials credentials = IxtelinLogins.Load().LastLogin();
            _logger.Debug("SavedCredentials::LastLogin={0}", credentials==null ? "--none--" : credentials.UserName);
            return credentials;
        }

        /// <summary>
        /// Uses the current culture's lowercasing and does no trimming; null becomes empty.
        /// </summary>
        public static string AccountName(string input)
        {
            if (!String.IsNullOrEmpty(input))
                return input.ToLower();
            return String.Empty;
        }

        public void SaveCredentials()
        {
            // Decrypts first, so IxtelinLogins receives the plain password rather than the stored
            // cipher text.
            IxtelinLogins.AddLogin(UserName, GetPassword());
        }

    }



}
