/*
 * Holds the catalogue of backtest strategies. Each StrategyDefinition ties a string key, display
 * text and a strategy class to a list of tunable parameters, each with a default and usually an
 * optimization range. AllStrategies joins four sources on every read: the legacy list, the
 * separate definition fields yielded by GetNewStrategies, an empty classic source, and plug-ins
 * added through RegisterPluginStrategy. The first read runs the plug-in loader once under a lock,
 * so plug-ins registered during that load appear in the same result. GetAllStrategyTypes builds
 * the category filter from whatever AllStrategies returns.
 */
using BrivaNex.Backtest;
using Skender.Stock.Indicators;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrivaNex.Backtest;

/// <summary>
/// All state lives in static fields, and their initializers run in textual order when the type is
/// initialized. The two overnight definitions near the end are built by calls into other registries
/// at that moment. An exception thrown by either call therefore surfaces as a
/// TypeInitializationException on any later use of any member of this class, not just those two
/// fields.
/// </summary>
public static class StrategyRegistry
{
    /// <summary>
    /// A fixed category list that starts with "All". It is separate from the StrategyType strings
    /// on the definitions below, and several of those, such as "Oscillator", "Cycle Analysis",
    /// "Crossover" and "Support/Resistance", do not appear in it. GetAllStrategyTypes builds its
    /// list from the definitions and does not read this one. The field is readonly, but that only
    /// fixes the reference: any caller can still add, remove or reorder entries in the List itself.
    /// </summary>
    public static readonly List<string> StrategyTypes = new()
    {
        "All",
        "Trend Following",
        "Mean Reversion",
        "Momentum",
        "Breakout",
        "Volatility-Based",
        "Fundamental",
        "Quantitative",
        "Range Trading",
        "Swing Trading",
        "Scalping",
        "Day Trading",
        "Position Trading",
        "Machine Learning",
        "AI",
        "Others"
    };
    /// <summary>
    /// Plug-in definitions in registration order, appended after all built-in sources by
    /// AllStrategies. The field is private, and inside this class only RegisterPluginStrategy adds
    /// to it. Nothing removes entries, so a registered plug-in stays for the rest of the process.
    /// </summary>
    private static List<StrategyDefinition> _pluginStrategies = new();
    /// <summary>
    /// Becomes true only after StrategyPluginLoader.LoadPlugins returns normally. If that call
    /// throws, the flag stays false and the next read of AllStrategies tries the whole load again.
    /// </summary>
    private static bool _pluginsLoaded = false;
    /// <summary>
    /// Private lock object that serializes the one-time plug-in load. RegisterPluginStrategy does
    /// not take this lock, so it guards only the loading step and not writes to the plug-in list.
    /// </summary>
    private static readonly object _pluginLoadLock = new();

    /// <summary>
    /// Adds a plug-in definition unless a plug-in with the same StrategyKey is already registered.
    /// The first registration of a key wins, and later ones are dropped without any error or return
    /// value. The check looks only at other plug-ins, so a plug-in can reuse a key from the legacy
    /// list or from GetNewStrategies and then appears beside that entry in AllStrategies. This
    /// method never triggers the plug-in load itself.
    /// </summary>
    public static void RegisterPluginStrategy(StrategyDefinition definition)
    {
        // A null definition is rejected before the duplicate scan would dereference it, so callers
        // get an ArgumentNullException rather than a NullReferenceException.
        if (definition == null) throw new ArgumentNullException(nameof(definition));
        // Keys are compared with string ==, an ordinal, case-sensitive match, so "RSI_wfo" and
        // "rsi_wfo" count as different keys. Two null keys compare equal, so only the first
        // plug-in with a null key is kept. Each call scans the whole list, so registering n
        // plug-ins costs on the order of n² comparisons.
        if (_pluginStrategies.Any(s => s.StrategyKey == definition.StrategyKey))
            return;
        // Appending keeps registration order, which is the order the plug-ins take at the end of
        // AllStrategies.
        _pluginStrategies.Add(definition);
    }

    /// <summary>
    /// Lazy one-time load with a double check. The unlocked test keeps every later read cheap. The
    /// second test, inside the lock, stops a thread that waited on the lock from running the loader
    /// again after another thread has already finished it.
    /// </summary>
    private static void EnsurePluginsLoaded()
    {
        // Fast path for every read that comes after a successful load; it takes no lock.
        if (_pluginsLoaded)
            return;

        // Only one thread at a time runs the loader. Other readers block here until it returns or
        // throws.
        lock (_pluginLoadLock)
        {
            // Re-checked because another thread may have finished the load while this one was
            // waiting for the lock.
            if (_pluginsLoaded)
                return;
            // Runs before the flag is set. If the loader throws, the exception leaves through
            // AllStrategies (and GetAllStrategyTypes), the flag stays false, and the next read
            // retries the load.
            StrategyPluginLoader.LoadPlugins();
            // Marks the load as done only after the loader has returned, so a failed load is never
            // recorded as finished.
            _pluginsLoaded = true;
        }
    }

    /// <summary>
    /// Builds a new list on every read. Adding to or removing from the returned list does not
    /// change the registry, but its elements are the same StrategyDefinition instances held here.
    /// With no plug-ins it holds the 11 legacy entries followed by the 21 from GetNewStrategies, 32
    /// in all; each plug-in adds one more at the end.
    /// </summary>
    public static List<StrategyDefinition> AllStrategies
    {
        get
        {
            // Loads plug-ins first, so any that register during the load are already in
            // _pluginStrategies when that list is copied further down in this getter.
            EnsurePluginsLoaded();
            // The order of the result is fixed: legacy entries in declaration order, then
            // GetNewStrategies in yield order, then GetClassicStrategies, then the plug-ins in
            // registration order. Nothing removes
            // duplicates. A key defined in two sources would appear twice, and a lookup that takes
            // the first match would get the earlier source.
            var all = new List<StrategyDefinition>();
            // LegacyStrategies is built once by its initializer, so every read copies the same 11
            // entries in the same order.
            all.AddRange(LegacyStrategies);
            // GetNewStrategies is an iterator, so its body runs only when AddRange enumerates it,
            // once per read of this property, yielding the same field instances each time.
            var newFormatStrategies = GetNewStrategies();
            if (newFormatStrategies != null)
                all.AddRange(newFormatStrategies);
            // GetClassicStrategies yields an empty sequence, so this step adds nothing to the
            // result.
            var classic = GetClassicStrategies();
            if (classic != null) all.AddRange(classic);
            // Copies the plug-in list as it stands at this moment. A plug-in registered after this
            // read appears only on a later read of AllStrategies.
            all.AddRange(_pluginStrategies);
            return all;
        }
    }

    /// <summary>
    /// Returns "All" plus each distinct non-empty StrategyType found across AllStrategies, so
    /// calling it can trigger the plug-in load. Matching is exact and case-sensitive. "Trend" (the
    /// adaptiver entry) and "Trend Following" both appear, as do "Breakout" and "Breakout /
    /// Mean-Reversion Trap". A plug-in with a new type adds it here without any change to the
    /// StrategyTypes field.
    /// </summary>
    public static List<string> GetAllStrategyTypes()
    {
        // Seeding the set with "All" means a definition whose type is also "All" adds no second
        // copy.
        var types = new HashSet<string> { "All" };
        // Each pass reads AllStrategies once, which builds a fresh list of every source, including
        // plug-ins.
        foreach (var strategy in AllStrategies)
        {
            // A null or empty type is skipped, so no blank category is ever added.
            if (!string.IsNullOrEmpty(strategy.StrategyType))
                types.Add(strategy.StrategyType);
        }
        // The order follows HashSet enumeration, which .NET does not promise. Only the membership
        // of this list is reliable, so a caller that shows it in a fixed order has to sort it.
        return new List<string>(types);
    }

