/*
 * Plain data holder pairing a signal preset and its integer parameters with the Sqn score and
 * trades recorded for it.
 */
using System.Collections.Generic;

using BrivaNex.Backtest;
using BrivaNex.Models;


namespace BrivaNex.AlgoSetup
{
    public class OptimiseResultRow
    {
        public string PresetKey { get; set; }


        public string Indicator { get; set; }

        public string RuleName { get; set; }

        public SignalMethodPreset Preset { get; set; }

        public Dictionary<string, int> Params { get; set; }

        public double Sqn { get; set; }

        /// <summary>
        /// No initializer, so this stays null until assigned.
        /// </summary>
        public List<Trade> Trades { get; set; }
    }
}
