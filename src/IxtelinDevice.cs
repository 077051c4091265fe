using System;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Represents a Ixtelin device for a Ixtelin peripheral
    /// </summary>
    public class IxtelinDevice
    {
        /// <summary>
        /// Gets or sets the VID.
        /// </summary>
        /// <value>
        /// The VID.
        /// </value>
        public UInt32 VID { get; set; }

        /// <summary>
        /// Gets or sets the PID.
        /// </summary>
        /// <value>
        /// The PID.
        /// </value>
        public UInt32 PID { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public String Name { get; set; }

        /// <summary>
        /// Gets the VID string.
        /// </summary>
        /// <value>
        /// VID String.
        /// </value>
        public String VIDStr
        {
            // X4 pads to at least four uppercase hex digits, for example VID 0x2C gives "002C";
            // values above 0xFFFF give more digits.
            get
            {
                return string.Format("{0:X4}", this.VID);
            }
        }

        /// <summary>
        /// Gets the PID string.
        /// </summary>
        /// <value>
        /// PID String
        /// </value>
        public String PIDStr
        {
            get
            {
                return string.Format("{0:X4}", this.PID);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IxtelinDevice" /> class.
        /// </summary>
        /// <param name="vid">The vid.</param>
        /// <param name="pid">The pid.</param>
        public IxtelinDevice(uint vid, uint pid)
        {
            // This overload leaves Name empty rather than null, so callers can use it without a
            // null check.
            this.PID = pid;
            this.VID = vid;
            this.Name = String.Empty;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="IxtelinDevice" /> class.
        /// </summary>
        /// <param name="vid">The vid.</param>
        /// <param name="pid">The pid.</param>
        /// <param name="name">The name.</param>
        public IxtelinDevice(uint vid, uint pid, String name)
        {
            this.PID = pid;
            this.VID = vid;
            // Name is stored as given and may be null here.
            this.Name = name;
        }
    }
}
