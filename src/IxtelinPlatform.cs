namespace Ixtelin.Storage
{
    /// <summary>
    /// Holds OS and Locale info
    /// </summary>
    public class IxtelinPlatform
    {
        #region member properties

        /// <summary>
        /// Gets or sets the OS
        /// </summary>
        /// <value>
        /// The OS
        /// </value>
        public string OS { get; set; }

        /// <summary>
        /// Gets or sets the locale
        /// </summary>
        /// <value>
        /// The locale
        /// </value>
        public string Locale { get; set; }

        #endregion member properties

        /// <summary>
        /// Initializes a new instance of the <see cref="IxtelinPlatform" /> class.
        /// </summary>
        /// <param name="platform">The platform.</param>
        public IxtelinPlatform(Platforms platform)
        {
            // Only Windows7 sets OS; any other value leaves OS null.
            switch (platform)
            {
                case Platforms.Windows7:
                    this.OS = "Windows 7";
                    break;
            }
            // Locale is always "en", whatever the platform.
            this.Locale = "en";
        }
    }
}
