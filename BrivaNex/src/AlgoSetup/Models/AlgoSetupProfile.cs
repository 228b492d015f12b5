/*
 * A saved optimisation profile, serialised to JSON by AlgoSetupProfileStore, which matches entries
 * by Id on update and delete. Direction, session times and the date range are kept as plain
 * strings. Parameters are split between Ranges, which are swept, and FixedParams, which are held
 * constant.
 */
using System;
using System.Collections.Generic;

namespace BrivaNex.AlgoSetup.Models
{
    public class AlgoSetupProfile
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string IndicatorName { get; set; }
        public string PresetKey { get; set; }
        public string MethodName { get; set; }
        public string Direction { get; set; } = "Both";
        public List<ProfileParamRange> Ranges { get; set; } = new();
        public int StopLossPoints { get; set; }
        public int TakeProfitPoints { get; set; }
        public int MinTrades { get; set; } = 10;
        public string DateRangeFrom { get; set; }
        public string DateRangeTo { get; set; }
        public bool IntradayOnly { get; set; }
        /// <summary>
        /// Stored as text in hh:mm form, with the same defaults as the TimeSpan values in
        /// AlgoSetupOptions.
        /// </summary>
        public string SessionStart { get; set; } = "09:15";
        public string SessionEnd { get; set; } = "15:20";
        public bool ReenterCarryOver { get; set; } = true;
        public double? MaxProfit { get; set; }
        public double? MaxLoss { get; set; }
        public Dictionary<string, int> FixedParams { get; set; } = new();
        public string Notes { get; set; }
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime LastUsed { get; set; } = DateTime.Now;
    }
}
