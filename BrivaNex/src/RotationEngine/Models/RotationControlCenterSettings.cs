using System;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Persistent settings for Rotation Control Center
    /// </summary>
    public class RotationControlCenterSettings
    {
        /// <summary>
        /// Gets or sets the default end date.
        /// </summary>
        public DateTime? DefaultEndDate { get; set; }

        /// <summary>
        /// Gets or sets whether to use a permanent end date instead of auto-adjusting.
        /// </summary>
        public bool IsPermanent { get; set; }

        /// <summary>
        /// Gets or sets the last modified timestamp
        /// </summary>
        public DateTime? LastUpdated { get; set; }

        /// <summary>
        /// Initializes a new instance of RotationControlCenterSettings with default values
        /// </summary>
        public RotationControlCenterSettings()
        {
            // These match the property defaults: there is no stored end date and it is not
            // permanent. The assignments only make the starting state explicit.
            DefaultEndDate = null;
            IsPermanent = false;
            LastUpdated = null;
        }
    }
}
