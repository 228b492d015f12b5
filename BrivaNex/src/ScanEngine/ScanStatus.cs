namespace BrivaNex.ScanEngine
{
    /// <summary>
    /// Represents the current status of a scan operation
    /// </summary>
    public enum ScanStatus
    {
        /// <summary>
        /// Scan is queued but not yet started
        /// </summary>
        Pending,

        /// <summary>
        /// Scan is currently executing
        /// </summary>
        Running,

        /// <summary>
        /// Scan completed successfully
        /// </summary>
        Completed,

        /// <summary>
        /// Scan was cancelled by user or system
        /// </summary>
        Cancelled,

        /// <summary>
        /// Scan failed due to an error
        /// </summary>
        Failed
    }
}