    /// <summary>
    /// Yields the definitions that are kept as separate fields below, in a fixed order that
    /// AllStrategies preserves. Each yield reads a static readonly field the type initializer has
    /// already set, so every enumeration returns the same 21 objects and builds no new ones. To add
    /// a field-based definition to the catalogue, it must be yielded here as well as declared.
    /// </summary>
    private static IEnumerable<StrategyDefinition> GetNewStrategies()
    {
        // SuperTrendDefinition is private, while the other yielded fields are internal. This
        // yield, reached through AllStrategies, is therefore the only way code outside the class
        // gets at it.
        yield return SuperTrendDefinition;
        // The walk-forward definitions yielded here are interleaved with the non-walk-forward
        // ones, so AllStrategies does not group them by kind.
        yield return ZeroLagWfoDefinition;
        yield return ADXRulesWfoDefinition;
        yield return UniversalWfoDefinition;
        yield return RSIWfoDefinition;
        yield return CCIWfoDefinition;
        yield return CMOWfoDefinition;
        yield return MACDWfoDefinition;
        yield return AdaptiveRDefinition;
        yield return MACDCrossoverDefinition;
        yield return MACrossoverSignalDefinition;
        yield return CCIHullMADefinition;
        yield return CMOSupportResistanceDefinition;
        yield return RSIMeanReversionDefinition;
        yield return RSISupportResistanceDefinition;
        yield return IftOscillatorDefinition;
        yield return AdaptiveSchaffTrendDefinition;
        yield return TrendAdaptiveDefinition;
        yield return AdaptiveCosineDefinition;
        // This field and the next are filled during type initialization by GetStrategyDefinition
        // calls on other registries, not by an initializer in this file. Their keys, types and
        // parameters are whatever those calls return.
        yield return RSI_OvernightWfoDefinition;
        yield return MeanReversion_OvernightWfoDefinition;
    }

    /// <summary>
    /// An iterator with a lone yield break. Enumerating it gives an empty sequence and never null.
    /// </summary>
    private static IEnumerable<StrategyDefinition> GetClassicStrategies()
    {
        yield break;
    }

