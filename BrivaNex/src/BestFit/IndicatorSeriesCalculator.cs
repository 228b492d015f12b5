using System;
using System.Collections.Generic;
using System.Linq;
using Skender.Stock.Indicators;
using BrivaNex.Models;

namespace BrivaNex.BestFit;

/// <summary>
/// Converts a list of MarketData into 
/// a double series using native Skender Indicators (no &apos;managers&apos;).
/// </summary>
internal static class IndicatorSeriesCalculator
{
    /// <summary>
    /// Helper to map MarketData → Quote.
    /// </summary>
    private static List<Quote> ToQuotes(List<MarketData> bars)
    {
        // Prices and volume are cast to decimal for Skender; a double that is NaN or infinite
        // throws on this conversion.
        return bars.Select(b => new Quote
        {
            Date = b.DateTime,
            Open = (decimal)b.Open,
            High = (decimal)b.High,
            Low = (decimal)b.Low,
            Close = (decimal)b.Close,
            Volume = (decimal)b.Volume
        })
        .ToList();
    }

    /// <summary>
    /// Computes the requested base indicator over the entire bars list,
    /// using a dictionary of named parameters (e.g. "Period" = 14).
    ///
    /// Returns a List<double> aligned 1:1 with the input bars. 
    /// For unsupported indicators, throws ArgumentException.
    /// </summary>
    public static IList<double> Compute(
        string baseIndicator,
        List<MarketData> bars,
        Dictionary<string, int> parameters)
    {
        // 1) Convert all bars → Skender Quote list
        var quotes = ToQuotes(bars);

        // Only "RSI" and "CMO" are recognised, and the match is case-sensitive, so "rsi" falls
        // through to the exception.
        switch (baseIndicator)
        {
            case "RSI":
                {
                    // Pull the “Period” parameter
                    int period = parameters["Period"];

                    // Skender’s GetRsi returns an IEnumerable<RsiResult> 
                    // where each RsiResult has Rsi : double?
                    var rsiResults = Indicator.GetRsi(quotes, period);

                    // Map each RsiResult to its .Rsi (double?), or NaN if null
                    var rsiList = rsiResults
                        .Select(r => r.Rsi.HasValue
                         ? (double)r.Rsi.Value
                         : double.NaN)
                        .ToList();
                    // The warm-up bars stay as NaN rather than being dropped, which keeps index i
                    // aligned with bars[i]; every rule skips a bar when its value is NaN.
                    return rsiList;
                }

            // Requires a "Period" key in parameters; without it the indexer throws
            // KeyNotFoundException rather than the ArgumentException below.
            case "CMO":
                {
                    // Pull the “Period” parameter
                    int period = parameters["Period"];

                    // Skender’s GetCmo returns IEnumerable<CmoResult>
                    // where each CmoResult has Cmo : double?
                    var cmoResults = Indicator.GetCmo(quotes, period);

                    // Map each CmoResult to its .Cmo (double?), or NaN if null
                    var cmoList = cmoResults
                        .Select(r => r.Cmo.HasValue
                         ? (double)r.Cmo.Value
                         : double.NaN)
                        .ToList();
                    return cmoList;
                }

            default:
                throw new ArgumentException(
                    $"Unsupported indicator '{baseIndicator}' in IndicatorSeriesCalculator");
        }
    }
}
