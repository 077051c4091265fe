using System.Xml.Linq;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Definition for a COP Response
    /// </summary>
    public class COPResponse
    {
        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public COPStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the request status.
        /// </summary>
        /// <value>
        /// The request status.
        /// </value>
        public COPRequestStatus RequestStatus { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="COPResponse"/> class.
        /// </summary>
        /// <param name="copResponse">The cop response.</param>
        public COPResponse(XDocument copResponse)
        {
            // Both tags are parsed on their own from the same document, so either one can fall
            // back to its defaults while the other holds real values.
            this.Status = new COPStatus(copResponse);
            this.RequestStatus = new COPRequestStatus(copResponse);
        }
    }
}
