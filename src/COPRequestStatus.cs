using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Holds the RequestStatus Tag for COP
    /// </summary>
    public class COPRequestStatus
    {
        /// <summary>
        /// Gets or sets the errno.
        /// </summary>
        /// <value>
        /// The errno.
        /// </value>
        public int Errno { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the server time UTC.
        /// </summary>
        /// <value>
        /// The server time UTC.
        /// </value>
        public DateTime ServerTimeUTC { get; set; }

        /// <summary>
        /// Gets or sets the server ip.
        /// </summary>
        /// <value>
        /// The server ip.
        /// </value>
        public string ServerIP { get; set; }

        /// <summary>
        /// Gets or sets the error codes.
        /// </summary>
        /// <value>
        /// The error codes.
        /// </value>
        public List<string> ErrorCodes {get;set;}

        /// <summary>
        /// Gets or sets a value indicating whether [authenticate ok].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [authenticate ok]; otherwise, <c>false</c>.
        /// </value>
        public bool AuthenticateOK { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="COPRequestStatus"/> class.
        /// </summary>
        public COPRequestStatus()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="COPRequestStatus"/> class.
        /// </summary>
        /// <param name="copResponse">The cop response.</param>
        public COPRequestStatus(XDocument copResponse)
        {
            // Defaults stand unless Errno, Message, Timestamp and Server are all present and both
            // numbers parse; a partial or malformed tag changes nothing.
            this.Errno = -1;
            this.Message = "Invalid RequestStatus";
            this.ServerTimeUTC = DateTime.UtcNow;
            this.ServerIP = "unknown";
            this.ErrorCodes = new List<string>();
            // Starts true and only turns false when a listed error code matches below, so a
            // response without an ErrorList counts as authenticated.
            this.AuthenticateOK = true;

            // Takes the first RequestStatus found at any depth under any COP element, not only a
            // direct child.
            XElement statusNode = copResponse.Descendants("COP").Descendants("RequestStatus").FirstOrDefault();

            if (statusNode != null)
            {
                XElement errNode = statusNode.Element("Errno");
                XElement messageNode = statusNode.Element("Message");
                XElement timestampNode = statusNode.Element("Timestamp");
                XElement serverNode = statusNode.Element("Server");
                XElement errListNode = statusNode.Element("ErrorList");

                if (errNode != null && messageNode != null && timestampNode != null && serverNode != null)
                {
                    int parseErrNo = -1;
                    int parseTs = -1;
                    // Both values must parse before any field is set, so the result never mixes
                    // parsed and default values.
                    if (Int32.TryParse(errNode.Value, out parseErrNo) && Int32.TryParse(timestampNode.Value, out parseTs))
                    {
                        this.Errno = parseErrNo;
                        this.Message = messageNode.Value;
                        // Timestamp is whole Unix seconds in UTC, for example 86400 gives
                        // 1970-01-02 00:00:00 UTC; being Int32, it cannot go past early 2038.
                        this.ServerTimeUTC = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(parseTs);
                        this.ServerIP = serverNode.Value;

                        // ErrorList is optional and is read only when the required tags were
                        // valid.
                        if (errListNode != null)
                        {
                            foreach (var errCode in errListNode.Descendants("Error").Descendants("ErrorCode"))
                            {
                                this.ErrorCodes.Add(errCode.Value);

                                // Every code is kept in ErrorCodes, even duplicates; only these
                                // two also mark authentication as failed.
                                if (errCode.Value == "4001" || errCode.Value == "4114")
                                {
                                    this.AuthenticateOK = false;
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
