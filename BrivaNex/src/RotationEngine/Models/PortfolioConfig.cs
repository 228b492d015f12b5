using System;
using System.Collections.Generic;

namespace BrivaNex.RotationEngine.Models
{
    /// <summary>
    /// Portfolio configuration containing multiple watchlists and global settings
    /// </summary>
    public class PortfolioConfig
    {
        /// <summary>
        /// Portfolio name. Default: "My Rotation Portfolio"
        /// </summary>
        public string PortfolioName { get; set; } = "My Rotation Portfolio";
        
        /// <summary>
        /// Date when the portfolio was created. Default: DateTime.Now
        /// </summary>
        public DateTime CreatedDate { get; set; } = DateTime.Now;
        
        /// <summary>
        /// Date when the portfolio was last modified. Default: DateTime.Now
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;
        
        /// <summary>
        /// List of watchlist configurations. Initialized as empty list
        /// </summary>
        public List<WatchlistConfig> Watchlists { get; set; } = new List<WatchlistConfig>();
        
        /// <summary>
        /// Global settings that apply to all watchlists. Default: new instance
        /// </summary>
        public GlobalSettings GlobalSettings { get; set; } = new GlobalSettings();

        // Business Logic Methods

        /// <summary>
        /// Validates the entire portfolio configuration
        /// </summary>
        /// <exception cref="ArgumentException">Thrown when validation fails</exception>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(PortfolioName))
            {
                throw new ArgumentException("Portfolio name cannot be empty");
            }

            // A null or empty list fails here. The per-watchlist checks below therefore run only
            // when there is at least one watchlist.
            if (Watchlists == null || Watchlists.Count == 0)
            {
                throw new ArgumentException("Portfolio must contain at least one watchlist");
            }

            // Validate each watchlist
            foreach (var watchlist in Watchlists)
            {
                // The first invalid watchlist throws and stops the loop, and later watchlists go
                // unchecked. WatchlistConfig.Validate can also throw FileNotFoundException, not
                // only ArgumentException.
                watchlist.Validate();
            }
        }

        /// <summary>
        /// Gets all active watchlists
        /// </summary>
        /// <returns>List of active watchlist configurations</returns>
        public List<WatchlistConfig> GetActiveWatchlists()
        {
            // Returns a new list on each call, and an empty one when Watchlists is null. FindAll
            // builds a separate list, so adding to or removing from the result leaves Watchlists
            // unchanged.
            return Watchlists?.FindAll(w => w.Active) ?? new List<WatchlistConfig>();
        }
    }
}
