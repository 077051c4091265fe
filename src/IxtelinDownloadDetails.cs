using System;
using System.Threading;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Wrapper class for Download Details for a Ixtelin File
    /// </summary>
    public class IxtelinDownloadDetails
    {
        /// <summary>
        /// Gets or sets the completed event.
        /// </summary>
        /// <value>
        /// The completed event.
        /// </value>
        public AutoResetEvent CompletedEvent { get; set; }

        /// <summary>
        /// Gets or sets the cancelled.
        /// </summary>
        /// <value>
        /// The cancelled.
        /// </value>
        public bool Cancelled { get; set; }

        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>
        /// The error.
        /// </value>
        public Exception Error { get; set; }

        /// <summary>
        /// Gets or sets the download path.
        /// </summary>
        /// <value>
        /// The download path.
        /// </value>
        public string DownloadPath { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="IxtelinDownloadDetails"/> class.
        /// </summary>
        /// <param name="_dlCompletedEvent">The _dl completed event.</param>
        public IxtelinDownloadDetails(AutoResetEvent _dlCompletedEvent = null)
        {
            // The event is optional and may stay null, so code that signals or waits on completion
            // has to check for that first.
            this.CompletedEvent = _dlCompletedEvent;
            // A new download begins neither cancelled nor failed, with no path until one is set.
            this.Cancelled = false;
            this.Error = null;
            this.DownloadPath = string.Empty;
        }
    }
}
