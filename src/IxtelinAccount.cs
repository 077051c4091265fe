/*
 * Serializable record of one local account, holding its home folder, user name, server ID and
 * token. The data-contract names fix the XML element names, so changing them breaks reading
 * accounts already saved.
 */
using System;
using System.Runtime.Serialization;

namespace Ixtelin.Storage
{
    [DataContract(Name = "IxtelinAccount", Namespace = "")]
    public class IxtelinAccount : IxtelinStorable
    {
        [DataMember(Name = "HomeFolder")]
        public String HomeFolder
        {
            get;
            set;
        }
        
        [DataMember(Name = "Username")]
        public String UserName
        {
            get;
            set;
        }

        [DataMember(Name = "ServerID")]
        public String ServerID
        {
            get;
            set;
        }

        [DataMember(Name = "ServerToken")]
        public String ServerToken
        {
            get;
            set;
        }

        internal IxtelinAccount(String homeFolder, IxtelinUser user)
        {
            this.HomeFolder = homeFolder;

            // UserName is the user's e-mail address; FindAccount matches it against a trimmed,
            // lower-cased username.
            this.UserName = user.EMailAddress;
            this.ServerID = user.ServerID;
            this.ServerToken = user.ServerToken;
        }
    }
}
