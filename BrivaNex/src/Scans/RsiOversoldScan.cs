/*
 * Builds one-row scan results from indicator output: the outer scan asks ScanIndicatorEngine for a
 * 14-period RSI and reports the latest value with a background colour name and an oversold flag.
 * The nested MurreyColorsScan asks for the MurreyMathOsc "MMOsc" series, buckets the latest value
 * into one of eight zones, and reports that zone's hex colour and any zone change since the
 * previous bar. Each Run returns an empty table when the expected series key is absent or has no
 * points.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SciChart.Charting.Model.DataSeries;
using BrivaNex.Models;
using BrivaNex.ScanEngine;

namespace BrivaNex.Scans
{
    /// <summary>
    /// RSI Oversold scan implementation
    /// </summary>
    public class RsiOversoldScan : IScan
    {
        public string Name => "RSI Oversold";
        
        /// <summary>
        /// The table built in Run has a fifth column, RSI_Background, that this list leaves out, so
        /// displayed columns and table columns differ by one.
        /// </summary>
        public List<string> OutputColumns => new List<string> { "Symbol", "Name", "RSI", "Oversold" };
        
        public DataTable Run(List<MarketData> marketData, string symbol, string name)
        {
            var results = new DataTable();
            results.Columns.Add("Symbol");
            results.Columns.Add("Name");
            results.Columns.Add("RSI", typeof(string));
            results.Columns.Add("RSI_Background", typeof(string)); // Hidden column for background color
            results.Columns.Add("Oversold");

            var rsiParams = new Dictionary<string, object>
            {
                { "Period", 14 },
                { "ResistanceLevel", 70 },
                { "SupportLevel", 30 },
                { "MidlineLevel", 50 }
            };

            // The returned dictionary is keyed by series name, and only the "RSI" entry is read
            // here.
            var rsiResults = ScanIndicatorEngine.Request("RSI", rsiParams, marketData);

            if (rsiResults.TryGetValue("RSI", out var rsiValues) && rsiValues.Count > 0)
            {
                // The last Y value is taken as the most recent bar's RSI.
                var latestRsi = rsiValues.YValues[rsiValues.YValues.Count - 1];
                var rsiFormatted = latestRsi.ToString("F2");

                // Determine oversold and colored conditions
                var supportLevel = Convert.ToDouble(rsiParams["SupportLevel"]);
                var resistanceLevel = Convert.ToDouble(rsiParams["ResistanceLevel"]);
                
                // Check if RSI is in the colored region
                bool inColoredRegion = false;
                // Fewer than three RSI points skips the gray check, so the colour falls back to
                // the level comparisons below.
                if (rsiValues.Count >= 3)
                {
                    // Check for gray: last 3 RSI values between 50-53
                    var lastThreeValues = rsiValues.YValues.Skip(rsiValues.Count - 3);
                    // All three must lie in 50 to 53 inclusive, e.g. 50.4, 52.1, 53.0 is gray but
                    // 49.9, 51, 52 is not; since the latest value is then between support and
                    // resistance, gray can only replace Transparent.
                    bool isGray = lastThreeValues.All(v => v >= 50 && v <= 53);
                    
                    if (isGray)
                    {
                        inColoredRegion = true; // Gray takes priority
                    }
                }
                
                // Determine background color
                string backgroundColor;
                if (inColoredRegion)
                {
                    backgroundColor = "Gray";
                }
                else if (latestRsi < supportLevel)
                {
                    backgroundColor = "LightGreen";
                }
                else if (latestRsi > resistanceLevel)
                {
                    backgroundColor = "LightCoral";
                }
                else
                {
                    backgroundColor = "Transparent"; // No special color
                }
                
                // Check for oversold condition
                bool isOversold = latestRsi < supportLevel;
                // Uses the same strict comparison as LightGreen, so an RSI of exactly 30.00 is
                // neither green nor oversold.
                var oversoldStr = isOversold ? "Yes" : "No";

                // Values follow the column order, with backgroundColor filling the hidden
                // RSI_Background column.
                results.Rows.Add(symbol, name, rsiFormatted, backgroundColor, oversoldStr);
            }

            return results;
        }

        /// <summary>
        /// MurreyColors (MurreyMathOsc) scan implementation
        /// </summary>
        public class MurreyColorsScan : IScan
        {
            /// <summary>
            /// The reported name differs from the class name and the indicator key.
            /// </summary>
            public string Name => "MurrayMathOsc";
            
            public List<string> OutputColumns => new List<string> { "Symbol", "Name", "MurreyOsc", "Zone", "Change" };
            
            public DataTable Run(List<MarketData> marketData, string symbol, string name)
            {
                var results = new DataTable();
                results.Columns.Add("Symbol");
                results.Columns.Add("Name");
                results.Columns.Add("MurreyOsc", typeof(string));
                results.Columns.Add("Symbol_Background", typeof(string));
                results.Columns.Add("Zone");
                results.Columns.Add("Change");

                var murreyParams = new Dictionary<string, object>
                {
                    { "Length", 100 },
                    { "Mult", 0.125 }
                };

                // Length and Mult are passed through to the engine unchanged; the result is read
                // under the key "MMOsc", not the request name.
                var murreyResults = ScanIndicatorEngine.Request("MurreyMathOsc", murreyParams, marketData);

                if (murreyResults.TryGetValue("MMOsc", out var murreyValues) && murreyValues.Count > 0)
                {
                    var latestMM = murreyValues.YValues[murreyValues.YValues.Count - 1];
                    var mmFormatted = latestMM.ToString("F2");
                    
                    // Determine zone based on T_D zone logic
                    var zone = DetermineZone(latestMM);
                    // Zone is both displayed as text and used to choose the Symbol_Background
                    // colour.
                    var zoneName = $"Zone {zone}";
                    var zoneColor = GetZoneColor(zone);
                    
                    // Determine change indicator
                    var change = "";
                    // With a single value there is no previous zone, so Change stays empty.
                    if (murreyValues.Count >= 2)
                    {
                        var previousMM = murreyValues.YValues[murreyValues.YValues.Count - 2];
                        var previousZone = DetermineZone(previousMM);
                        
                        // Only zone crossings are reported; movement within the same zone leaves
                        // Change empty.
                        if (zone > previousZone)
                        {
                            change = $"Up from {previousZone}";
                        }
                        else if (zone < previousZone)
                        {
                            change = $"Dn from {previousZone}";
                        }
                    }

                    // The colour is placed in Symbol_Background, so it tints the symbol cell
                    // rather than the oscillator value.
                    results.Rows.Add(symbol, name, mmFormatted, zoneColor, zoneName, change);
                }

                return results;
            }
            
            /// <summary>
            /// Determines the zone (0-7) based on T_D zone logic
            /// </summary>
            private int DetermineZone(double value)
            {
                // Zones are 0.25 wide with lower bounds inclusive: -0.75 gives 1, 0 gives 4, 0.3
                // gives 5. Values below -1 or above 1 still land in 0 or 7.
                if (value < -0.75) return 0;
                if (value < -0.5) return 1;
                if (value < -0.25) return 2;
                if (value < 0) return 3;
                if (value < 0.25) return 4;
                if (value < 0.5) return 5;
                if (value < 0.75) return 6;
                return 7;
            }
            
            /// <summary>
            /// Gets the color for a zone based on T_D zone logic
            /// </summary>
            private string GetZoneColor(int zone)
            {
                // Colours run from dark red at zone 0 to dark green at zone 7; the Transparent arm
                // covers integers outside 0 to 7, which DetermineZone does not produce.
                return zone switch
                {
                    0 => "#78281F",     // Dark Red
                    1 => "#CB4335",     // Lighter Red
                    2 => "#E6B0AA",     // Light Red/Rose
                    3 => "#FDEDEC",     // Very Light Red/Pink
                    4 => "#ABE6C6",     // Light Green
                    5 => "#82E0AA",     // Lighter Green
                    6 => "#28B463",     // Medium Green
                    7 => "#186A3B",     // Dark Green
                    _ => "Transparent"  // Default transparent
                };
            }
        }
    }
}
