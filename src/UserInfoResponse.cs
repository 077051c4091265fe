namespace Ixtelin.Storage
{
    using System.Xml.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// UserInfoResponse used to hold the response from API server.
    /// </summary>
    public class UserInfoResponse
    {
        /// <summary>
        /// UserInfoResponse's constructor
        /// </summary>
        public UserInfoResponse()
        {
            // All members start non-null so callers can read them before any response is parsed:
            // an empty document, no error codes, Undefined status, code 0 and an empty message.
            this.UserInfoData = new XDocument();
            this.ErrorCodes = new List<string>();
            this.Status = UserInfoStatus.Undefined;
            this.ResponseCode = 0;
            this.ResponseMessage = string.Empty;
        }

        /// <summary>
        /// Gets or sets User Info Status
        /// </summary>
        public UserInfoStatus Status { get; set; }

        /// <summary>
        /// Gets or sets response code.
        /// </summary>
        public int ResponseCode { get; set; }

        /// <summary>
        /// Gets or sets response message.
        /// </summary>
        public string ResponseMessage { get; set; }

        /// <summary>
        /// Gets or sets error code list.
        /// </summary>
        public List<string> ErrorCodes { get; set; }

        /// <summary>
        /// Gets or sets user profile xml data. (only populated if response code = 200)
        /// </summary>
        public XDocument UserInfoData;
    }
}
