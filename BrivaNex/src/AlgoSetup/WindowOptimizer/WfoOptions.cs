/*
 * Holds the settings for one optimization run: a date range, candidate lookback and out-of-sample
 * window sizes, a scoring metric, chosen presets, and trade rules. ToAlgoSetupOptions copies only
 * the trade rules into a new AlgoSetupOptions.
 */
using BrivaNex.AlgoSetup.Models;
using System;
using System.Collections.Generic;

namespace BrivaNex.AlgoSetup.WindowOptimizer
{
    public class WfoOptions
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Starts empty rather than null, so callers can add sizes without first creating the list.
        /// </summary>
        public List<int> LookbackSizes { get; set; } = new List<int>();

        public List<int> OosSizes { get; set; } = new List<int>();

        public WfoScoringMetric ScoringMetric { get; set; }
        public TradeDirectionFilter Direction { get; set; }
        public bool IntradayOnly { get; set; }
        /// <summary>
        /// The session defaults to 9:15 through 15:20 unless set.
        /// </summary>
        public TimeSpan SessionStart { get; set; } = new TimeSpan(9, 15, 0);
        public TimeSpan SessionEnd { get; set; } = new TimeSpan(15, 20, 0);
        public bool ReenterCarryOver { get; set; } = true;
        /// <summary>
        /// Null leaves this limit unset; ToAlgoSetupOptions copies the nullable value as it is.
        /// </summary>
        public double? MaxProfit { get; set; }
        public double? MaxLoss { get; set; }
        public double StopLossPoints { get; set; }
        public double TakeProfitPoints { get; set; }

        /// <summary>
        /// Both preset lists start empty, and nothing here keeps them the same length.
        /// </summary>
        public List<string> SelectedPresetKeys { get; set; } = new List<string>();
        /// <summary>
        /// Labels matching <see cref="SelectedPresetKeys"/>.
        /// </summary>
        public List<string> SelectedPresetLabels { get; set; } = new List<string>();

        /// <summary>
        /// Converts these WFO options into <see cref="AlgoSetupOptions"/>.
        /// </summary>
        public AlgoSetupOptions ToAlgoSetupOptions() =>
                new AlgoSetupOptions
                {
                    Direction     = Direction,
                    IntradayOnly  = IntradayOnly,
                    SessionStart  = SessionStart,
                    SessionEnd    = SessionEnd,
                    ReenterCarryOver = ReenterCarryOver,
                    MaxProfit     = MaxProfit,
                    MaxLoss       = MaxLoss,
                    StopLossPoints   = StopLossPoints,
                    TakeProfitPoints = TakeProfitPoints
                };
    }
}
