using System;

namespace BrivaNex.Authentication.Models
{
    /// <summary>
    /// Demo user information structure with time-limited access
    /// </summary>
    public struct DInfo
    {
        public string DemoID;
        public string UserName;
        public string Email;
        public DateTime StartDate;
        public DateTime EndDate;
        /// <summary>
        /// Stored alongside the dates, so this can disagree with EndDate unless it is recomputed.
        /// </summary>
        public int DaysRemaining;
        public bool IsActive;
    }
}