    /// <summary>
    /// The legacy definitions, built once by the property initializer and then shared across every
    /// read of AllStrategies. The property is private and getter-only, and no code in this class
    /// changes the list after it is built.
    /// </summary>
    private static List<StrategyDefinition> LegacyStrategies { get; } = new()
    {
        new()
        {
            // StrategyKey is the identifier matched by plug-in deduplication and by any lookup
            // over AllStrategies. Every key written in this file is distinct, and all are
            // lowercase except "iftOsc". This entry's key "macrossover" differs from
            // "ma_crossover_signal" further down, so the two are separate strategies despite
            // similar names.
            StrategyKey = "macrossover",
            DisplayName = "Moving Average Crossover",
            Description = "Buy when Fast EMA crosses above Slow EMA.",
            StrategyClass = typeof(MACrossoverStrategy),
            StrategyType = "Trend Following",
            AvailableForScan = true,
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // FastPeriod defaults to 5 and SlowPeriod to 20. The spans given to their
                    // ranges, 5–50 and 10–80, overlap between 10 and 50, so a sweep over both can
                    // pair a fast value with an equal or smaller slow one, such as 30 against 20.
                    // Nothing in this definition ties the two together.
                    Name = "FastPeriod",
                    Label = "Fast EMA Period",
                    Type = ParameterType.Integer,
                    DefaultValue = 5,
                    OptimizationRange = new ParameterOptimizationRange(5, 50, 5)
                },
                new()
                {
                    Name = "SlowPeriod",
                    Label = "Slow EMA Period",
                    Type = ParameterType.Integer,
                    DefaultValue = 20,
                    OptimizationRange = new ParameterOptimizationRange(10, 80, 5)
                }
            }
        },

        new()
        {
            StrategyKey = "stochastickd",
            DisplayName = "Stochastic KD Crossover",
            Description = "Buy when %K crosses above %D, sell when %K crosses below %D.",
            StrategyClass = typeof(StochasticKDStrategy),
            StrategyType = "Mean Reversion",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // Unlike the other legacy entries that have an LSB parameter, this one gives
                    // LSB no OptimizationRange. It also leaves AvailableForScan unset, so both
                    // keep the defaults that StrategyParameter and StrategyDefinition supply. Its
                    // StopLossPercent range runs from 0, which is the no-stop setting named in its
                    // label.
                    Name = "LookbackPeriods",
                    Label = "Lookback Periods (N)",
                    Type = ParameterType.Integer,
                    DefaultValue = 10,
                    OptimizationRange = new ParameterOptimizationRange(5, 50, 1)
                },
                new()
                {
                    Name = "SmoothPeriods",
                    Label = "Smooth Periods (S)",
                    Type = ParameterType.Integer,
                    DefaultValue = 3,
                    OptimizationRange = new ParameterOptimizationRange(1, 15, 1)
                },
                new()
                {
                    Name = "SignalPeriods",
                    Label = "Signal Periods (%D)",
                    Type = ParameterType.Integer,
                    DefaultValue = 3,
                    OptimizationRange = new ParameterOptimizationRange(1, 15, 1)
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0
                },
                new()
                {
                    Name = "StopLossPercent",
                    Label = "Stop Loss Percentage (% - 0 = No Stop)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0, 5, 0.5)
                }
            }
        },

        new()
        {
            StrategyKey = "zerolagdirection",
            DisplayName = "Zero-Lag Direction",
            Description =
                "Long when the filtered Zero-Lag pivots up, short when it pivots down. LSB = 1 (long-only), -1 (short-only), 0 (both). Stop loss calculated at close price only.",
            StrategyClass = typeof(ZeroLagDirectionStrategy),
            StrategyType = "Trend Following",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // The same two settings are named differently here and in zerolagfiltcross
                    // below: "Length" here and "ZeroLagLength" there, both with "Lead". The
                    // defaults also differ (20 and 5 here, 30 and 6 there), so a parameter set
                    // cannot be moved between the two strategies by name alone.
                    Name = "Length",
                    Label = "Zero-Lag Length",
                    Type = ParameterType.Integer,
                    DefaultValue = 20,
                    OptimizationRange = new ParameterOptimizationRange(5, 60, 5)
                },
                new()
                {
                    Name = "Lead",
                    Label = "Filt Length",
                    Type = ParameterType.Integer,
                    DefaultValue = 5,
                    OptimizationRange = new ParameterOptimizationRange(1, 20, 1)
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new()
                {
                    Name = "StopLossPercent",
                    Label = "Stop Loss Percentage (% - 0 = No Stop)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
                }
            }
        },

        new()
        {
            StrategyKey = "zerolagfiltcross",
            DisplayName = "Zero-Lag Cross over Filt",
            Description =
                "Long when the Zero-Lag filter crosses above filt, short when it crosses down. LSB = 1 (long-only), -1 (short-only), 0 (both). Stop loss calculated at close price only. All trades executed at next open.",
            StrategyClass = typeof(ZeroLagFiltCrossStrategy),
            StrategyType = "Trend Following",
            AvailableForScan = true,
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // Lead here has the same range as ZeroLagLength, (5, 60, 5), which is wider
                    // than the (1, 20, 1) the direction strategy above gives its Lead. This entry,
                    // unlike the direction strategy, sets AvailableForScan to true.
                    Name = "ZeroLagLength",
                    Label = "Zero-Lag Length",
                    Type = ParameterType.Integer,
                    DefaultValue = 30,
                    OptimizationRange = new ParameterOptimizationRange(5, 60, 5)
                },
                new()
                {
                    Name = "Lead",
                    Label = "Filt Length",
                    Type = ParameterType.Integer,
                    DefaultValue = 6,
                    OptimizationRange = new ParameterOptimizationRange(5, 60, 5)
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new()
                {
                    Name = "StopLossPercent",
                    Label = "Stop Loss Percentage (% - 0 = No Stop)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
                }
            }
        },

        new()
        {
            StrategyKey = "rangeatrtrap",
            DisplayName = "Range Edge 2×ATR Trap",
            Description =
                "Enters on a 2×ATR thrust beyond recent range edges and reverses if price snaps back inside the range; aims to catch either breakouts or false breaks with single-probe risk.",
            StrategyClass = typeof(RangeAtrTrapStrategy),
            StrategyType = "Breakout / Mean-Reversion Trap",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // AtrMultiple defaults to 2.0, which matches the "2×" in the display name,
                    // with a range from 1.5 to 3.0. This entry has no stop-loss parameter. Its
                    // StrategyType, "Breakout / Mean-Reversion Trap", is not in StrategyTypes, so
                    // it reaches a category filter only through GetAllStrategyTypes.
                    Name = "RangeSessions",
                    Label = "Look-back Sessions",
                    Type = ParameterType.Integer,
                    DefaultValue = 12,
                    OptimizationRange = new ParameterOptimizationRange(8, 20, 1)
                },
                new()
                {
                    Name = "AtrPeriod",
                    Label = "ATR Period",
                    Type = ParameterType.Integer,
                    DefaultValue = 14,
                    OptimizationRange = new ParameterOptimizationRange(10, 30, 1)
                },
                new()
                {
                    Name = "AtrMultiple",
                    Label = "ATR Multiple (Break)",
                    Type = ParameterType.Double,
                    DefaultValue = 2.0,
                    OptimizationRange = new ParameterOptimizationRange(1.5, 3.0, 0.1)
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                }
            }
        },

        new()
        {
            StrategyKey = "rsilaguerreflip",
            DisplayName = "RSI Laguerre Flip",
            Description =
                "Mean-reversion play: long when Laguerre-RSI flips up through 0.15 after <0.05; short on opposite flip down through 0.75 after >0.85. Exit at 0.50 midpoint or ATR-based profit-target. LSB = 1 (long-only), -1 (short-only), 0 (both). Optional stop-loss parameters follow platform convention.",
            StrategyClass = typeof(RSILaguerreFlipStrategy),
            StrategyType = "Mean Reversion",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // Stop handling is split over four parameters. StopLossTypeInput picks 0, 1 or
                    // 2 (none, percentage or fixed, per its label), and by their labels only the
                    // matching value among StopLossPercent and StopLossFixedAmount applies. With
                    // type 1 and a percent of 2.0, for example, the fixed amount is described as
                    // unused. The flip and exit thresholds quoted in the description (0.05, 0.15,
                    // 0.50, 0.75, 0.85) are not parameters here. InvertSignals is an integer
                    // switch, 0 or 1.
                    Name = "Gamma",
                    Label = "Laguerre γ",
                    Type = ParameterType.Double,
                    DefaultValue = 0.6,
                    OptimizationRange = new ParameterOptimizationRange(0.2, 0.9, 0.05)
                },
                new()
                {
                    Name = "InvertSignals",
                    Label = "Invert Signals (0 = Normal, 1 = Flip)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(0, 1, 1)
                },
                new()
                {
                    Name = "AtrPeriod",
                    Label = "ATR Period",
                    Type = ParameterType.Integer,
                    DefaultValue = 14,
                    OptimizationRange = new ParameterOptimizationRange(10, 30, 1)
                },
                new()
                {
                    Name = "AtrMultiple",
                    Label = "ATR Multiple Exit",
                    Type = ParameterType.Double,
                    DefaultValue = 0.7,
                    OptimizationRange = new ParameterOptimizationRange(0.5, 1.5, 0.1)
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new()
                {
                    Name = "StopLossTypeInput",
                    Label = "Stop Loss Type (0=None, 1=Percentage, 2=Fixed)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(0, 2, 1)
                },
                new()
                {
                    Name = "StopLossMethodInput",
                    Label = "Stop Loss Method (0=Close Only, 1=Intrabar)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(0, 1, 1)
                },
                new()
                {
                    Name = "StopLossPercent",
                    Label = "Stop-Loss % (when type=1)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0.5, 10.0, 0.5)
                },
                new()
                {
                    Name = "StopLossFixedAmount",
                    Label = "Stop-Loss Amt (when type=2)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(1.0, 100.0, 1.0)
                }
            }
        },

        new()
        {
            StrategyKey = "ccicrossover",
            DisplayName = "CCI Crossover",
            Description =
                "CCI mean reversion strategy. Buy when CCI crosses below oversold level, sell when crosses above overbought level. LSB=1 for Long only, -1 for Short only, 0 for Both.",
            StrategyClass = typeof(CCICrossoverStrategy),
            StrategyType = "Mean Reversion",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // OversoldLevel spans only negative values (-200 to -50) and OverboughtLevel
                    // only positive ones (50 to 200). Any combination drawn from the two ranges
                    // therefore keeps oversold below overbought, with defaults of -100 and 100.
                    Name = "CciPeriod",
                    Label = "CCI Period",
                    Type = ParameterType.Integer,
                    DefaultValue = 14,
                    OptimizationRange = new ParameterOptimizationRange(5, 50, 1)
                },
                new()
                {
                    Name = "OversoldLevel",
                    Label = "Oversold Level",
                    Type = ParameterType.Double,
                    DefaultValue = -100.0,
                    OptimizationRange = new ParameterOptimizationRange(-200.0, -50.0, 25.0)
                },
                new()
                {
                    Name = "OverboughtLevel",
                    Label = "Overbought Level",
                    Type = ParameterType.Double,
                    DefaultValue = 100.0,
                    OptimizationRange = new ParameterOptimizationRange(50.0, 200.0, 25.0)
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new()
                {
                    Name = "StopLossPercent",
                    Label = "Stop Loss Percentage (0=Disabled)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0.0, 5.0, 0.5)
                }
            }
        },

        new()
        {
            StrategyKey = "orbstrategy",
            DisplayName = "Opening Range Breakout (ORB)",
            Description =
                "Trades the breakout of a user-defined opening range in minutes (e.g., 555=09:15, 615=10:15). Buy above range high, sell below range low. ATR trailing stop, EOD or hold-overnight exit.",
            StrategyClass = typeof(ORBStrategy),
            StrategyType = "Breakout",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // Times are integers in HHMM form, hours times 100 plus minutes: 915 is 09:15,
                    // 1015 is 10:15 and 1525 is 15:25. With the defaults, the opening range
                    // 915–1015 closes well before the 1525 exit. HoldToEOD is a Boolean with no
                    // range; by its label, true means exit at the end of the day.
                    Name = "RangeStart",
                    Label = "Opening Range Start (e.g. 915 for 09:15)",
                    Type = ParameterType.Integer,
                    DefaultValue = 915,
                    OptimizationRange = new ParameterOptimizationRange(900, 1030, 15)
                },
                new()
                {
                    Name = "RangeEnd",
                    Label = "Opening Range End (e.g. 1015 for 10:15)",
                    Type = ParameterType.Integer,
                    DefaultValue = 1015,
                    OptimizationRange = new ParameterOptimizationRange(945, 1100, 15)
                },
                new()
                {
                    Name = "ExitTime",
                    Label = "Exit Time (e.g. 1525 for 15:25)",
                    Type = ParameterType.Integer,
                    DefaultValue = 1525,
                    OptimizationRange = new ParameterOptimizationRange(1500, 1530, 5)
                },
                new()
                {
                    Name = "ATRPeriod",
                    Label = "ATR Period",
                    Type = ParameterType.Integer,
                    DefaultValue = 14,
                    OptimizationRange = new ParameterOptimizationRange(5, 30, 1)
                },
                new()
                {
                    Name = "ATRMultiple",
                    Label = "ATR Multiple (Trail Stop)",
                    Type = ParameterType.Double,
                    DefaultValue = 1.5,
                    OptimizationRange = new ParameterOptimizationRange(1.0, 3.0, 0.25)
                },
                new()
                {
                    Name = "HoldToEOD",
                    Label = "Exit at End of Day (True/False)",
                    Type = ParameterType.Boolean,
                    DefaultValue = true
                },
                new()
                {
                    Name = "LSB",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new()
                {
                    Name = "StopLossPercent",
                    Label = "Stop Loss % (0 = no stop)",
                    Type = ParameterType.Double,
                    DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0.0, 5.0, 0.5)
                }
            }
        },

        new()
        {
            StrategyKey = "eod_overnight",
            DisplayName = "EOD Overnight",
            Description = "Enter at bar-close; exit at bar-open after holding for n days. LSB=1 for Long-only, -1 for Short-only.",
            StrategyClass = typeof(EOD_OvernightStrategy),
            StrategyType = "Momentum",
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // Parameter names here are lowercase ("lsb", "nDays"), unlike the "LSB" used
                    // by most entries. The side label offers only 1 and -1, with a default of 1
                    // for long, and the range's third value, 2, equals the gap between those two
                    // choices.
                    Name = "lsb",
                    Label = "Trade Side (1=Long, -1=Short)",
                    Type = ParameterType.Integer,
                    DefaultValue = 1,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 2)
                },
                new()
                {
                    Name = "nDays",
                    Label = "Days to Hold",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(1, 5, 1)
                }
            }
        },

        // ===================== ID_MAGIC_LEVELS =====================
        new()
        {
            StrategyKey = "id_magic_levels",
            DisplayName = "ID Magic Levels",
            Description =
                "Gap-fade → first-hour anchor → projected-band fades. Levels pre-computed from daily Buy/Sell envelopes. Time-gated entries & exits.",
            StrategyClass = typeof(IDMagicLevelsStrategy),
            StrategyType = "Support/Resistance",
            Parameters = new List<StrategyParameter>
            {
                // ── Master time gates ──
                new()
                {
                    // With 16 parameters this is the largest definition in the file. Its times use
                    // the same HHMM integers as the ORB entry, so 915 is 09:15 and 1525 is 15:25.
                    // By their labels the percentage values are plain percents, so gapPct 0.25
                    // means a quarter of one percent. filterCode runs from -7 to 4,
                    // trendFilterMode from 0 to 2, and the two Boolean switches, reverseTrades and
                    // adaptiveMode, carry no range.
                    Name = "entryTimeHHMM",
                    Label = "Earliest Entry (HHMM)",
                    Type = ParameterType.Integer,
                    DefaultValue = 915,
                    OptimizationRange = new ParameterOptimizationRange(900, 1000, 15)
                },
                new()
                {
                    Name = "exitTimeHHMM",
                    Label = "Exit Time = (HHMM)",
                    Type = ParameterType.Integer,
                    DefaultValue = 1525,
                    OptimizationRange = new ParameterOptimizationRange(1500, 1530, 5)
                },

                // ── Sizing knobs ──
                new()
                {
                    Name = "gapPct",
                    Label = "Gap Threshold (%)", Type = ParameterType.Double, DefaultValue = 0.25,
                    OptimizationRange = new ParameterOptimizationRange(0.10, 0.50, 0.05)
                },
                new()
                {
                    Name = "bufferPct",
                    Label = "Entry Buffer (%)", Type = ParameterType.Double, DefaultValue = 0.02,
                    OptimizationRange = new ParameterOptimizationRange(0.0, 0.05, 0.01)
                },
                new()
                {
                    Name = "stopPct",
                    Label = "Stop Distance (%)", Type = ParameterType.Double, DefaultValue = 0.10,
                    OptimizationRange = new ParameterOptimizationRange(0.05, 0.25, 0.05)
                },

                // ── Side selector ──
                new()
                {
                    Name = "lsb",
                    Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                },
                new()
                {
                    Name = "filterCode",
                    Label = "Pre-session Filter (0-4, -1–-7)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-7, 4, 1)
                },
                new()
                {
                    Name = "earlyWindowMin",
                    Label = "Early Window (min)", Type = ParameterType.Integer, DefaultValue = 60,
                    OptimizationRange = new ParameterOptimizationRange(30, 90, 15)
                },
                new()
                {
                    Name = "morningRangeMinPct",
                    Label = "Morning Range Min %", Type = ParameterType.Double, DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0, 0.4, 0.05)
                },
                new()
                {
                    Name = "morningRangeMaxPct",
                    Label = "Morning Range Max %", Type = ParameterType.Double, DefaultValue = 0.0,
                    OptimizationRange = new ParameterOptimizationRange(0, 1.0, 0.1)
                },
                new()
                {
                    Name = "trendFilterMode",
                    Label = "Trend Filter (0=Off,1=Strict,2=Avoid)",
                    Type = ParameterType.Integer,
                    DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(0, 2, 1)
                },
                new()
                {
                    Name = "trendEmaPeriod",
                    Label = "Trend EMA Period", Type = ParameterType.Integer, DefaultValue = 20,
                    OptimizationRange = new ParameterOptimizationRange(10, 50, 5)
                },
                new()
                {
                    Name = "reverseTrades",
                    Label = "Reverse Trades",
                    Type = ParameterType.Boolean,
                    DefaultValue = false
                },
                new()
                {
                    Name = "adaptiveMode",
                    Label = "Adaptive Mode",
                    Type = ParameterType.Boolean,
                    DefaultValue = false
                },
                new()
                {
                    Name = "lookbackTrades",
                    Label = "Lookback Trades", Type = ParameterType.Integer, DefaultValue = 15,
                    OptimizationRange = new ParameterOptimizationRange(5, 30, 5)
                },
                new()
                {
                    Name = "switchThreshold",
                    Label = "Switch Threshold", Type = ParameterType.Double, DefaultValue = 0.4,
                    OptimizationRange = new ParameterOptimizationRange(0.30, 0.50, 0.05)
                }
            }
        },

        // ==========================================================
        //  Adaptive Supertrend – volatility-normalized + cycle-adaptive
        // ==========================================================
        new()
        {
            StrategyKey = "adaptive_supertrend",
            DisplayName = "Adaptive Supertrend",
            Description =
                "Enter long when price closes above the adaptive Supertrend line; exit when it closes below (and vice versa for shorts).",
            StrategyClass = typeof(AdaptiveSupertrendStrategy),
            StrategyType = "Trend Following", // simple initial classification
            Parameters = new List<StrategyParameter>
            {
                new()
                {
                    // The bounds come in pairs: MinATRLength 10 and MaxATRLength 25, MinMultiplier
                    // 1.5 and MaxMultiplier 3.0. BaseATRLength 14 and BaseMultiplier 2.0 sit
                    // between their pairs. The Min and Max ranges overlap (5–20 against 10–50, and
                    // 1.0–2.5 against 1.5–5.0), so nothing here keeps a swept minimum below its
                    // maximum. The entry has no stop-loss parameter and leaves AvailableForScan
                    // unset.
                    Name = "BaseATRLength", Label = "Base ATR Length", Type = ParameterType.Integer, DefaultValue = 14,
                    OptimizationRange = new ParameterOptimizationRange(5, 50, 1)
                },
                new()
                {
                    Name = "BaseMultiplier", Label = "Base Multiplier", Type = ParameterType.Double, DefaultValue = 2.0,
                    OptimizationRange = new ParameterOptimizationRange(1.0, 4.0, 0.1)
                },
                new()
                {
                    Name = "AdaptivePeriod", Label = "Adaptive Period", Type = ParameterType.Integer, DefaultValue = 30,
                    OptimizationRange = new ParameterOptimizationRange(5, 60, 5)
                },
                new()
                {
                    Name = "VolRegimeLength", Label = "Vol Regime Length", Type = ParameterType.Integer, DefaultValue = 100,
                    OptimizationRange = new ParameterOptimizationRange(20, 200, 10)
                },
                new()
                {
                    Name = "SmoothingPeriod", Label = "Smoothing Period", Type = ParameterType.Integer, DefaultValue = 5,
                    OptimizationRange = new ParameterOptimizationRange(1, 20, 1)
                },
                new()
                {
                    Name = "MaxATRLength", Label = "Max ATR Length", Type = ParameterType.Integer, DefaultValue = 25,
                    OptimizationRange = new ParameterOptimizationRange(10, 50, 5)
                },
                new()
                {
                    Name = "MinATRLength", Label = "Min ATR Length", Type = ParameterType.Integer, DefaultValue = 10,
                    OptimizationRange = new ParameterOptimizationRange(5, 20, 1)
                },
                new()
                {
                    Name = "MaxMultiplier", Label = "Max Multiplier", Type = ParameterType.Double, DefaultValue = 3.0,
                    OptimizationRange = new ParameterOptimizationRange(1.5, 5.0, 0.1)
                },
                new()
                {
                    Name = "MinMultiplier", Label = "Min Multiplier", Type = ParameterType.Double, DefaultValue = 1.5,
                    OptimizationRange = new ParameterOptimizationRange(1.0, 2.5, 0.1)
                },
                new()
                {
                    Name = "LSB", Label = "Long/Short Bias", Type = ParameterType.Integer, DefaultValue = 0,
                    OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
                }
            }
        }
    };

    // ===================== ADAPTIVE COSINE =====================
    internal static readonly StrategyDefinition AdaptiveCosineDefinition = new()
    {
        StrategyKey = "adaptive_cosine",
        DisplayName = "Adaptive Cosine Strategy",
        Description = "Fourier-based cycle trading strategy. Trades cycle turning points using adaptive cosine wave direction changes. Long when cycle bottoms (negative to positive direction), short when cycle peaks (positive to negative direction).",
        StrategyClass = typeof(AdaptiveCosineStrategy),
        StrategyType = "Cycle Analysis",
        AvailableForScan = true, 
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The exit parameters here are named StopLoss and TakeProf rather than
                // StopLossPercent, so code that reads the common name finds nothing for this
                // strategy. MomemLeng 0 disables the momentum filter, per its label, and its range
                // starts at 0 so a sweep includes that off setting. ExitLast is a Boolean without
                // a range.
                Name = "BarsInCycle",
                Label = "Bars in Cycle",
                Type = ParameterType.Integer,
                DefaultValue = 41,
                OptimizationRange = new ParameterOptimizationRange(20, 100, 5)
            },
            new()
            {
                Name = "EstDelta",
                Label = "Direction Detection Period",
                Type = ParameterType.Integer,
                DefaultValue = 2,
                OptimizationRange = new ParameterOptimizationRange(1, 10, 1)
            },
            new()
            {
                Name = "MomemLeng",
                Label = "Momentum Filter Length (0 = disabled)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(0, 20, 2)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "TakeProf",
                Label = "Take Profit Percentage (% - 0 = disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 20.0, 1.0)
            },
            new()
            {
                Name = "StopLoss",
                Label = "Stop Loss Percentage (% - 0 = disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 10.0, 0.5)
            },
            new()
            {
                Name = "ExitLast",
                Label = "Exit on Last Bar (for optimization)",
                Type = ParameterType.Boolean,
                DefaultValue = false
            }
        }
    };

    // ===================== ADAPTIVE R TURN =====================
    internal static readonly StrategyDefinition AdaptiveRDefinition = new()
    {
        StrategyKey = "adaptiver",
        DisplayName = "Adaptive R Turn Strategy",
        Description =
            "Buy on AdaptiveR turning up; sell on turning down. Default uses simple turning logic. Enable filters for advanced signals. All trades executed at next open.",
        StrategyClass = typeof(AdaptiveRStrategy),
        StrategyType = "Trend",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // All four optional filters default to off (TrendBars 0, MaCrossPeriod 0,
                // DualRPeriod 0, RCrossClose false), which gives the plain turning logic the
                // description names. Each integer filter's range starts at 0, so a sweep includes
                // the off setting. RCrossClose is a Boolean, yet it carries a 0–1 range.
                Name = "Period",
                Label = "AdaptiveR Period",
                Type = ParameterType.Integer,
                DefaultValue = 9,
                OptimizationRange = new ParameterOptimizationRange(5, 30, 1)
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short/Both (–1=short only,0=both,1=long only)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "TrendBars",
                Label = "Trend Confirmation Bars (0=disabled)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(0, 5, 1)
            },
            new()
            {
                Name = "MaCrossPeriod",
                Label = "MA Crossover Period (0=disabled)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(0, 20, 1)
            },
            new()
            {
                Name = "RCrossClose",
                Label = "R Cross Close (Zero Line)",
                Type = ParameterType.Boolean,
                DefaultValue = false,
                OptimizationRange = new ParameterOptimizationRange(0, 1, 1)
            },
            new()
            {
                Name = "DualRPeriod",
                Label = "Dual R Period (0=disabled)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(0, 50, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== ADAPTIVE SCHAFF TREND =====================
    internal static readonly StrategyDefinition AdaptiveSchaffTrendDefinition = new()
    {
        StrategyKey = "adaptiveschafftrend",
        DisplayName = "Adaptive Schaff Trend Strategy",
        Description =
            "Dual-mode strategy using Adaptive Schaff Trend oscillator. Mean Reversion: buy at support/sell at resistance. Trend Following: buy on rising/sell on falling.",
        StrategyClass = typeof(AdaptiveSchaffTrendStrategy),
        StrategyType = "Oscillator",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // WinMult's range has equal first and second values (2.0, 2.0), so it stays at its
                // default, and its label marks it as unused. SupportLevel's range (10–40) and
                // ResistanceLevel's (60–90) do not overlap, so support stays below resistance in
                // every combination. MeanReversionMode switches between the two modes in the
                // description and, like other Booleans here, carries a 0–1 range.
                Name = "WinMult",
                Label = "Window Multiplier (deprecated - not used)",
                Type = ParameterType.Double,
                DefaultValue = 2.0,
                OptimizationRange = new ParameterOptimizationRange(2.0, 2.0, 1.0)
            },
            new()
            {
                Name = "RatioX",
                Label = "Ratio X (MA/Stochastic ratio)",
                Type = ParameterType.Double,
                DefaultValue = 0.5,
                OptimizationRange = new ParameterOptimizationRange(0.2, 0.8, 0.1)
            },
            new()
            {
                Name = "SmoothPeriod",
                Label = "Smooth Period (EMA for cycle smoothing)",
                Type = ParameterType.Integer,
                DefaultValue = 3,
                OptimizationRange = new ParameterOptimizationRange(2, 5, 1)
            },
            new()
            {
                Name = "SupportLevel",
                Label = "Support Level",
                Type = ParameterType.Double,
                DefaultValue = 25,
                OptimizationRange = new ParameterOptimizationRange(10, 40, 5)
            },
            new()
            {
                Name = "ResistanceLevel",
                Label = "Resistance Level",
                Type = ParameterType.Double,
                DefaultValue = 75,
                OptimizationRange = new ParameterOptimizationRange(60, 90, 5)
            },
            new()
            {
                Name = "MeanReversionMode",
                Label = "Mode (True=Mean Reversion, False=Trend Following)",
                Type = ParameterType.Boolean,
                DefaultValue = true,
                OptimizationRange = new ParameterOptimizationRange(0, 1, 1)
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short/Both (-1=short only, 0=both, 1=long only)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop-Loss % (0=disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 10.0, 0.5)
            }
        }
    };

    // ===================== ADX RULE-BASED WFO =====================
    internal static readonly StrategyDefinition ADXRulesWfoDefinition = new()
    {
        StrategyKey = "adx_rules_wfo",
        DisplayName = "ADX Rule-Based (Walk-Forward)",
        Description =
            "Walk-forward strategy that selects the best-performing ADX/DI logic rule per day using fixed inputs and regression forecasting.",
        StrategyClass = typeof(ADXRulesWfoStrategy),
        StrategyType = "Logic-Based",
        AvailableForScan = false,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The time parameters here are strings in HH:mm form, "09:30" for entry and
                // "15:00" for the cutoff, not the HHMM integers the legacy entries use. The string
                // parameters have no OptimizationRange. InSample defaults to 250 bars with a range
                // from 100 to 500.
                Name = "AdxPeriod",
                Label = "ADX Period",
                Type = ParameterType.Integer,
                DefaultValue = 14,
                OptimizationRange = new ParameterOptimizationRange(10, 30, 2)
            },
            new()
            {
                Name = "ForecastLength",
                Label = "Forecast Regression Length",
                Type = ParameterType.Integer,
                DefaultValue = 20,
                OptimizationRange = new ParameterOptimizationRange(10, 50, 5)
            },
            new()
            {
                Name = "InSample",
                Label = "Lookback Bars (In-Sample)",
                Type = ParameterType.Integer,
                DefaultValue = 250,
                OptimizationRange = new ParameterOptimizationRange(100, 500, 10)
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Cutoff Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            }
        }
    };

    // ===================== CCI HULL MA CROSSOVER =====================
    internal static readonly StrategyDefinition CCIHullMADefinition = new()
    {
        StrategyKey = "cci_hullma",
        DisplayName = "CCI Hull MA Crossover",
        Description =
            "Buy when CCI crosses above its Hull MA, sell when CCI crosses below its Hull MA. All trades executed at next open.",
        StrategyClass = typeof(CCIHullMAStrategy),
        StrategyType = "Momentum",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // "All trades executed at next open" appears only in the description text; no
                // parameter in this definition controls it. HullLength's range, 10–40, takes in
                // the CCI range of 10–30.
                Name = "CCILength",
                Label = "CCI Period",
                Type = ParameterType.Integer,
                DefaultValue = 14,
                OptimizationRange = new ParameterOptimizationRange(10, 30, 1)
            },
            new()
            {
                Name = "HullLength",
                Label = "Hull MA Period",
                Type = ParameterType.Integer,
                DefaultValue = 20,
                OptimizationRange = new ParameterOptimizationRange(10, 40, 1)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== CCI WFO =====================
    internal static readonly StrategyDefinition CCIWfoDefinition = new()
    {
        StrategyKey = "cci_wfo",
        DisplayName = "CCI (Walk-Forward)",
        Description =
            "CCI-based mean reversion strategy using daily walk-forward optimization of period and overbought/oversold levels.",
        StrategyClass = typeof(CCIWfoStrategy),
        StrategyType = "Mean Reversion",
        AvailableForScan = false,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The four time strings default to entry 09:30, last trade 14:00, exit cutoff
                // 15:00 and end trade 15:30, in that order through the day. The CCI, CMO, MACD and
                // RSI walk-forward entries share this exact parameter list and these defaults, so
                // a change meant for all four has to be made in each definition.
                Name = "InSample",
                Label = "Lookback Bars",
                Type = ParameterType.Integer,
                DefaultValue = 100,
                OptimizationRange = new ParameterOptimizationRange(50, 300, 10)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Cutoff Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            },
            new()
            {
                Name = "LastTradeTimeStr",
                Label = "Last Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "14:00"
            },
            new()
            {
                Name = "EndTradeTimeStr",
                Label = "End Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:30"
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias (-1=Short, 0=Both, 1=Long)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (0=Disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 3.0, 0.5)
            },
            new()
            {
                Name = "EnableDebug",
                Label = "Enable Debug Output",
                Type = ParameterType.Boolean,
                DefaultValue = false
            }
        }
    };

    // ===================== CMO SUPPORT/RESISTANCE =====================
    internal static readonly StrategyDefinition CMOSupportResistanceDefinition = new()
    {
        StrategyKey = "cmo_support_resistance",
        DisplayName = "CMO Support/Resistance",
        Description =
            "Buy when CMO crosses above support level, sell when CMO crosses below resistance level. All trades executed at next open.",
        StrategyClass = typeof(CMOSupportResistanceStrategy),
        StrategyType = "Momentum",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // Support spans -70 to -20 and resistance 20 to 70, so the two ranges never meet.
                // The defaults are -50 and 50.
                Name = "CMOLength",
                Label = "CMO Period",
                Type = ParameterType.Integer,
                DefaultValue = 14,
                OptimizationRange = new ParameterOptimizationRange(10, 30, 1)
            },
            new()
            {
                Name = "SupportLevel",
                Label = "Support Level",
                Type = ParameterType.Double,
                DefaultValue = -50.0,
                OptimizationRange = new ParameterOptimizationRange(-70, -20, 5)
            },
            new()
            {
                Name = "ResistanceLevel",
                Label = "Resistance Level",
                Type = ParameterType.Double,
                DefaultValue = 50.0,
                OptimizationRange = new ParameterOptimizationRange(20, 70, 5)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== CMO WFO =====================
    internal static readonly StrategyDefinition CMOWfoDefinition = new()
    {
        StrategyKey = "cmo_wfo",
        DisplayName = "CMO (Walk-Forward)",
        Description =
            "CMO-based mean reversion strategy using daily walk-forward optimization of period and overbought/oversold levels.",
        StrategyClass = typeof(CMOWfoStrategy),
        StrategyType = "Mean Reversion",
        AvailableForScan = false,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // Same parameter list as the CCI walk-forward entry. Its StopLossPercent range
                // stops at 3.0, lower than the 10 used by most entries that are not walk-forward.
                Name = "InSample",
                Label = "Lookback Bars",
                Type = ParameterType.Integer,
                DefaultValue = 100,
                OptimizationRange = new ParameterOptimizationRange(50, 300, 10)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Cutoff Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            },
            new()
            {
                Name = "LastTradeTimeStr",
                Label = "Last Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "14:00"
            },
            new()
            {
                Name = "EndTradeTimeStr",
                Label = "End Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:30"
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias (-1=Short, 0=Both, 1=Long)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (0=Disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 3.0, 0.5)
            },
            new()
            {
                Name = "EnableDebug",
                Label = "Enable Debug Output",
                Type = ParameterType.Boolean,
                DefaultValue = false
            }
        }
    };

    // ===================== IFT OSCILLATOR =====================
    internal static readonly StrategyDefinition IftOscillatorDefinition = new()
    {
        StrategyKey = "iftOsc",
        DisplayName = "IFT Oscillator (RSI/Stoch/ROC/MACD)",
        Description = "Port of Advantage Trading IFT strategy. Uses Normalized Inverse Fisher Transform on various oscillators.",
        StrategyClass = typeof(IftOscillatorStrategy),
        StrategyType = "Oscillator",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // OscType and SignalMode are integer codes decoded in their labels: 1 RSI, 2
                // Stoch, 3 ROC, 4 MACD, and 1 trend, 2 mean reversion. Their ranges cover exactly
                // those codes.
                Name = "OscType",
                Label = "Oscillator (1=RSI 2=Stoch 3=ROC 4=MACD)",
                Type = ParameterType.Integer,
                DefaultValue = 1,
                OptimizationRange = new ParameterOptimizationRange(1, 4, 1)
            },
            new()
            {
                Name = "Length",
                Label = "Length",
                Type = ParameterType.Integer,
                DefaultValue = 10,
                OptimizationRange = new ParameterOptimizationRange(5, 30, 1)
            },
            new()
            {
                Name = "Smooth",
                Label = "Smooth",
                Type = ParameterType.Integer,
                DefaultValue = 3,
                OptimizationRange = new ParameterOptimizationRange(1, 10, 1)
            },
            new()
            {
                Name = "SignalMode",
                Label = "Signal Mode (1=Trend 2=MeanR)",
                Type = ParameterType.Integer,
                DefaultValue = 1,
                OptimizationRange = new ParameterOptimizationRange(1, 2, 1)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss % (0=Disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 10.0, 0.5)
            }
        }
    };

    // ===================== MACD CROSSOVER =====================
    internal static readonly StrategyDefinition MACDCrossoverDefinition = new()
    {
        StrategyKey = "macd_crossover",
        DisplayName = "MACD Signal Line Crossover",
        Description =
            "Buy when MACD line crosses above signal line, sell when MACD crosses below signal line. All trades executed at next open.",
        StrategyClass = typeof(MACDCrossoverStrategy),
        StrategyType = "Momentum",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The fast span (8–20) and the slow span (20–40) meet only at 20. A sweep can
                // therefore set fast equal to slow there, but never fast above slow. The defaults
                // are 12, 26 and 9.
                Name = "FastLength",
                Label = "Fast EMA Length",
                Type = ParameterType.Integer,
                DefaultValue = 12,
                OptimizationRange = new ParameterOptimizationRange(8, 20, 1)
            },
            new()
            {
                Name = "SlowLength",
                Label = "Slow EMA Length",
                Type = ParameterType.Integer,
                DefaultValue = 26,
                OptimizationRange = new ParameterOptimizationRange(20, 40, 1)
            },
            new()
            {
                Name = "SignalLength",
                Label = "Signal Line Length",
                Type = ParameterType.Integer,
                DefaultValue = 9,
                OptimizationRange = new ParameterOptimizationRange(5, 15, 1)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== MACD WFO =====================
    internal static readonly StrategyDefinition MACDWfoDefinition = new()
    {
        StrategyKey = "macd_wfo",
        DisplayName = "MACD (Walk-Forward)",
        Description =
            "MACD-based momentum strategy using daily walk-forward optimization of fast/slow periods, signal period, and signal type.",
        StrategyClass = typeof(MACDWfoStrategy),
        StrategyType = "Momentum",
        AvailableForScan = false,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // Same parameter list as the CCI, CMO and RSI walk-forward entries. The fast, slow
                // and signal settings named in the description are not parameters of this
                // definition.
                Name = "InSample",
                Label = "Lookback Bars",
                Type = ParameterType.Integer,
                DefaultValue = 100,
                OptimizationRange = new ParameterOptimizationRange(50, 300, 10)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Cutoff Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            },
            new()
            {
                Name = "LastTradeTimeStr",
                Label = "Last Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "14:00"
            },
            new()
            {
                Name = "EndTradeTimeStr",
                Label = "End Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:30"
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias (-1=Short, 0=Both, 1=Long)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (0=Disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 3.0, 0.5)
            },
            new()
            {
                Name = "EnableDebug",
                Label = "Enable Debug Output",
                Type = ParameterType.Boolean,
                DefaultValue = false
            }
        }
    };

    // ===================== MA CROSSOVER SIGNAL (FLEXIBLE) =====================
    internal static readonly StrategyDefinition MACrossoverSignalDefinition = new()
    {
        StrategyKey = "ma_crossover_signal",
        DisplayName = "MA Crossover (Flexible)",
        Description =
            "Moving Average crossover strategy with flexible MA types (SMA, EMA, HMA). Buy when fast MA crosses above slow MA, sell when fast crosses below. Supports both long and short positions.",
        StrategyClass = typeof(MACrossoverSignalStrategy),
        StrategyType = "Trend Following",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The MA types are integer codes, 0 SMA, 1 EMA and 2 HMA per the labels, and both
                // default to 1. The fast span (5–50) and slow span (10–100) overlap, so a sweep
                // can produce a fast period at or above the slow one, such as 40 against 20.
                Name = "FastPeriod",
                Label = "Fast MA Period",
                Type = ParameterType.Integer,
                DefaultValue = 9,
                OptimizationRange = new ParameterOptimizationRange(5, 50, 1)
            },
            new()
            {
                Name = "SlowPeriod",
                Label = "Slow MA Period",
                Type = ParameterType.Integer,
                DefaultValue = 21,
                OptimizationRange = new ParameterOptimizationRange(10, 100, 5)
            },
            new()
            {
                Name = "FastMAType",
                Label = "Fast MA Type (0=SMA, 1=EMA, 2=HMA)",
                Type = ParameterType.Integer,
                DefaultValue = 1,
                OptimizationRange = new ParameterOptimizationRange(0, 2, 1)
            },
            new()
            {
                Name = "SlowMAType",
                Label = "Slow MA Type (0=SMA, 1=EMA, 2=HMA)",
                Type = ParameterType.Integer,
                DefaultValue = 1,
                OptimizationRange = new ParameterOptimizationRange(0, 2, 1)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== RSI MEAN REVERSION =====================
    internal static readonly StrategyDefinition RSIMeanReversionDefinition = new()
    {
        StrategyKey = "rsi_mean_reversion",
        DisplayName = "RSI Mean Reversion",
        Description =
            "RSI mean reversion strategy. Buy when RSI crosses below oversold, sell when crosses above overbought. Matches walk-forward logic exactly.",
        StrategyClass = typeof(RSIMeanReversionStrategy),
        StrategyType = "Mean Reversion",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The oversold span (10–40) and overbought span (60–90) never overlap, with
                // defaults of 30 and 70. RSILength's range, 2–18, is the same as in
                // rsi_support_resistance.
                Name = "RSILength",
                Label = "RSI Length",
                Type = ParameterType.Integer,
                DefaultValue = 14,
                OptimizationRange = new ParameterOptimizationRange(2, 18, 1)
            },
            new()
            {
                Name = "OversoldThreshold",
                Label = "Oversold Threshold",
                Type = ParameterType.Double,
                DefaultValue = 30.0,
                OptimizationRange = new ParameterOptimizationRange(10, 40, 5)
            },
            new()
            {
                Name = "OverboughtThreshold",
                Label = "Overbought Threshold",
                Type = ParameterType.Double,
                DefaultValue = 70.0,
                OptimizationRange = new ParameterOptimizationRange(60, 90, 5)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent", Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double, DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== RSI SUPPORT/RESISTANCE =====================
    internal static readonly StrategyDefinition RSISupportResistanceDefinition = new()
    {
        StrategyKey = "rsi_support_resistance",
        DisplayName = "RSI Support/Resistance Cross",
        Description =
            "RSI breakout strategy. Buy when RSI crosses above support, sell when crosses below resistance. Matches walk-forward logic exactly.",
        StrategyClass = typeof(RSISupportResistanceStrategy),
        StrategyType = "Breakout",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The support span (10–50) and resistance span (50–90) touch at 50, so one
                // combination sets both levels to 50. The defaults are 30 and 70. This entry is
                // typed "Breakout", while rsi_mean_reversion, with the same length range, is typed
                // "Mean Reversion".
                Name = "RSILength",
                Label = "RSI Length",
                Type = ParameterType.Integer,
                DefaultValue = 14,
                OptimizationRange = new ParameterOptimizationRange(2, 18, 1)
            },
            new()
            {
                Name = "SupportLevel",
                Label = "RSI Support Level",
                Type = ParameterType.Double,
                DefaultValue = 30.0,
                OptimizationRange = new ParameterOptimizationRange(10, 50, 5)
            },
            new()
            {
                Name = "ResistanceLevel",
                Label = "RSI Resistance Level",
                Type = ParameterType.Double,
                DefaultValue = 70.0,
                OptimizationRange = new ParameterOptimizationRange(50, 90, 5)
            },
            new()
            {
                Name = "LSB",
                Label = "Trade Side (1=Long, -1=Short, 0=Both)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== RSI WFO =====================
    internal static readonly StrategyDefinition RSIWfoDefinition = new()
    {
        StrategyKey = "rsi_wfo",
        DisplayName = "RSI (Walk-Forward)",
        Description =
            "RSI-based mean reversion strategy using daily walk-forward optimization of period and overbought/oversold levels.",
        StrategyClass = typeof(RSIWfoStrategy),
        StrategyType = "Mean Reversion",
        AvailableForScan = false,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // Like the other walk-forward entries, this one sets AvailableForScan to false
                // explicitly rather than leaving it to the default. Its parameters are the same
                // list shared with the CCI, CMO and MACD walk-forward entries.
                Name = "InSample",
                Label = "Lookback Bars",
                Type = ParameterType.Integer,
                DefaultValue = 100,
                OptimizationRange = new ParameterOptimizationRange(50, 300, 10)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Cutoff Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            },
            new()
            {
                Name = "LastTradeTimeStr",
                Label = "Last Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "14:00"
            },
            new()
            {
                Name = "EndTradeTimeStr",
                Label = "End Trade Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:30"
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias (-1=Short, 0=Both, 1=Long)",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percentage (0=Disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0.0, 3.0, 0.5)
            },
            new()
            {
                Name = "EnableDebug",
                Label = "Enable Debug Output",
                Type = ParameterType.Boolean,
                DefaultValue = false
            }
        }
    };

    // RSI Overnight WFO
    internal static readonly StrategyDefinition RSI_OvernightWfoDefinition = RSI_OvernightWfoRegistry.GetStrategyDefinition();
    // Mean Reversion Overnight WFO
    internal static readonly StrategyDefinition MeanReversion_OvernightWfoDefinition = MeanReversion_OvernightWfoRegistry.GetStrategyDefinition();

    // ===================== SUPER TREND =====================
    private static readonly StrategyDefinition SuperTrendDefinition = new()
    {
        StrategyKey = "supertrend",
        DisplayName = "SuperTrend",
        Description =
            "Enter long when price crosses above SuperTrend line; enter short when price crosses below SuperTrend line. Classic trend-following strategy with dynamic support/resistance levels.",
        StrategyClass = typeof(SuperTrendStrategy),
        StrategyType = "Trend Following",
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // Defaults are an ATR period of 10 and a multiplier of 3.0. The definition has no
                // stop-loss parameter and leaves AvailableForScan unset.
                Name = "Period",
                Label = "ATR Period",
                Type = ParameterType.Integer,
                DefaultValue = 10,
                OptimizationRange = new ParameterOptimizationRange(5, 50, 1)
            },
            new()
            {
                Name = "Multiplier",
                Label = "ATR Multiplier",
                Type = ParameterType.Double,
                DefaultValue = 3.0,
                OptimizationRange = new ParameterOptimizationRange(1.0, 5.0, 0.1)
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            }
        }
    };

    // ===================== TREND ADAPTIVE =====================
    internal static readonly StrategyDefinition TrendAdaptiveDefinition = new()
    {
        StrategyKey = "trend_adaptive",
        DisplayName = "TrendAdaptive Strategy",
        Description =
            "Uses John Ehlers' TrendFlex algorithm with SuperSmoother filtering. Buy when TrendFlex crosses above midline, sell when crosses below. All trades executed at next open.",
        StrategyClass = typeof(TrendAdaptiveStrategy),
        StrategyType = "Trend Following",
        AvailableForScan = true,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // MidLine defaults to 0.0 with a range from -2.0 to 2.0, so a sweep can move the
                // crossing level to either side of zero.
                Name = "Length", Label = "TrendFlex Length", Type = ParameterType.Integer, DefaultValue = 8,
                OptimizationRange = new ParameterOptimizationRange(5, 20, 1)
            },
            new()
            {
                Name = "MidLine", Label = "MidLine Level", Type = ParameterType.Double, DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(-2.0, 2.0, 0.1)
            },
            new()
            {
                Name = "LSB", Label = "Trade Side (1=Long, -1=Short, 0=Both)", Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "StopLossPercent", Label = "Stop Loss Percentage (% - 0 = No Stop)",
                Type = ParameterType.Double, DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 10, 0.5)
            }
        }
    };

    // ===================== UNIVERSAL WFO (EHLERS) =====================
    internal static readonly StrategyDefinition UniversalWfoDefinition = new()
    {
        StrategyKey = "universal_wfo",
        DisplayName = "Universal WFO (Ehlers)",
        Description =
            "Walk-forward strategy by John Ehlers using RMS, ROC, and Filter smoothing with auto parameter selection.",
        StrategyClass = typeof(UniversalWfoStrategy),
        StrategyType = "Adaptive/Walk-Forward",
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The MinLength span (20–45) and MaxLength span (30–60) overlap, with defaults of
                // 25 and 45. Mult is an integer from 1 to 5. Unlike the other walk-forward
                // entries, this one leaves AvailableForScan unset, and it is the only one here
                // with a Mult parameter.
                Name = "MinLength",
                Label = "Min Length",
                Type = ParameterType.Integer,
                DefaultValue = 25,
                OptimizationRange = new ParameterOptimizationRange(20, 45, 1)
            },
            new()
            {
                Name = "MaxLength",
                Label = "Max Length",
                Type = ParameterType.Integer,
                DefaultValue = 45,
                OptimizationRange = new ParameterOptimizationRange(30, 60, 1)
            },
            new()
            {
                Name = "Mult",
                Label = "Momentum Lag Multiplier",
                Type = ParameterType.Integer,
                DefaultValue = 2,
                OptimizationRange = new ParameterOptimizationRange(1, 5, 1)
            },
            new()
            {
                Name = "InSample",
                Label = "In-Sample Lookback (Bars)",
                Type = ParameterType.Integer,
                DefaultValue = 270,
                OptimizationRange = new ParameterOptimizationRange(100, 500, 10)
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Time",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            },
            new()
            {
                Name = "LastTradeTimeStr", Label = "Last Trade Time (No new entries after)",
                Type = ParameterType.String, DefaultValue = "14:00"
            },
            new()
            {
                Name = "EndTradeTimeStr", Label = "End Trade Time (Optimization ends)",
                Type = ParameterType.String, DefaultValue = "15:30"
            },
            new()
            {
                Name = "StopLossPercent",
                Label = "Stop Loss Percent (0 = disabled)",
                Type = ParameterType.Double,
                DefaultValue = 0.0,
                OptimizationRange = new ParameterOptimizationRange(0, 5, 0.5)
            }
        }
    };

    /// <summary>
    /// The walk-forward zero-lag entry uses Min and Max pairs for both length and lead. Unlike the
    /// other walk-forward entries with time settings, it has no last-trade time, end-trade time or
    /// stop-loss parameter, only entry and exit times.
    /// </summary>
    internal static readonly StrategyDefinition ZeroLagWfoDefinition = new()
    {
        StrategyKey = "zerolag_wfo",
        DisplayName = "Zero-Lag Voss (Walk-Forward)",
        Description = "Adaptive zero-lag/Voss crossover strategy using daily walk-forward optimization.",
        StrategyClass = typeof(ZeroLagWfoStrategy),
        StrategyType = "Crossover",
        AvailableForScan = false,
        Parameters = new List<StrategyParameter>
        {
            new()
            {
                // The default bounds are 25–36 for length and 2–6 for lead. The Min and Max ranges
                // overlap (10–40 with 25–60, and 1–5 with 3–10), so a sweep could set MinLength 40
                // with MaxLength 25; nothing in this definition ties the pair together.
                Name = "MinLength",
                Label = "Min Zero-Lag Length",
                Type = ParameterType.Integer,
                DefaultValue = 25,
                OptimizationRange = new ParameterOptimizationRange(10, 40, 1)
            },
            new()
            {
                Name = "MaxLength",
                Label = "Max Zero-Lag Length",
                Type = ParameterType.Integer,
                DefaultValue = 36,
                OptimizationRange = new ParameterOptimizationRange(25, 60, 1)
            },
            new()
            {
                Name = "MinLead",
                Label = "Min Voss Lead",
                Type = ParameterType.Integer,
                DefaultValue = 2,
                OptimizationRange = new ParameterOptimizationRange(1, 5, 1)
            },
            new()
            {
                Name = "MaxLead",
                Label = "Max Voss Lead",
                Type = ParameterType.Integer,
                DefaultValue = 6,
                OptimizationRange = new ParameterOptimizationRange(3, 10, 1)
            },
            new()
            {
                Name = "InSample",
                Label = "Lookback Bars",
                Type = ParameterType.Integer,
                DefaultValue = 270,
                OptimizationRange = new ParameterOptimizationRange(100, 500, 10)
            },
            new()
            {
                Name = "LSB",
                Label = "Long/Short Bias",
                Type = ParameterType.Integer,
                DefaultValue = 0,
                OptimizationRange = new ParameterOptimizationRange(-1, 1, 1)
            },
            new()
            {
                Name = "EntryTimeStr",
                Label = "Entry Start Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "09:30"
            },
            new()
            {
                Name = "ExitTimeStr",
                Label = "Exit Cutoff Time (HH:mm)",
                Type = ParameterType.String,
                DefaultValue = "15:00"
            }
        }
    };
}
