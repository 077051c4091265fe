using System;
using System.Linq;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Holds the Status Tag for COP
    /// </summary>
    public class COPStatus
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
        /// Initializes a new instance of the <see cref="COPStatus"/> class.
        /// </summary>
        public COPStatus()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="COPStatus"/> class.
        /// </summary>
        /// <param name="copResponse">The cop response.</param>
        public COPStatus(XDocument copResponse)
        {
            // These defaults remain unless both Errno and Message exist and Errno parses as an
            // Int32.
            this.Errno = -1;
            this.Message = "Invalid Status";

            // Takes the first Status element at any depth under any COP element.
            XElement statusNode = copResponse.Descendants("COP").Descendants("Status").FirstOrDefault();

            if (statusNode != null)
            {
                XElement errNode = statusNode.Element("Errno");
                XElement messageNode = statusNode.Element("Message");

                // A Message without a parsable Errno is ignored, so both fields are kept or
                // dropped together.
                if (errNode != null && messageNode != null)
                {
                    int parseErrNo = -1;
                    if (Int32.TryParse(errNode.Value, out parseErrNo))
                    {
                        this.Errno = parseErrNo;
                        this.Message = messageNode.Value;
                    }
                }
            }
        }
    }
}
