using System;
using System.Collections.Generic;
using BrivaNex.Backtest;
using BrivaNex.BrokerLink.Models;
using BrivaNex.Models;

namespace BrivaNex.AlgoSetup.Methods
{
    /// <summary>
    /// Establishes a long/short signal given raw candle data and an
    /// equal-length indicator series.
    /// </summary>
    public interface ISignalMethod
    {
        string Name { get; }
        /// <summary>
        /// bars and series are paired by position. Shown implementations treat a null parms as
        /// empty.
        /// </summary>
        List<Trade> Run(
            List<MarketData> bars,
            List<double> series,
            Dictionary<string, int> parms);

        /// <summary>
        /// Single-value evaluation used during live (armed) mode.
        /// Returns a BUY / SELL action when a new signal condition is met,
        /// or null if no action should be taken.
        /// </summary>
        SignalAction? EvaluateLive(double currentValue, Dictionary<string, int> parameters);

        /// <summary>
        /// Optional pre-seeding hook called when live mode starts.
        /// Pass the last N historical indicator values (oldest → newest)
        /// so crossover-style methods have valid previous-bar state
        /// before the first live tick fires.
        /// </summary>
        void WarmUp(List<double> recentValues, Dictionary<string, int> parameters)
        {
            // Replays the values through EvaluateLive and discards any actions, so the first live
            // tick compares against the newest historical value. Existing state is not reset
            // first. Being a default interface member, this is callable only through an
            // ISignalMethod reference unless the class implements it itself.
            if (recentValues == null) return;
            foreach (var v in recentValues)
                EvaluateLive(v, parameters);
        }
    }
}
