/*
 * Holds the catalogue of chart indicators and overlays. Each built-in name maps to a private
 * factory that builds a new IndicatorFinalObject, filling in its parameters, input kinds, default
 * values, plots, fills and optional signal-sweep presets. Callers list names through
 * GetAvailableIndicators or GetAvailableOverlays, then pass a chosen name back to GetIndicator or
 * GetOverlay, which strip the " - Plugin" suffix the listing added. Two static maps, filled by
 * RegisterPluginIndicator, are checked before the built-ins, and their entries are handed out as
 * copies made by CloneIndicatorDefinition. ChartThemes separately turns a plot name into a
 * light-mode or dark-mode palette color.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;
using System.Windows.Media;

/// <summary>
/// Static, with no instance state. The only shared mutable state is the pair of plugin maps below,
/// which persist for the life of the process once filled. Built-in definitions are never stored;
/// each lookup builds them again from scratch.
/// </summary>
public static class IndicatorDefinitions
{
        /// <summary>
        /// Maps plot names to colors by exact, case-sensitive string comparison. A plot named
        /// "Upper Band" with a space, as in the Bollinger definition, therefore gets the fallback
        /// color rather than the band color. Both palettes handle the same set of names, so a plot
        /// keeps a recognisable role when the theme changes.
        /// </summary>
        public static class ChartThemes
        {
                /// <summary>
                /// Tests plotName against a fixed sequence of names and returns on the first match.
                /// The result depends only on plotName and, for "Line", on index. A null plotName
                /// compares unequal to every literal under string ==, so it falls through to the
                /// final Black without throwing.
                /// </summary>
                public static Color GetLightModeColor(string indicatorName, string plotName, int index = 0)
                {
                        // Each test is an ordinal, case-sensitive equality check, so "signal" or
                        // "Signal " with a trailing space do not match and fall through to the
                        // default color.
                        if (plotName == "Signal")
                                return Colors.DarkRed;
                        if (plotName == "Histogram")
                                return Colors.DarkGreen;
                        // UpperBand and LowerBand share one color, so a pair of band lines looks
                        // identical; only the middle band is set apart, in Black.
                        if (plotName == "UpperBand")
                                return Colors.Gray;
                        if (plotName == "LowerBand")
                                return Colors.Gray;
                        if (plotName == "MiddleBand")
                                return Colors.Black;
                        // "Line" is the only name whose color varies with index. Every other name
                        // ignores index, so passing different indexes for a "Signal" plot still
                        // gives the same color each time.
                        if (plotName == "Line")
                        {
                                // Eight entries. The index wraps with the remainder, so index 9
                                // gives 9 % 8 = 1, which is Green, and index 8 starts again at
                                // DarkBlue. The array is rebuilt on every call, and editing it
                                // changes the light palette only.
                                Color[] lineColors =
                                {
                                        Colors.DarkBlue, Colors.Green, Colors.Red, Colors.DarkBlue,
                                        Colors.Purple, Colors.Brown, Colors.Navy, Colors.DarkOrange
                                };
                                // The index must not be negative. The C# remainder keeps the sign
                                // of the dividend, so index -1 gives -1 % 8 = -1, and the array
                                // access throws IndexOutOfRangeException instead of wrapping to
                                // the last color.
                                return lineColors[index % lineColors.Length];
                        }
                        // Any name not handled above, including null and the spaced band names,
                        // gets Black.
                        return Colors.Black;
                }

                /// <summary>
                /// Mirrors GetLightModeColor case for case, with colors picked for a dark
                /// background. When a new plot name is added to one method, it has to be added to
                /// the other as well. Otherwise the name gets a specific color in one theme and the
                /// generic fallback in the other.
                /// </summary>
                public static Color GetDarkModeColor(string indicatorName, string plotName, int index = 0)
                {
                        // Signal becomes Orange here and DarkRed in light mode. Histogram likewise
                        // becomes LightGreen here and DarkGreen in light mode.
                        if (plotName == "Signal")
                                return Colors.Orange;
                        if (plotName == "Histogram")
                                return Colors.LightGreen;
                        if (plotName == "UpperBand")
                                return Colors.LightGray;
                        if (plotName == "LowerBand")
                                return Colors.LightGray;
                        if (plotName == "MiddleBand")
                                return Colors.White;
                        // As in light mode, only "Line" consults index. The wrap arithmetic is the
                        // same, so an index picks the same slot position in both palettes.
                        if (plotName == "Line")
                        {
                                // Same eight-slot wrap as the light palette. Index 10 gives 10 % 8
                                // = 2, which is OrangeRed here and Red in light mode, so a given
                                // index pairs the same slot across themes. The same non-negative
                                // rule for index applies.
                                Color[] lineColors =
                                {
                                        Colors.Cyan, Colors.Lime, Colors.OrangeRed, Colors.Yellow,
                                        Colors.Magenta, Colors.Cyan, Colors.LightGreen, Colors.Orange
                                };
                                return lineColors[index % lineColors.Length];
                        }
                        // Unmatched names get White, the counterpart of Black in light mode.
                        return Colors.White;
                }

                /// <summary>
                /// Only the exact string "Dark Mode" selects the dark palette. Any other value,
                /// including null or "dark mode" in lower case, yields the light palette.
                /// </summary>
                public static Color GetThemeColor(string themeName, string indicatorName, string plotName)
                {
                        // No index is forwarded, so the default 0 applies. A "Line" plot resolved
                        // through this method therefore always gets slot 0: DarkBlue in light mode
                        // and Cyan in dark mode.
                        return themeName == "Dark Mode" ?
                                GetDarkModeColor(indicatorName, plotName) :
                                GetLightModeColor(indicatorName, plotName);
                }
        }
        /// <summary>
        /// Plugin definitions none of whose plots sit on the "Main" panel or have an empty panel,
        /// keyed by the definition's Name. Only RegisterPluginIndicator writes to this map;
        /// GetIndicator and GetAvailableIndicators read it.
        /// </summary>
        private static readonly Dictionary<string, IndicatorFinalObject> _pluginIndicators = new Dictionary<string, IndicatorFinalObject>();
        /// <summary>
        /// Plugin definitions with at least one plot on "Main" or with no panel named, keyed by
        /// Name. GetOverlay and GetAvailableOverlays read this map; no other method here does.
        /// </summary>
        private static readonly Dictionary<string, IndicatorFinalObject> _pluginOverlays = new Dictionary<string, IndicatorFinalObject>();

        /// <summary>
        /// Files a plugin definition into one of the two maps according to its plots. The instance
        /// itself is stored, and copying happens later, once per lookup. A later registration under
        /// the same Name replaces the earlier entry only in the map that registration lands in.
        /// </summary>
        public static void RegisterPluginIndicator(IndicatorFinalObject definition)
        {
                // A null definition is dropped without raising, and no entry is written.
                if (definition == null) return;
                // One matching plot is enough: a definition with one plot on "Main" and another on
                // a second panel still becomes an overlay. An empty Plots list matches nothing, so
                // the definition is filed as an indicator. A null Plots list makes Any throw
                // ArgumentNullException, and a null Name makes the dictionary indexer throw the
                // same exception. This test applies to plugins only. Built-ins are assigned to
                // indicators or overlays by hand in the two switches, and most of them use "Main"
                // for every plot whichever list they belong to.
                if (definition.Plots.Any(p => p.Panel == "Main" || string.IsNullOrEmpty(p.Panel)))
                        _pluginOverlays[definition.Name] = definition;
                else
                        _pluginIndicators[definition.Name] = definition;
        }

        /// <summary>
        /// Builds a copy of a definition so callers can change its settings, plots or presets
        /// without touching the registered plugin object. Scalars are copied by assignment, and the
        /// top-level collections are rebuilt as new lists or dictionaries. Plots, transformations,
        /// addons, custom inputs and alerts are rebuilt item by item. A few nested values, such as
        /// each plot's ConditionalColors, are assigned as they are rather than rebuilt.
        /// </summary>
        private static IndicatorFinalObject? CloneIndicatorDefinition(IndicatorFinalObject source)
        {
                // Returns null for null input. The two lookup callers never reach this case:
                // TryGetValue only succeeds when a value is stored, and RegisterPluginIndicator
                // refuses null.
                if (source == null)
                        return null;

                // Only the Name goes through the constructor; every other scalar listed here is
                // set in the initializer. A property not named in this list keeps whatever the
                // constructor gives it. A new scalar property on the definition type therefore has
                // to be added here, or clones of plugins will not carry it.
                var clone = new IndicatorFinalObject(source.Name)
                {
                        Description = source.Description,
                        Category = source.Category,
                        PrimaryTag = source.PrimaryTag,
                        SecondaryTags = source.SecondaryTags,
                        Creator = source.Creator,
                        Version = source.Version,
                        BriefDescription = source.BriefDescription,
                        Notes = source.Notes,
                        Formula = source.Formula,
                        CalculationMethodName = source.CalculationMethodName,
                        MinimumDataPoints = source.MinimumDataPoints,
                        UsesLibrary = source.UsesLibrary,
                        UsesCustomDateTime = source.UsesCustomDateTime,
                        FutureProjectionBars = source.FutureProjectionBars,
                        DisplayPanel = source.DisplayPanel,
                        ScaleType = source.ScaleType,
                        YAxisPosition = source.YAxisPosition,
                        MinValue = source.MinValue,
                        MaxValue = source.MaxValue,
                        ShowLabels = source.ShowLabels,
                        PlotStyle = source.PlotStyle,
                        HasZoneDisplay = source.HasZoneDisplay,
                        IsFavorite = source.IsFavorite,
                        IsRecent = source.IsRecent,
                        PluginType = source.PluginType,
                        AlertMessage = source.AlertMessage,
                        AlertSoundFile = source.AlertSoundFile,
                        LastUpdated = source.LastUpdated
                };

                // A null source list becomes an empty one, so a clone never carries null
                // Parameters or CalcOptions, even when the registered plugin did. A non-null list
                // is copied into a fresh list in the same order.
                clone.Parameters = source.Parameters != null ? new List<string>(source.Parameters) : new List<string>();
                clone.CalcOptions = source.CalcOptions != null ? new List<string>(source.CalcOptions) : new List<string>();
                // The dictionaries are new, so adding or removing a key on the clone leaves the
                // plugin's registered defaults untouched. The object values are placed into the
                // new dictionary unchanged.
                clone.DefaultSettings = source.DefaultSettings != null ? new Dictionary<string, object>(source.DefaultSettings) : new Dictionary<string, object>();
                clone.InputTypes = source.InputTypes != null ? new Dictionary<string, string>(source.InputTypes) : new Dictionary<string, string>();
                // CalculationParameters follows the same pattern: a new dictionary from the source
                // entries, or an empty one when the source has none.
                clone.CalculationParameters = source.CalculationParameters != null ? new Dictionary<string, object>(source.CalculationParameters) : new Dictionary<string, object>();
                // Each option list is copied into a new list per key, so editing one dropdown's
                // choices on the clone does not reach the source. A null list stored under any key
                // makes the List constructor throw ArgumentNullException. When the source has no
                // DropdownOptions at all, the clone keeps what the constructor gave it.
                if (source.DropdownOptions != null)
                        clone.DropdownOptions = source.DropdownOptions.ToDictionary(k => k.Key, v => new List<string>(v.Value));

                // Clone plots
                if (source.Plots != null)
                {
                        // Adds to the Plots collection the fresh clone already holds, in source
                        // order, so plot positions in the clone match those in the plugin.
                        foreach (var plot in source.Plots)
                        {
                                // EnhancedPlot is tested first so its extra fill and style
                                // properties are carried over. The else branch rebuilds every
                                // other plot as a plain IndicatorFinalPlot. A plot of some other
                                // derived type therefore comes back as the base type, with only
                                // the properties listed there.
                                if (plot is EnhancedPlot enhancedPlot)
                                {
                                        // Panel is set in the initializer because this constructor
                                        // takes no panel argument. The definitions below build
                                        // their fill plots the same way. FillBaseline, FillColor,
                                        // EnableFill and ZOrder are copied, so a cloned fill keeps
                                        // its level, color and stacking value.
                                        clone.Plots.Add(new EnhancedPlot(enhancedPlot.Name, enhancedPlot.LineColor, enhancedPlot.LineThickness)
                                        {
                                                DisplayName = enhancedPlot.DisplayName,
                                                Panel = enhancedPlot.Panel,
                                                ShowInTooltip = enhancedPlot.ShowInTooltip,
                                                SupportsZoneDisplay = enhancedPlot.SupportsZoneDisplay,
                                                ColorMode = enhancedPlot.ColorMode,
                                                CustomColor = enhancedPlot.CustomColor,
                                                ThemeColorIndex = enhancedPlot.ThemeColorIndex,
                                                ConditionalColors = enhancedPlot.ConditionalColors,
                                                PlotStyle = enhancedPlot.PlotStyle,
                                                ZOrder = enhancedPlot.ZOrder,
                                                Transparency = enhancedPlot.Transparency,
                                                LineStyle = enhancedPlot.LineStyle,
                                                EnableFill = enhancedPlot.EnableFill,
                                                FillBaseline = enhancedPlot.FillBaseline,
                                                FillColor = enhancedPlot.FillColor
                                        });
                                }
                                else
                                {
                                        // Plain plots pass their panel through the four-argument
                                        // constructor. After that, only the properties listed in
                                        // the initializer are carried over, and PlotStyle and
                                        // LineStyle are not among them.
                                        clone.Plots.Add(new IndicatorFinalPlot(plot.Name, plot.LineColor, plot.LineThickness, plot.Panel)
                                        {
                                                DisplayName = plot.DisplayName,
                                                ShowInTooltip = plot.ShowInTooltip,
                                                SupportsZoneDisplay = plot.SupportsZoneDisplay,
                                                ColorMode = plot.ColorMode,
                                                CustomColor = plot.CustomColor,
                                                ThemeColorIndex = plot.ThemeColorIndex,
                                                ConditionalColors = plot.ConditionalColors
                                        });
                                }
                        }
                }

                // Clone transformations
                if (source.Transformations != null)
                {
                        // Each transformation is rebuilt from its name with a fresh parameter set,
                        // so the clone's transformations can be edited independently. Entries are
                        // appended in source order.
                        foreach (var transformation in source.Transformations)
                        {
                                var transformationClone = new TransformationDefinition(transformation.Name);
                                // A null DefaultParameters on the source simply adds nothing, and
                                // the rebuilt transformation keeps the parameters its constructor
                                // set up.
                                if (transformation.DefaultParameters != null)
                                {
                                        foreach (KeyValuePair<string, object> param in transformation.DefaultParameters)
                                        {
                                                // Uses indexer assignment rather than Add, so a key
                                                // that the new object already holds is overwritten
                                                // instead of raising a duplicate-key error.
                                                transformationClone.DefaultParameters[param.Key] = param.Value;
                                        }
                                }
                                clone.Transformations.Add(transformationClone);
                        }
                }

                // Clone addons
                if (source.Addons != null)
                {
                        // Addons follow the same rebuild as transformations: a new object from the
                        // name, then each default parameter copied across by key.
                        foreach (var addon in source.Addons)
                        {
                                var addonClone = new AddonDefinition(addon.Name);
                                if (addon.DefaultParameters != null)
                                {
                                        foreach (KeyValuePair<string, object> param in addon.DefaultParameters)
                                        {
                                                // Indexer assignment again, so a key already present
                                                // on the new addon takes the source's value.
                                                addonClone.DefaultParameters[param.Key] = param.Value;
                                        }
                                }
                                clone.Addons.Add(addonClone);
                        }
                }

                // Clone custom input sources
                if (source.CustomInputSources != null)
                {
                        // Custom inputs are rebuilt field by field. Their Parameters dictionary is
                        // copied into a new one, or replaced by an empty one when the source holds
                        // null.
                        foreach (var customInput in source.CustomInputSources)
                        {
                                var inputClone = new CustomInputSource
                                {
                                        SourceName = customInput.SourceName,
                                        SourceType = customInput.SourceType,
                                        OutputName = customInput.OutputName,
                                        Parameters = customInput.Parameters != null ? new Dictionary<string, object>(customInput.Parameters) : new Dictionary<string, object>()
                                };
                                // Appended in source order into the clone's CustomInputSources,
                                // which must already exist on the freshly constructed object for
                                // Add to work.
                                clone.CustomInputSources.Add(inputClone);
                        }
                }

                // Clone alert conditions
                if (source.AlertConditions != null)
                {
                        // Each alert is rebuilt through the constructor from type, condition text
                        // and value. CompareToIndicator is then set in the initializer; any other
                        // AlertCondition property keeps its constructor value.
                        foreach (var alert in source.AlertConditions)
                        {
                                clone.AlertConditions.Add(new AlertCondition(alert.Type, alert.Condition, alert.Value)
                                {
                                        CompareToIndicator = alert.CompareToIndicator
                                });
                        }
                }

                // Clone zones if they exist
                if (source.Zones != null)
                {
                        // A new list, so adding or removing zones on the clone leaves the source
                        // list unchanged. When the source has no zones, the clone keeps the
                        // constructor's value.
                        clone.Zones = new List<IndicatorZone>(source.Zones);
                }

                // Clone area fills if they exist
                if (source.AreaFills != null)
                {
                        // Same treatment as Zones: a new list built from the source's
                        // AreaFillConfig items, or the constructor's value when the source holds
                        // null.
                        clone.AreaFills = new List<AreaFillConfig>(source.AreaFills);
                }

                // Clone bar colors if they exist
                if (source.BarColors != null)
                {
                        // The new list is filled from the source items, so the clone colors bars
                        // through the same ColoringLogic delegates as the registered plugin.
                        clone.BarColors = new List<BarColorConfig>(source.BarColors);
                }

                // Clone signal method presets (factory metadata — never per-user state)
                if (source.SignalMethodPresets != null && source.SignalMethodPresets.Count > 0)
                {
                        clone.SignalMethodPresets = new List<SignalMethodPreset>(source.SignalMethodPresets);
                }

                return clone;
        }

        /// <summary>
        /// Resolves a name from GetAvailableIndicators to a new definition. A plugin with the
        /// stripped name is cloned and returned; otherwise the name goes to the built-in switch.
        /// Because plugins are checked first, a plugin registered as "RSI" replaces the built-in
        /// RSI for both "RSI" and "RSI - Plugin". A null name throws NullReferenceException at
        /// Replace. An unknown name returns null; the null! only silences the nullable warning, so
        /// callers must check the result.
        /// </summary>
        public static IndicatorFinalObject GetIndicator(string indicatorName)
        {
                // Removes every occurrence of the suffix, not just a trailing one, so "MyOsc -
                // Plugin" becomes "MyOsc". A built-in name passed with the suffix, such as "CCI -
                // Plugin", becomes "CCI" and falls through to the built-in when no plugin has that
                // name.
                var normalizedName = indicatorName.Replace(" - Plugin", "");
                // Only the indicator map is consulted. A plugin that RegisterPluginIndicator filed
                // as an overlay is not found here, even by its exact name.
                if (_pluginIndicators.TryGetValue(normalizedName, out var pluginDef))
                        return CloneIndicatorDefinition(pluginDef);
                // Each arm calls a factory that builds a new object with new collections, so
                // separate calls share no lists or dictionaries, and a caller may change the
                // returned definition freely. Matching is exact and case-sensitive, and the keys
                // must stay identical to the strings in GetAvailableIndicators. The display name
                // "MA Dispersion Index" routes to DefineTVI.
                return normalizedName switch
                {
                        "RSI" => DefineRSI(),
                        "ApirineSlowRSI" => DefineApirineSlowRSI(),
                        "DoubleSmoothedRSI" => DefineDoubleSmoothedRSI(),
                        "DominantCycleTunedRSI" => DefineDominantCycleTunedRSI(),
                        "SelfAdjustingRSI" => DefineSelfAdjustingRSI(),
                        "MACD" => DefineMACD(),
                        "CMO" => DefineCMO(),
                        "ADX" => DefineADX(),
                        "MurreyMathOsc" => DefineMurreyMathOsc(),
                        "Stochastics" => DefineStochastics(),
                        "SchaffTrendCycle" => DefineSchaffTrendCycle(),
                        "SMI" => DefineSMI(),
                        "CCI" => DefineCCI(),
                        "StochasticRSI" => DefineStochasticRSI(),
                        "MoneyFlowIndex" => DefineMoneyFlowIndex(),
                        "IFTOscillator" => DefineIFTOscillator(),
                        "MA Dispersion Index" => DefineTVI(),
                        "AdaptiveSchaffTrend" => DefineAdaptiveSchaffTrend(),
                        "TrendAdaptive" => DefineTrendAdaptive(),
                        "AdaptiveCosine" => DefineAdaptiveCosine(),
                        "ZeroLag" => DefineZeroLag(),
                        "Average True Range" => DefineAverageTrueRange(),
                        "Normalized ATR" => DefineNormalizedATR(),
                        "Trend Intensity Index" => DefineTrendIntensityIndex(),
                        "Wave Trend Oscillator" => DefineWaveTrendOscillator(),
                        "Price Volume Trend" => DefinePriceVolumeTrend(),
                        _ => null!
                };
        }

        /// <summary>
        /// Lists built-in indicator names, followed by one entry per plugin indicator with " -
        /// Plugin" appended. Those suffixed names are the form GetIndicator strips back. A new list
        /// is built on each call, so callers may sort or filter it without affecting later calls.
        /// </summary>
        public static List<string> GetAvailableIndicators()
        {
                // These literals must stay in step with the switch in GetIndicator. A name listed
                // here but missing from the switch would resolve to null when chosen.
                var list = new List<string>
                {
                        "RSI",
                        "ApirineSlowRSI",
                        "DoubleSmoothedRSI",
                        "DominantCycleTunedRSI",
                        "SelfAdjustingRSI",
                        "MACD",
                        "CMO",
                        "ADX",
                        "MurreyMathOsc",
                        "Stochastics",
                        "SchaffTrendCycle",
                        "SMI",
                        "CCI",
                        "StochasticRSI",
                        "MoneyFlowIndex",
                        "IFTOscillator",
                        "MA Dispersion Index",
                        "AdaptiveSchaffTrend",
                        "TrendAdaptive",
                        "AdaptiveCosine",
                        "ZeroLag",
                        "Average True Range",
                        "Normalized ATR",
                        "Trend Intensity Index",
                        "Wave Trend Oscillator",
                        "Price Volume Trend"
                };
                // Plugin names follow the built-ins in the map's enumeration order, which
                // Dictionary does not promise to be registration order. A plugin named like a
                // built-in appears twice, once plain and once suffixed, and GetIndicator resolves
                // both entries to the plugin.
                list.AddRange(_pluginIndicators.Keys.Select(k => k + " - Plugin"));
                return list;
        }

        /// <summary>
        /// Overlay counterpart of GetIndicator. It strips " - Plugin", checks the overlay plugin
        /// map first, then falls back to the built-in overlay switch. Built-in overlays come back
        /// as new objects and plugins as clones. Unknown names return null, and a null name throws
        /// at Replace.
        /// </summary>
        public static IndicatorFinalObject GetOverlay(string overlayName)
        {
                var normalizedName = overlayName.Replace(" - Plugin", "");
                // Plugin overlays are found only in _pluginOverlays. A plugin filed as an
                // indicator is not visible to this method.
                if (_pluginOverlays.TryGetValue(normalizedName, out var pluginDef))
                        return CloneIndicatorDefinition(pluginDef);
                // Keys must match GetAvailableOverlays exactly. TradeSignals resolves here but is
                // not in that list, so only callers that already know the name can reach it.
                return normalizedName switch
                {
                        "Ichimoku" => DefineIchimoku(),
                        "SMA" => DefineSMA(),
                        "HullMA" => DefineHullMA(),
                        "Bollinger Bands" => DefineBollingerBands(),
                        "SuperTrend" => DefineSuperTrend(),
                        "AdaptiveSupertrend" => DefineAdaptiveSupertrend(),
                        "AdaptiveRSI" => DefineAdaptiveRSI(),
                        "ParabolicSAR" => DefineParabolicSAR(),
                        "MagicLevels" => DefineMagicLevels(),
                        "TradeSignals" => DefineTradeSignals(),
                        "IFTPaint" => DefineIFTPaint(),
                        "SchaffHiLite" => DefineSchaffHiLite(),
                        "Trend Step" => DefineTrendStep(),
                        "Coral Trend Indicator" => DefineCoralTrendIndicator(),
                        "DonchianChannel" => DefineDonchianChannel(),
                        _ => null!
                };
        }

        /// <summary>
        /// Built-in overlay names followed by plugin overlays suffixed with " - Plugin". A new list
        /// is built on each call.
        /// </summary>
        public static List<string> GetAvailableOverlays()
        {
                // These literals must stay in step with the GetOverlay switch; a listed name
                // without a switch arm would resolve to null.
                var list = new List<string>
                {
                        "Ichimoku",
                        "SMA",
                        "HullMA",
                        "Bollinger Bands",
                        "SuperTrend",
                        "AdaptiveSupertrend",
                        "AdaptiveRSI",
                        "ParabolicSAR",
                        "MagicLevels",
                        "IFTPaint",
                        "SchaffHiLite",
                        "Trend Step",
                        "Coral Trend Indicator",
                        "DonchianChannel"
                };
                // Same ordering rule as the indicator list: built-ins first, then plugins in the
                // map's enumeration order.
                list.AddRange(_pluginOverlays.Keys.Select(k => k + " - Plugin"));
                return list;
        }

        // Define Ichimoku Indicator
        private static IndicatorFinalObject DefineIchimoku()
        {
                // Sets only the three period settings and IsCore. CalcOptions and Plots are not
                // assigned, so they keep the constructor's values. The defaults 9, 26 and 52 are
                // boxed ints. The keys contain spaces and a hyphen, so any lookup must use them
                // exactly as written.
                return new IndicatorFinalObject("Ichimoku")
                {
                        IsCore = true,
                        Parameters = new List<string> { "Tenkan-Sen", "Kijun-Sen", "Senkou Span B" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Tenkan-Sen", "Numeric" },
                        { "Kijun-Sen", "Numeric" },
                        { "Senkou Span B", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Tenkan-Sen", 9 },
                        { "Kijun-Sen", 26 },
                        { "Senkou Span B", 52 }
                }
                };
        }

        private static IndicatorFinalObject DefineSMA()
        {
                // A single-period overlay on the close, with one line plot on the main panel. The
                // plot Name "SMA Line" differs from the definition Name "SMA", and the Period
                // default 14 is a boxed int.
                return new IndicatorFinalObject("SMA")
                {
                        IsCore = true,
                        Parameters = new List<string> { "Period" },
                        InputTypes = new Dictionary<string, string> { { "Period", "Numeric" } },
                        DefaultSettings = new Dictionary<string, object> { { "Period", 14 } },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("SMA Line", Colors.Blue, 2, "Main")
                }
                };
        }

        private static void DumpIndicatorPlots(IndicatorFinalObject indicator)
        {
                foreach (var plot in indicator.Plots)
                {
                }
        }

        private static IndicatorFinalObject DefineAdaptiveCosine()
        {
                // Three settings: two ints, BarsInCycle 41 and EstDelta 2, and one double,
                // CycleAmpl 6.0. Plots starts as an empty list here and is filled below, so the
                // order of the Add calls sets the plot order.
                var indicator = new IndicatorFinalObject("AdaptiveCosine")
                {
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Ehlers | IndicatorSecondaryTag.Adaptive,
                        Parameters = new List<string> { "BarsInCycle", "EstDelta", "CycleAmpl" },
                        InputTypes = new Dictionary<string, string>
                        {
                                { "BarsInCycle", "Numeric" },
                                { "EstDelta", "Numeric" },
                                { "CycleAmpl", "Numeric" }
                        },
                        DefaultSettings = new Dictionary<string, object>
                        {
                                { "BarsInCycle", 41 },
                                { "EstDelta", 2 },
                                { "CycleAmpl", 6.0 }
                        },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>()
                };

                // The up plot is added before the down plot. Each gets a spaced DisplayName while
                // its Name stays unspaced, and both sit on the "Main" panel in green and red
                // respectively.
                var upPlot = new IndicatorFinalPlot("CosineUp", Colors.Green, 2, "Main");
                upPlot.DisplayName = "Cosine Up";
                indicator.Plots.Add(upPlot);

                var downPlot = new IndicatorFinalPlot("CosineDown", Colors.Red, 2, "Main");
                downPlot.DisplayName = "Cosine Down";
                indicator.Plots.Add(downPlot);

                // Expose two sweepable parameters for the Cosine direction rule.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                // The Tunables name BarsInCycle and EstDelta, the two int
                                // settings, with the same spelling as the DefaultSettings keys
                                // above. CycleAmpl is pinned in Fixed at 6.0, its default value,
                                // so only the two cycle settings vary. The default BarsInCycle of
                                // 41 lies between the bounds 20 and 150, and EstDelta 2 lies
                                // between 1 and 7.
                                PresetKey  = "AdaptiveCosine_Direction",
                                StyleHint  = "Trend",
                                Direction  = SignalDirection.Both,
                                Tunables   = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("BarsInCycle", 20, 150, 10),
                                        new MethodParamMeta("EstDelta",     1,   7,  1)
                                },
                                Fixed      = new Dictionary<string, object>
                                {
                                        ["CycleAmpl"] = 6.0
                                },
                                RuleNames  = new string[] { "Direction" }
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineAdaptiveR()
        {
                var indicator = new IndicatorFinalObject("AdaptiveR")
                {
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.Adaptive
                };

                indicator.Parameters = new List<string> { "Period" };
                indicator.HasZoneDisplay = false;
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Period", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 9 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("AR", Colors.Black, 1.5, "Main") { DisplayName = "Adaptive R" });

                return indicator;
        }

        private static IndicatorFinalObject DefineAdaptiveRSI()
        {
                // Reached through GetOverlay, not GetIndicator, and draws one orange line. The
                // MAType default, WildersSmoothingMethod, is one of the four strings offered in
                // DropdownOptions below.
                var indicator = new IndicatorFinalObject("AdaptiveRSI")
                {
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI | IndicatorSecondaryTag.Adaptive
                };

                // Parameters, InputTypes and DefaultSettings all use the keys MAType and Length.
                // The InputTypes value "Dropdown" pairs MAType with its option list in
                // DropdownOptions.
                indicator.Parameters = new List<string> { "MAType", "Length" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "MAType", "Dropdown" },
                { "Length", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "MAType", "WildersSmoothingMethod" },
                        { "Length", 14 }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
        {
                { "MAType", new List<string> { "SimpleMovingAverage", "ExponentialMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
        };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("AdaptiveRSI", Colors.Orange, 2, "Main") { DisplayName = "Adaptive RSI" });

                return indicator;
        }

        private static IndicatorFinalObject DefineAdaptiveSchaffTrend()
        {
                // RatioX is a double 0.5; SmoothPeriod 3 and the two levels 25 and 75 are ints.
                // The levels feed the AreaFills below by their key names. Zones is set to an empty
                // list while HasZoneDisplay is false.
                var indicator = new IndicatorFinalObject("AdaptiveSchaffTrend")
                {
                        UsesLibrary = true,
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Schaff | IndicatorSecondaryTag.Adaptive
                };
                indicator.Parameters = new List<string> { "RatioX", "SmoothPeriod", "SupportLevel", "ResistanceLevel" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "RatioX", "Numeric" },
                        { "SmoothPeriod", "Numeric" },
                        { "SupportLevel", "Numeric" },
                        { "ResistanceLevel", "Numeric" }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "RatioX", 0.5 },
                        { "SmoothPeriod", 3 },
                        { "SupportLevel", 25 },
                        { "ResistanceLevel", 75 }
                };
                // Asks for High, Low and Close. The definition is listed with indicators in
                // GetIndicator even though every plot uses the "Main" panel string.
                indicator.CalcOptions = new List<string> { "High", "Low", "Close" };
                indicator.HasZoneDisplay = false;
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Zones = new List<IndicatorZone>();
                // The main line comes first. The two fills and the two level lines follow it in
                // the list.
                indicator.Plots.Add(new IndicatorFinalPlot("SchTrend", Colors.DarkOrange, 1.5, "Main") { DisplayName = "Adaptive Schaff Trend" });

                // Add transparent fill area plots for Resistance/Support (FillAbove/FillBelow styles)
                indicator.Plots.Add(new EnhancedPlot("SchTrend_Fill", Colors.Transparent, 0)
                {
                        DisplayName = "Fill Above Resistance",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = 75.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // FillBaseline is 25.0 here and 75.0 on the fill above. These copy the default
                // SupportLevel and ResistanceLevel as fixed numbers, so changing those settings
                // does not move the baselines, whereas the AreaFills entries name the settings. An
                // alpha of 80 out of 255 makes the fill about 31 percent opaque.
                indicator.Plots.Add(new EnhancedPlot("SchTrend_SupportFill", Colors.Transparent, 0)
                {
                        DisplayName = "Fill Below Support",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = 25.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add hidden Support and Resistance plots for area fill referencing
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.Green, 1, "Main") { DisplayName = "Support", ShowInTooltip = false });
                // Resistance follows Support. The Names Support and Resistance are the same ones
                // the RSI, CCI, CMO and MoneyFlowIndex definitions use for their level lines.
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.Red, 1, "Main") { DisplayName = "Resistance", ShowInTooltip = false });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "ResistanceLevel", AreaFillType.AboveLevel, "SchTrend")
                        {
                                // The second argument names the setting key ResistanceLevel and
                                // the last names the plot SchTrend; both strings are identical to
                                // the DefaultSettings key and plot Name above. FillColor alpha 80
                                // gives 80 / 255 ≈ 0.31, close to the Opacity of 0.3 set alongside
                                // it.
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "SupportLevel", AreaFillType.BelowLevel, "SchTrend")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineAdaptiveSupertrend()
        {
                // Nine numeric settings. The defaults place each base value between its bounds:
                // ATR length 10 ≤ 14 ≤ 25 and multiplier 1.5 ≤ 2.0 ≤ 3.0. Doubles and ints are
                // mixed, so readers of these boxed values must convert rather than unbox to one
                // type. DisplayPanel is MainChart, and GetOverlay is the route that reaches this
                // definition.
                return new IndicatorFinalObject("AdaptiveSupertrend")
                {
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.ATR | IndicatorSecondaryTag.Adaptive,
                        Parameters = new List<string> { "BaseAtrLength", "BaseMultiplier", "AdaptivePeriod", "VolRegimeLength", "SmoothingPeriod", "MaxAtrLength", "MinAtrLength", "MaxMultiplier", "MinMultiplier" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "BaseAtrLength", "Numeric" },
                        { "BaseMultiplier", "Numeric" },
                        { "AdaptivePeriod", "Numeric" },
                        { "VolRegimeLength", "Numeric" },
                        { "SmoothingPeriod", "Numeric" },
                        { "MaxAtrLength", "Numeric" },
                        { "MinAtrLength", "Numeric" },
                        { "MaxMultiplier", "Numeric" },
                        { "MinMultiplier", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "BaseAtrLength", 14 },
                        { "BaseMultiplier", 2.0 },
                        { "AdaptivePeriod", 30 },
                        { "VolRegimeLength", 100 },
                        { "SmoothingPeriod", 5 },
                        { "MaxAtrLength", 25 },
                        { "MinAtrLength", 10 },
                        { "MaxMultiplier", 3.0 },
                        { "MinMultiplier", 1.5 }
                },
                        CalcOptions = new List<string> { "High", "Low", "Close" },
                        DisplayPanel = PanelLocation.MainChart,
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("AdaptiveSupertrend", Colors.Blue, 2, "Main") { DisplayName = "Adaptive SuperTrend" }
                }
                };
        }

        private static IndicatorFinalObject DefineADX()
        {
                // Period defaults to 8, and the definition asks for High, Low and Close. Three
                // lines share the main panel: ADX, then +DI and -DI, the last two thinner at 1.5.
                var indicator = new IndicatorFinalObject("ADX")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.TrendStrength,
                        PrimaryTag = IndicatorPrimaryTag.Regime,
                        SecondaryTags = IndicatorSecondaryTag.None
                };

                indicator.Parameters = new List<string> { "Period" };
                indicator.InputTypes = new Dictionary<string, string> {
                {"Period", "Numeric"}
        };
                indicator.DefaultSettings = new Dictionary<string, object> {
                {"Period", 8}
        };
                indicator.CalcOptions = new List<string> { "High", "Low", "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("ADX", Colors.Blue, 2, "Main") { DisplayName = "ADX" });
                indicator.Plots.Add(new IndicatorFinalPlot("PlusDI", Colors.Green, 1.5, "Main") { DisplayName = "+DI" });
                // Last of the three lines. The two ribbon fills that follow set no FillBaseline,
                // unlike the level fills in the RSI-style definitions, so that property stays at
                // its constructor value. Each ribbon has a nonzero LineColor but a thickness of 0.
                indicator.Plots.Add(new IndicatorFinalPlot("MinusDI", Colors.Red, 1.5, "Main") { DisplayName = "-DI" });

                // DI Ribbon - green when PlusDI > MinusDI (bullish)
                indicator.Plots.Add(new EnhancedPlot("DI_PlusFill", Colors.Green, 0)
                {
                        DisplayName = "DI Ribbon (PlusDI > MinusDI)",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // DI Ribbon - red when MinusDI > PlusDI (bearish)
                indicator.Plots.Add(new EnhancedPlot("DI_MinusFill", Colors.Red, 0)
                {
                        DisplayName = "DI Ribbon (MinusDI > PlusDI)",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                return indicator;
        }

        private static IndicatorFinalObject DefineApirineSlowRSI()
        {
                // Seven settings. LowerPercentile 0.12 and UpperPercentile 0.88 are fractions that
                // sit symmetrically, 0.12 from each end of the 0–1 range, since 1 − 0.88 = 0.12.
                // LookbackLower is 60 and LookbackUpper is 0. The same four band settings with the
                // same values recur in DominantCycleTunedRSI, DoubleSmoothedRSI, SelfAdjustingRSI
                // and Normalized ATR.
                var indicator = new IndicatorFinalObject("ApirineSlowRSI")
                {
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI
                };

                // Parameter order here sets the order of the settings list, with MAType first. Its
                // InputTypes entry is "Dropdown" and all the others are "Numeric".
                indicator.Parameters = new List<string> { "MAType", "Length", "SmoothLength", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "MAType", "Dropdown" },
                { "Length", "Numeric" },
                { "SmoothLength", "Numeric" },
                { "LowerPercentile", "Numeric" },
                { "UpperPercentile", "Numeric" },
                { "LookbackLower", "Numeric" },
                { "LookbackUpper", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "MAType", "WildersSmoothingMethod" },
                        { "Length", 14 },
                        { "SmoothLength", 6 },
                        { "LowerPercentile", 0.12 },
                        { "UpperPercentile", 0.88 },
                        { "LookbackLower", 60 },
                        { "LookbackUpper", 0 }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
        {
                { "MAType", new List<string> { "SimpleMovingAverage", "ExponentialMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
        };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.Plots = new List<IndicatorFinalPlot>();
                // The main line uses the overload without a Color. The two band lines below get
                // red and green, with ColorMode Fixed and a matching CustomColor. Their Names,
                // UpperBand and LowerBand, are among the names ChartThemes handles.
                indicator.Plots.Add(new IndicatorFinalPlot("ApirineSlowRSI", 2.0, 0, "Main") { DisplayName = "Apirine Slow RSI" });
                indicator.Plots.Add(new IndicatorFinalPlot("UpperBand", Colors.Red, 1.0, "Main")
                {
                        DisplayName = "Upper Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Red
                });
                indicator.Plots.Add(new IndicatorFinalPlot("LowerBand", Colors.Green, 1.0, "Main")
                {
                        DisplayName = "Lower Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Green
                });

                return indicator;
        }

        private static IndicatorFinalObject DefineAverageTrueRange()
        {
                // Settings split into a primary average (AverageLength 14, AverageType Wilder) and
                // a second pass (Smooth 0, SmoothAverageType Hull). The AverageType options
                // include Wilder but the smoothing options do not, so the two dropdowns offer
                // different choices.
                var indicator = new IndicatorFinalObject("Average True Range")
                {
                        Description = "Average True Range (ATR) measures market volatility by decomposing the entire range of an asset price for that period. The True Range is the greatest of: (High - Low), abs(High - Previous Close), or abs(Low - Previous Close). ATR is then the moving average of these True Range values.",
                        Category = IndicatorCategory.Volatility,
                        PrimaryTag = IndicatorPrimaryTag.PositionSizing,
                        SecondaryTags = IndicatorSecondaryTag.ATR,
                        Creator = "J. Welles Wilder",
                        Version = "1.0",
                        BriefDescription = "Measures market volatility using True Range"
                };

                indicator.Parameters = new List<string> { "AverageLength", "AverageType", "Smooth", "SmoothAverageType" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "AverageLength", "Numeric" },
                { "AverageType", "Dropdown" },
                { "Smooth", "Numeric" },
                { "SmoothAverageType", "Dropdown" }
        };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
        {
                { "AverageType", new List<string> { "Wilder", "SMA", "Hull" } },
                { "SmoothAverageType", new List<string> { "SMA", "Hull" } }
        };
                // Both dropdown defaults, Wilder and Hull, appear in their own option lists above.
                // Smooth is a boxed int 0.
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "AverageLength", 14 },
                        { "AverageType", "Wilder" },
                        { "Smooth", 0 },
                        { "SmoothAverageType", "Hull" }
                };
                // Asks for all four price fields. MinimumDataPoints equals the default
                // AverageLength of 14. It is a fixed value, so raising AverageLength does not
                // raise it.
                indicator.CalcOptions = new List<string> { "Open", "High", "Low", "Close" };
                indicator.UsesLibrary = false;
                indicator.UsesCustomDateTime = false;
                indicator.MinimumDataPoints = 14;
                // DisplayPanel is SeparatePanel while each plot's panel string is "Main". The two
                // are set independently, and RegisterPluginIndicator looks only at the plot
                // strings.
                indicator.DisplayPanel = PanelLocation.SeparatePanel;
                indicator.PlotStyle = PlotType.Line;
                indicator.Plots = new List<IndicatorFinalPlot>();
                // ATR and SmoothedATR are both built with the Color-less overload and both show in
                // tooltips.
                indicator.Plots.Add(new IndicatorFinalPlot("ATR", 2, 0, "Main") { DisplayName = "ATR", ShowInTooltip = true });
                indicator.Plots.Add(new IndicatorFinalPlot("SmoothedATR", 2, 1, "Main") { DisplayName = "Smoothed ATR", ShowInTooltip = true });

                return indicator;
        }

        private static IndicatorFinalObject DefineBollingerBands()
        {
                // The three band plots are named with spaces: "Upper Band", "Middle Band" and
                // "Lower Band". ChartThemes matches only the unspaced UpperBand, MiddleBand and
                // LowerBand, so if these names reach it they get the fallback color. Period 20 is
                // an int and Standard Deviation 2.0 a double.
                return new IndicatorFinalObject("Bollinger Bands")
                {
                        IsCore = true,
                        Category = IndicatorCategory.Volatility,
                        PrimaryTag = IndicatorPrimaryTag.SqueezeSetup,
                        SecondaryTags = IndicatorSecondaryTag.Bands,
                        Parameters = new List<string> { "Period", "Standard Deviation" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Period", "Numeric" },
                        { "Standard Deviation", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 20 },
                        { "Standard Deviation", 2.0 }
                },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("Upper Band", Colors.Red, 2, "Main"),
                        new IndicatorFinalPlot("Middle Band", Colors.Yellow, 2, "Main"),
                        new IndicatorFinalPlot("Lower Band", Colors.Green, 2, "Main")
                }
                };
        }

        private static IndicatorFinalObject DefineCCI()
        {
                var indicator = new IndicatorFinalObject("CCI")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.None
                };
                // Levels are symmetric about the midline, 100 and -100 around 0, unlike RSI's 70
                // and 30 around 50. All four values are boxed ints.
                indicator.Parameters = new List<string> { "Period", "ResistanceLevel", "SupportLevel", "MidlineLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Period", "Numeric" },
                { "ResistanceLevel", "Numeric" },
                { "SupportLevel", "Numeric" },
                { "MidlineLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 20 },
                        { "ResistanceLevel", 100 },
                        { "SupportLevel", -100 },
                        { "MidlineLevel", 0 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                // The main line comes first, then three level lines hidden from tooltips, then two
                // fills. RSI, CMO and MoneyFlowIndex use the same layout.
                indicator.Plots.Add(new IndicatorFinalPlot("CCI", Colors.Blue, 2, "Main") { DisplayName = "CCI" });
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Resistance" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Support" });
                indicator.Plots.Add(new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main") { ShowInTooltip = false, DisplayName = "Midline" });

                // Add transparent fill area plots for Resistance/Support
                indicator.Plots.Add(new EnhancedPlot("CCI_Fill", Colors.Transparent, 0)
                {
                        DisplayName = "CCI Fill Above Resistance",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = 100.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // A baseline of -100.0 matches the default SupportLevel, and the resistance fill
                // before it uses 100.0. Both are fixed numbers, not read from the settings.
                indicator.Plots.Add(new EnhancedPlot("CCI_SupportFill", Colors.Transparent, 0)
                {
                        DisplayName = "CCI Fill Below Support",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = -100.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "ResistanceLevel", AreaFillType.AboveLevel, "CCI")
                        {
                                // The same two AreaFills as RSI and CMO, keyed to ResistanceLevel
                                // and SupportLevel and drawn against the CCI plot Name.
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "SupportLevel", AreaFillType.BelowLevel, "CCI")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineCMO()
        {
                var indicator = new IndicatorFinalObject("CMO")
                {
                        UsesLibrary = true,
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.Momentum,
                        SecondaryTags = IndicatorSecondaryTag.None
                };
                // Levels default to 50 and -50 around a midline of 0, all boxed ints, with Period
                // 20.
                indicator.Parameters = new List<string> { "Period", "ResistanceLevel", "SupportLevel", "MidlineLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Period", "Numeric" },
                { "ResistanceLevel", "Numeric" },
                { "SupportLevel", "Numeric" },
                { "MidlineLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 20 },
                        { "ResistanceLevel", 50 },
                        { "SupportLevel", -50 },
                        { "MidlineLevel", 0 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("CMO", Colors.Blue, 2, "Main") { DisplayName = "CMO" });
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Resistance" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Support" });
                indicator.Plots.Add(new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main") { ShowInTooltip = false, DisplayName = "Midline" });

                // Add transparent fill area plots for Resistance/Support
                indicator.Plots.Add(new EnhancedPlot("CMO_Fill", Colors.Blue, 0)
                {
                        DisplayName = "CMO Fill Above Resistance",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = 50.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // Both CMO fill plots are given LineColor Blue rather than the Transparent used by
                // the CCI fills, with thickness 0. Baselines 50.0 and -50.0 copy the default
                // levels.
                indicator.Plots.Add(new EnhancedPlot("CMO_SupportFill", Colors.Blue, 0)
                {
                        DisplayName = "CMO Fill Below Support",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = -50.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "ResistanceLevel", AreaFillType.AboveLevel, "CMO")
                        {
                                // The AreaFills name the plot "CMO", which equals the main plot's
                                // Name added above.
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "SupportLevel", AreaFillType.BelowLevel, "CMO")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                // Three presets, each with its own PresetKey and a single rule name. CMO_Midline
                // fixes both ResistanceLevel and SupportLevel at 0, collapsing the bands onto the
                // zero line, while MidlineLevel is tuned between -40 and 70.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                // CMO_OBOS tunes ResistanceLevel from 0 to 50 and SupportLevel
                                // from -50 to 20, with MidlineLevel held at 0. CMO_Sustain names
                                // SustainLevel and SustainBars, keys that do not appear in this
                                // definition's Parameters or DefaultSettings, and holds the three
                                // levels at their defaults.
                                PresetKey = "CMO_Midline",
                                StyleHint = "Momentum",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period",       5,   40, 5),
                                        new MethodParamMeta("MidlineLevel", -40, 70, 5)
                                },
                                Fixed = new Dictionary<string, object>
                                {
                                        ["ResistanceLevel"] = 0,
                                        ["SupportLevel"]    = 0
                                },
                                RuleNames = new string[] { "ZeroCross" }
                        },
                        new SignalMethodPreset
                        {
                                PresetKey = "CMO_OBOS",
                                StyleHint = "MeanReversion",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period",          5, 40, 5),
                                        new MethodParamMeta("ResistanceLevel", 0, 50, 5),
                                        new MethodParamMeta("SupportLevel", -50, 20, 5)
                                },
                                Fixed = new Dictionary<string, object>
                                {
                                        ["MidlineLevel"] = 0
                                },
                                RuleNames = new string[] { "OBOS" }
                        },
                        new SignalMethodPreset
                        {
                                PresetKey = "CMO_Sustain",
                                StyleHint = "Momentum",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period",       3, 30,  1),
                                        new MethodParamMeta("SustainLevel", -30, 30, 5),
                                        new MethodParamMeta("SustainBars",  2,  8,  1)
                                },
                                Fixed = new Dictionary<string, object>
                                {
                                        ["ResistanceLevel"] = 50,
                                        ["SupportLevel"]    = -50,
                                        ["MidlineLevel"]    = 0
                                },
                                RuleNames = new string[] { "Sustain" }
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineColorExample()
        {
                var indicator = new IndicatorFinalObject("ColorExample")
                {
                        PrimaryTag = IndicatorPrimaryTag.None,
                        SecondaryTags = IndicatorSecondaryTag.None
                };

                indicator.Parameters = new List<string> { "Period" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Period", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 20 }
                };
                indicator.CalcOptions = new List<string> { "Close" };

                indicator.Plots = new List<IndicatorFinalPlot>();

                // Fixed color plot - always blue
                var fixedPlot = new IndicatorFinalPlot("FixedLine", Colors.Blue, 2, "Main");
                fixedPlot.DisplayName = "Fixed Blue Line";
                fixedPlot.ColorMode = PlotColorMode.Fixed;
                fixedPlot.CustomColor = Colors.Blue;
                indicator.Plots.Add(fixedPlot);

                // Theme-based color plot - adapts to current theme
                var themePlot = new IndicatorFinalPlot("ThemeLine", 2, 1, "Main");
                themePlot.DisplayName = "Theme-Based Line";
                indicator.Plots.Add(themePlot);

                // Conditional color plot - changes color based on value
                var conditionalConfig = new ConditionalColorConfig(Colors.Green, Colors.Red, Colors.Gray);
                var conditionalPlot = new IndicatorFinalPlot("ConditionalLine", 2, conditionalConfig, "Main");
                conditionalPlot.DisplayName = "Rising/Falling Line";
                indicator.Plots.Add(conditionalPlot);

                // Threshold-based color plot - changes color based on thresholds
                var thresholdConfig = new ConditionalColorConfig(80.0, 20.0, Colors.Orange, Colors.Purple, Colors.Yellow);
                var thresholdPlot = new IndicatorFinalPlot("ThresholdLine", 2, thresholdConfig, "Main");
                thresholdPlot.DisplayName = "Threshold-Based Line";
                indicator.Plots.Add(thresholdPlot);

                // Custom logic plot - demonstrates complex conditional logic
                var customConfig = new ConditionalColorConfig((current, previous) =>
                {
                        return (int)current % 2 == 0 ? Colors.Cyan : Colors.Magenta;
                });
                var customPlot = new IndicatorFinalPlot("CustomLine", 2, customConfig, "Main");
                customPlot.DisplayName = "Custom Logic Line";
                indicator.Plots.Add(customPlot);

                indicator.BriefDescription = "Demonstrates different color modes: fixed, theme-based, and conditional coloring";
                indicator.Category = IndicatorCategory.Other;

                return indicator;
        }

        private static IndicatorFinalObject DefineCoralTrendIndicator()
        {
                // Length 21 and CD 0.4, with MinimumDataPoints equal to the default Length.
                // Everything is set in one initializer, including a single 2.5-thick line on the
                // main chart that shows in tooltips.
                return new IndicatorFinalObject("Coral Trend Indicator")
                {
                        Description = "Coral Trend Indicator (CTI) uses multiple-pass smoothing to create a very smooth trend line with minimal lag. It's very smooth and visually appealing, making it useful for identifying major trends without noise. The multi-pass EMA smoothing removes most oscillations while maintaining reasonable responsiveness.",
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Averages,
                        Creator = "Unknown",
                        Version = "1.0",
                        BriefDescription = "Multi-pass smoothed trend line with minimal lag",
                        Parameters = new List<string> { "Length", "CD" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Length", "Numeric" },
                        { "CD", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Length", 21 },
                        { "CD", 0.4 }
                },
                        CalcOptions = new List<string> { "Close" },
                        UsesLibrary = true,
                        UsesCustomDateTime = false,
                        MinimumDataPoints = 21,
                        DisplayPanel = PanelLocation.MainChart,
                        PlotStyle = PlotType.Line,
                        Plots = new List<IndicatorFinalPlot>
                        {
                                new IndicatorFinalPlot("CoralTrend", 2.5, 0, "Main") { DisplayName = "Coral Trend", ShowInTooltip = true }
                        }
                };
        }

        private static IndicatorFinalObject DefineDominantCycleTunedRSI()
        {
                // Same band layout as ApirineSlowRSI, without the MAType dropdown. Length defaults
                // to 5.
                var indicator = new IndicatorFinalObject("DominantCycleTunedRSI")
                {
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI | IndicatorSecondaryTag.Ehlers
                };

                indicator.Parameters = new List<string> { "Length", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Length", "Numeric" },
                { "LowerPercentile", "Numeric" },
                { "UpperPercentile", "Numeric" },
                { "LookbackLower", "Numeric" },
                { "LookbackUpper", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Length", 5 },
                        { "LowerPercentile", 0.12 },
                        { "UpperPercentile", 0.88 },
                        { "LookbackLower", 60 },
                        { "LookbackUpper", 0 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.Plots = new List<IndicatorFinalPlot>();
                // The main line comes without a fixed color. UpperBand follows in red and
                // LowerBand in green, both with ColorMode Fixed and ShowInTooltip false.
                indicator.Plots.Add(new IndicatorFinalPlot("DominantCycleTunedRSI", 2.0, 0, "Main") { DisplayName = "Dominant Cycle Tuned RSI" });
                indicator.Plots.Add(new IndicatorFinalPlot("UpperBand", Colors.Red, 1.0, "Main")
                {
                        DisplayName = "Upper Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Red
                });
                indicator.Plots.Add(new IndicatorFinalPlot("LowerBand", Colors.Green, 1.0, "Main")
                {
                        DisplayName = "Lower Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Green
                });

                return indicator;
        }

        /// <summary>
        /// EntryPeriod 20 and ExitPeriod 10 set the wider breakout channel and the narrower exit
        /// channel. MinimumDataPoints of 25 exceeds the larger default period. UsesLibrary is
        /// false, and GetOverlay is the route that reaches this definition.
        /// </summary>
        private static IndicatorFinalObject DefineDonchianChannel()
        {
                // ShowSignalMarkers is declared Numeric with a default of 1; every InputTypes
                // value in this file is either "Numeric" or "Dropdown". The plots are four channel
                // lines, solid for entry and dashed for exit, followed by four dot plots whose
                // thickness values are 14 for entries and 9 for exits.
                var indicator = new IndicatorFinalObject("DonchianChannel")
                {
                        IsCore = true,
                        Description = "Dual-period price channel for breakout/breakdown trading. EntryPeriod controls the breakout channel width; ExitPeriod controls the exit channel. Implements the Turtle Trading System entry/exit logic. Best used with the ChannelBreakout AlgoSetup rule.",
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        Creator = "Richard Dennis / William Eckhardt (Turtle System)",
                        Version = "1.0",
                        Parameters = new List<string> { "EntryPeriod", "ExitPeriod", "ShowSignalMarkers" },
                        InputTypes = new Dictionary<string, string>
                        {
                                { "EntryPeriod", "Numeric" },
                                { "ExitPeriod", "Numeric" },
                                { "ShowSignalMarkers", "Numeric" }
                        },
                        DefaultSettings = new Dictionary<string, object>
                        {
                                { "EntryPeriod", 20 },
                                { "ExitPeriod", 10 },
                                { "ShowSignalMarkers", 1 }
                        },
                        CalcOptions = new List<string> { "High", "Low", "Close" },
                        UsesLibrary = false,
                        DisplayPanel = PanelLocation.MainChart,
                        MinimumDataPoints = 25,
                        Plots = new List<IndicatorFinalPlot>
                        {
                                new IndicatorFinalPlot("EntryHigh", Colors.Green, 1.5, "Main") { LineStyle = "Solid" },
                                new IndicatorFinalPlot("EntryLow", Colors.Red, 1.5, "Main") { LineStyle = "Solid" },
                                new IndicatorFinalPlot("ExitHigh", Colors.Green, 1, "Main") { LineStyle = "Dashed" },
                                new IndicatorFinalPlot("ExitLow", Colors.Red, 1, "Main") { LineStyle = "Dashed" },
                                new IndicatorFinalPlot("LongEntrySignal", Colors.Green, 14, "Main") { PlotStyle = PlotType.Dots, ShowInTooltip = false },
                                new IndicatorFinalPlot("ShortEntrySignal", Colors.Red, 14, "Main") { PlotStyle = PlotType.Dots, ShowInTooltip = false },
                                new IndicatorFinalPlot("LongExitSignal", Colors.Red, 9, "Main") { PlotStyle = PlotType.Dots, ShowInTooltip = false },
                                new IndicatorFinalPlot("ShortExitSignal", Colors.Green, 9, "Main") { PlotStyle = PlotType.Dots, ShowInTooltip = false }
                        }
                };

                // The preset sets ShowSignalMarkers to 0 instead of the default 1. Fixed here uses
                // collection-initializer pairs, which call Add and would throw on a repeated key;
                // the other presets use index initializers, which overwrite. MainPlot,
                // UpperBandPlot and LowerBandPlot name EntryHigh, EntryLow and ExitHigh, all plot
                // Names defined above.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                PresetKey  = "DonchianChannel_Turtle",
                                StyleHint  = "Breakout",
                                Direction  = SignalDirection.Both,
                                Tunables   = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("EntryPeriod", 10, 60, 5),
                                        new MethodParamMeta("ExitPeriod",   5, 30, 5)
                                },
                                Fixed      = new Dictionary<string, object>
                                {
                                        { "ShowSignalMarkers", 0 }
                                },
                                RuleNames  = new string[] { "ChannelBreakout" },
                                MainPlot      = "EntryHigh",
                                UpperBandPlot = "EntryLow",
                                LowerBandPlot = "ExitHigh"
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineDoubleSmoothedRSI()
        {
                // Three lengths, 2, 5 and 25, smoothed by ExponentialMovingAverage by default,
                // where ApirineSlowRSI defaults to Wilders smoothing. The percentile and lookback
                // band settings match those of the other RSI variants.
                var indicator = new IndicatorFinalObject("DoubleSmoothedRSI")
                {
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI
                };

                indicator.Parameters = new List<string> { "MAType", "Length1", "Length2", "Length3", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "MAType", "Dropdown" },
                { "Length1", "Numeric" },
                { "Length2", "Numeric" },
                { "Length3", "Numeric" },
                { "LowerPercentile", "Numeric" },
                { "UpperPercentile", "Numeric" },
                { "LookbackLower", "Numeric" },
                { "LookbackUpper", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "MAType", "ExponentialMovingAverage" },
                        { "Length1", 2 },
                        { "Length2", 5 },
                        { "Length3", 25 },
                        { "LowerPercentile", 0.12 },
                        { "UpperPercentile", 0.88 },
                        { "LookbackLower", 60 },
                        { "LookbackUpper", 0 }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
        {
                { "MAType", new List<string> { "SimpleMovingAverage", "ExponentialMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
        };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("DoubleSmoothedRSI", 2.0, 0, "Main") { DisplayName = "Double Smoothed RSI" });
                // Adds a Signal line. "Signal" is one of the plot names ChartThemes colors
                // specifically: DarkRed in light mode and Orange in dark mode.
                indicator.Plots.Add(new IndicatorFinalPlot("Signal", 1.5, 1, "Main") { DisplayName = "Signal" });
                indicator.Plots.Add(new IndicatorFinalPlot("UpperBand", Colors.Red, 1.0, "Main")
                {
                        DisplayName = "Upper Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Red
                });
                indicator.Plots.Add(new IndicatorFinalPlot("LowerBand", Colors.Green, 1.0, "Main")
                {
                        DisplayName = "Lower Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Green
                });

                return indicator;
        }

        /// <summary>
        /// The only public factory here, so callers can build MACD directly without going through
        /// GetIndicator. Properties are assigned one by one after construction rather than in an
        /// initializer. Each call stamps LastUpdated with the current local time at the end.
        /// </summary>
        public static IndicatorFinalObject DefineMACD()
        {
                var indicator = new IndicatorFinalObject("MACD");
                indicator.IsCore = true;
                indicator.Description = "Moving Average Convergence Divergence (MACD) is a trend-following momentum indicator that shows the relationship between two moving averages of a security's price.";
                indicator.Category = IndicatorCategory.Momentum;
                indicator.PrimaryTag = IndicatorPrimaryTag.Momentum;
                indicator.SecondaryTags = IndicatorSecondaryTag.Averages;
                indicator.Creator = "Gerald Appel";
                indicator.Version = "1.0";

                // The keys contain spaces: "Fast Length" 12, "Slow Length" 26 and "Signal Length"
                // 9. The preset below tunes keys spelled the same way.
                indicator.Parameters = new List<string> { "Fast Length", "Slow Length", "Signal Length" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Fast Length", "Numeric" },
                { "Slow Length", "Numeric" },
                { "Signal Length", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Fast Length", 12 },
                        { "Slow Length", 26 },
                        { "Signal Length", 9 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                // Formula is descriptive text with embedded newlines. It reads as MACD equals the
                // fast EMA minus the slow EMA, Signal is an EMA of MACD, and Histogram is their
                // difference; with MACD 1.2 and Signal 0.8 the histogram would be 0.4.
                indicator.Formula = "MACD Line = Fast EMA - Slow EMA\nSignal Line = EMA of MACD Line\nHistogram = MACD Line - Signal Line";
                indicator.CalculationMethodName = "Standard";
                indicator.CalculationParameters = new Dictionary<string, object> { { "EMA Type", "Exponential" }, { "Price Source", "Close" } };
                // 50 bars exceed the sum of the default slow and signal lengths, 26 + 9 = 35.
                indicator.MinimumDataPoints = 50;
                indicator.DisplayPanel = PanelLocation.SeparatePanel;
                indicator.ScaleType = "Linear";
                indicator.YAxisPosition = "Right";
                indicator.ShowLabels = true;
                // Plots are added through AddEnhancedPlot rather than directly to Plots. MACD and
                // Signal are both red, with Signal thinner and dashed; Histogram is green and uses
                // PlotType.Histogram.
                indicator.AddEnhancedPlot("MACD", Colors.Red, 1.5, PlotType.Line, 2, 0, "Solid");
                indicator.AddEnhancedPlot("Signal", Colors.Red, 1.0, PlotType.Line, 3, 0, "Dashed");
                indicator.AddEnhancedPlot("Histogram", Colors.Green, 1.0, PlotType.Histogram, 1, 20, "Solid");
                // Four alerts. The first two compare MACD with Signal and set CompareToIndicator;
                // the last two compare MACD with zero. In the condition text, [1] marks the prior
                // bar, so "MACD > Signal AND MACD[1] <= Signal[1]" reads as MACD moving from at or
                // below Signal to above it.
                indicator.AlertConditions = new List<AlertCondition>
        {
                new AlertCondition("Crossover", "MACD > Signal AND MACD[1] <= Signal[1]", 0) { CompareToIndicator = "Signal" },
                new AlertCondition("Crossunder", "MACD < Signal AND MACD[1] >= Signal[1]", 0) { CompareToIndicator = "Signal" },
                new AlertCondition("Crossover", "MACD > 0 AND MACD[1] <= 0", 0),
                new AlertCondition("Crossunder", "MACD < 0 AND MACD[1] >= 0", 0)
        };
                // The {0} placeholder follows .NET composite formatting, so the message expects
                // one argument filled in by a string.Format-style call.
                indicator.AlertMessage = "MACD Alert: {0}";
                indicator.AlertSoundFile = "alert.wav";
                // The transformation stores its formula and description as strings in
                // DefaultParameters. Read literally, the formula with MACD 1.5 and Close 150 gives
                // 1.5 / 150 * 100 = 1.0.
                var transformation = new TransformationDefinition("Normalized MACD");
                transformation.DefaultParameters.Add("Formula", "MACD / Close * 100");
                transformation.DefaultParameters.Add("Description", "MACD as percentage of price");
                indicator.Transformations.Add(transformation);

                // The custom source formula counts Close twice. High 10, Low 8 and Close 9 give
                // (10 + 8 + 18) / 4 = 9. OutputName is left unset.
                var customInput = new CustomInputSource
                {
                        SourceName = "Custom Price",
                        SourceType = "Formula",
                        Parameters = new Dictionary<string, object>
                {
                        { "Formula", "(High + Low + Close * 2) / 4" }
                }
                };
                indicator.CustomInputSources.Add(customInput);

                // One preset that crosses MACD against Signal. LowerBandPlot repeats MACD, the
                // same plot as MainPlot. Fixed is an empty dictionary, so no setting is pinned.
                // The tunable bounds 5–20, 15–40 and 3–15 contain the defaults 12, 26 and 9, and
                // the Fast and Slow ranges overlap between 15 and 20.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                PresetKey = "MACD_TwoLineCross",
                                StyleHint = "Momentum",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Fast Length",   5, 20,  1),
                                        new MethodParamMeta("Slow Length",  15, 40,  1),
                                        new MethodParamMeta("Signal Length", 3, 15,  1)
                                },
                                Fixed      = new Dictionary<string, object>(),
                                RuleNames  = new string[] { "TwoLineCross" },
                                MainPlot      = "MACD",
                                UpperBandPlot = "Signal",
                                LowerBandPlot = "MACD"
                        }
                };

                // Stamped on every call, so MACD objects from separate calls carry different
                // times.
                indicator.LastUpdated = DateTime.Now;
                return indicator;
        }

        private static IndicatorFinalObject DefineMagicLevels()
        {
                // Assigns no Parameters, InputTypes or DefaultSettings. It sets
                // FutureProjectionBars to 9 and UsesCustomDateTime to true. Two of the four plots
                // carry a _Projected suffix and reuse the green and red of the live Support and
                // Resistance lines.
                return new IndicatorFinalObject("MagicLevels")
                {
                        Category = IndicatorCategory.Other,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.None,
                        UsesCustomDateTime = true,
                        FutureProjectionBars = 9,
                        CalcOptions = new List<string> { "High", "Low", "Close" },
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("Support", Colors.Green, 1.5, "Main"),
                        new IndicatorFinalPlot("Resistance", Colors.Red, 1.5, "Main"),
                        new IndicatorFinalPlot("Support_Projected", Colors.Green, 1.5, "Main"),
                        new IndicatorFinalPlot("Resistance_Projected", Colors.Red, 1.5, "Main")
                }
                };
        }

        private static IndicatorFinalObject DefineMoneyFlowIndex()
        {
                // Levels 80 and 20 around a midline of 50. Volume is required in CalcOptions
                // alongside High, Low and Close.
                var indicator = new IndicatorFinalObject("MoneyFlowIndex")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.VolumeAnalysis,
                        PrimaryTag = IndicatorPrimaryTag.Confirmation,
                        SecondaryTags = IndicatorSecondaryTag.RSI | IndicatorSecondaryTag.Volume
                };
                indicator.Parameters = new List<string> { "Period", "ResistanceLevel", "SupportLevel", "MidlineLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "Period", "Numeric" },
                { "ResistanceLevel", "Numeric" },
                { "SupportLevel", "Numeric" },
                { "MidlineLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 14 },
                        { "ResistanceLevel", 80 },
                        { "SupportLevel", 20 },
                        { "MidlineLevel", 50 }
                };
                indicator.CalcOptions = new List<string> { "High", "Low", "Close", "Volume" };

                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("MFI", Colors.Blue, 2, "Main") { DisplayName = "Money Flow Index" });
                // The level plots have DisplayNames Overbought and Oversold, while their Names
                // stay Resistance and Support, the same Names used by RSI, CCI and CMO.
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Overbought" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Oversold" });
                indicator.Plots.Add(new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main") { ShowInTooltip = false, DisplayName = "Midline" });

                // Add transparent fill area plots for Area fills
                indicator.Plots.Add(new EnhancedPlot("MFI_FillAbove", Colors.Blue, 0)
                {
                        DisplayName = "MFI Fill Above Resistance",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = 80.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // Baselines 80.0 and 20.0 copy the default levels as fixed numbers. Like the fill
                // above, this one has LineColor Blue and thickness 0.
                indicator.Plots.Add(new EnhancedPlot("MFI_FillBelow", Colors.Blue, 0)
                {
                        DisplayName = "MFI Fill Below Support",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = 20.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "ResistanceLevel", AreaFillType.AboveLevel, "MFI")
                        {
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "SupportLevel", AreaFillType.BelowLevel, "MFI")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };
                return indicator;
        }

        private static IndicatorFinalObject DefineMurreyMathOsc()
        {
                // 1.0 / 8.0 is floating-point division and gives 0.125. Written with int literals,
                // 1 / 8 would give 0.
                double default_mult = 1.0 / 8.0;
                var indicator = new IndicatorFinalObject("MurreyMathOsc")
                {
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.None
                };
                indicator.Parameters = new List<string> { "Length", "Mult" };
                // HasZoneDisplay is true here, and the single plot sets SupportsZoneDisplay true.
                // Zones starts as an empty list. Length defaults to 100.
                indicator.HasZoneDisplay = true;
                indicator.InputTypes = new Dictionary<string, string>
    {
        { "Length", "Numeric" },
        { "Mult", "Numeric" }
    };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Length", 100 },
                        { "Mult", default_mult }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Zones = new List<IndicatorZone>();
                indicator.Plots.Add(new IndicatorFinalPlot("MMOsc", Colors.Black, 1.5, "Main") { DisplayName = "Murrey Math Oscillator", SupportsZoneDisplay = true });
                return indicator;
        }

        private static IndicatorFinalObject DefineNormalizedATR()
        {
                // Builds on the ATR settings and adds the four percentile band settings. The
                // Description gives the formula (ATR / Close) * 100, so an ATR of 2.5 on a close
                // of 50 gives 5 percent. Everything, including Plots, is set in one object
                // initializer.
                var indicator = new IndicatorFinalObject("Normalized ATR")
                {
                        Description = "Normalized Average True Range (NATR) is the ATR expressed as a percentage of the closing price. Formula: (ATR / Close) * 100. This normalization allows for comparison of volatility across different price levels and different securities. Higher NATR values indicate higher volatility.",
                        Category = IndicatorCategory.Volatility,
                        PrimaryTag = IndicatorPrimaryTag.PositionSizing,
                        SecondaryTags = IndicatorSecondaryTag.ATR,
                        Creator = "Based on J. Welles Wilder's ATR",
                        Version = "1.0",
                        BriefDescription = "ATR normalized as percentage of price",
                        Parameters = new List<string>
        {
            "AverageLength",
            "AverageType",
            "Smooth",
            "SmoothAverageType",
            "LowerPercentile",
            "UpperPercentile",
            "LookbackLower",
            "LookbackUpper"
        },
                        InputTypes = new Dictionary<string, string>
                {
                { "AverageLength", "Numeric" },
                { "AverageType", "Dropdown" },
                { "Smooth", "Numeric" },
                { "SmoothAverageType", "Dropdown" },
                { "LowerPercentile", "Numeric" },
                { "UpperPercentile", "Numeric" },
                { "LookbackLower", "Numeric" },
                { "LookbackUpper", "Numeric" }
                },
                        DropdownOptions = new Dictionary<string, List<string>>
                {
                { "AverageType", new List<string> { "Wilder", "SMA", "Hull" } },
                { "SmoothAverageType", new List<string> { "SMA", "Hull" } }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "AverageLength", 14 },
                        { "AverageType", "Wilder" },
                        { "Smooth", 0 },
                        { "SmoothAverageType", "Hull" },
                        { "LowerPercentile", 0.12 },
                        { "UpperPercentile", 0.88 },
                        { "LookbackLower", 60 },
                        { "LookbackUpper", 0 }
                },
                        CalcOptions = new List<string> { "Open", "High", "Low", "Close" },
                        UsesLibrary = false,
                        UsesCustomDateTime = false,
                        MinimumDataPoints = 14,
                        DisplayPanel = PanelLocation.SeparatePanel,
                        PlotStyle = PlotType.Line,
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("NATR", 2, 0, "Main") { DisplayName = "NATR %", ShowInTooltip = true },
                        new IndicatorFinalPlot("SmoothedNATR", 2, 1, "Main") { DisplayName = "Smoothed NATR %", ShowInTooltip = true },
                        new IndicatorFinalPlot("UpperBand", Colors.Red, 1, "Main")
                        {
                                DisplayName = "High Volatility Band",
                                ShowInTooltip = false,
                                ColorMode = PlotColorMode.Fixed,
                                CustomColor = Colors.Red
                        },
                        new IndicatorFinalPlot("LowerBand", Colors.Green, 1, "Main")
                        {
                                DisplayName = "Low Volatility Band",
                                ShowInTooltip = false,
                                ColorMode = PlotColorMode.Fixed,
                                CustomColor = Colors.Green
                        }
                }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineParabolicSAR()
        {
                // Acceleration 0.02 and MaxAcceleration 0.2, a cap ten times the step. Only High
                // and Low are needed. PlotStyle is Dots at the definition level, and the single
                // SAR plot has thickness 5.
                return new IndicatorFinalObject("ParabolicSAR")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.None,
                        Parameters = new List<string> { "Acceleration", "MaxAcceleration" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Acceleration", "Numeric" },
                        { "MaxAcceleration", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Acceleration", 0.02 },
                        { "MaxAcceleration", 0.2 }
                },
                        CalcOptions = new List<string> { "High", "Low" },
                        PlotStyle = PlotType.Dots,
                        DisplayPanel = PanelLocation.MainChart,
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("SAR", Colors.Blue, 5, "Main")
                }
                };
        }

        private static IndicatorFinalObject DefinePriceVolumeTrend()
        {
                var indicator = new IndicatorFinalObject("Price Volume Trend")
                {
                        Description = "Price Volume Trend (PVT) is a cumulative indicator combining price change percentage with volume. It's a classic indicator widely used for volume-based analysis. PVT helps confirm trends by showing whether volume is supporting price movements. Rising PVT with rising prices confirms uptrend; falling PVT with falling prices confirms downtrend.",
                        Category = IndicatorCategory.VolumeAnalysis,
                        PrimaryTag = IndicatorPrimaryTag.Confirmation,
                        SecondaryTags = IndicatorSecondaryTag.Volume,
                        Creator = "Unknown",
                        Version = "1.0",
                        BriefDescription = "Cumulative volume-weighted price change indicator"
                };

                // The MAType options list ExponentialMovingAverage first, and it is also the
                // default. Length 14 equals MinimumDataPoints.
                indicator.Parameters = new List<string> { "MAType", "Length" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "MAType", "Dropdown" },
                        { "Length", "Numeric" }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
                {
                        { "MAType", new List<string> { "ExponentialMovingAverage", "SimpleMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "MAType", "ExponentialMovingAverage" },
                        { "Length", 14 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.UsesCustomDateTime = false;
                indicator.MinimumDataPoints = 14;
                indicator.DisplayPanel = PanelLocation.SeparatePanel;
                indicator.PlotStyle = PlotType.Line;
                indicator.Plots = new List<IndicatorFinalPlot>();
                // PVT and a Signal line, both built with the Color-less overload and both shown in
                // tooltips.
                indicator.Plots.Add(new IndicatorFinalPlot("PVT", 2, 0, "Main") { DisplayName = "PVT", ShowInTooltip = true });
                indicator.Plots.Add(new IndicatorFinalPlot("Signal", 1.5, 1, "Main") { DisplayName = "Signal", ShowInTooltip = true });

                return indicator;
        }

        private static IndicatorFinalObject DefineRSI()
        {
                // A 14-period RSI with levels 70 and 30 around 50, all boxed ints. Plots starts
                // empty in the initializer; the lines, fills and presets below are added to it in
                // order.
                var indicator = new IndicatorFinalObject("RSI")
                {
                        IsCore = true,
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI,
                        Parameters = new List<string> { "Period", "ResistanceLevel", "SupportLevel", "MidlineLevel" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Period", "Numeric" },
                        { "ResistanceLevel", "Numeric" },
                        { "SupportLevel", "Numeric" },
                        { "MidlineLevel", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 14 },
                        { "ResistanceLevel", 70 },
                        { "SupportLevel", 30 },
                        { "MidlineLevel", 50 }
                },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>()
                };



                // RSI plot (primary)
                var rsiPlot = new IndicatorFinalPlot("RSI", 2, 0, "Main");
                // The RSI line uses the Color-less overload. Only the Resistance and Support lines
                // below get ColorMode Fixed; Midline keeps the constructor's color mode.
                rsiPlot.DisplayName = "RSI";
                indicator.Plots.Add(rsiPlot);

                // Reference lines
                var resistancePlot = new IndicatorFinalPlot("Resistance", Colors.Red, 1, "Main");
                resistancePlot.ShowInTooltip = false;
                resistancePlot.DisplayName = "Resistance";
                resistancePlot.ColorMode = PlotColorMode.Fixed;
                resistancePlot.CustomColor = Colors.Red;
                indicator.Plots.Add(resistancePlot);

                var supportPlot = new IndicatorFinalPlot("Support", Colors.Green, 1, "Main");
                supportPlot.ShowInTooltip = false;
                supportPlot.DisplayName = "Support";

                supportPlot.ColorMode = PlotColorMode.Fixed;
                supportPlot.CustomColor = Colors.Green;
                indicator.Plots.Add(supportPlot);

                var midlinePlot = new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main");
                midlinePlot.ShowInTooltip = false;
                midlinePlot.DisplayName = "Midline";

                indicator.Plots.Add(midlinePlot);

                // Add transparent fill area plots for Resistance/Support
                indicator.Plots.Add(new EnhancedPlot("RSI_Fill", Colors.Blue, 0)
                {
                        DisplayName = "RSI Fill Above Resistance",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = 70.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // Baselines 70.0 and 30.0 copy the default levels as fixed numbers. Both RSI fill
                // plots carry LineColor Blue and thickness 0.
                indicator.Plots.Add(new EnhancedPlot("RSI_SupportFill", Colors.Blue, 0)
                {
                        DisplayName = "RSI Fill Below Support",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = 30.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "ResistanceLevel", AreaFillType.AboveLevel, "RSI")
                        {
                                // The AreaFills name the plot "RSI", the Name given to the main
                                // line above.
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "SupportLevel", AreaFillType.BelowLevel, "RSI")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                // Three presets. RSI_Midline pins ResistanceLevel and SupportLevel at 50, the
                // default midline, while tuning MidlineLevel from 20 to 70. RSI_OBOS bounds
                // ResistanceLevel to 50–95 and SupportLevel to 5–50, so the two ranges meet only
                // at 50.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                // RSI_Sustain names SustainLevel and SustainBars, which are not
                                // among this definition's Parameters, and pins the three levels at
                                // their defaults 70, 30 and 50. Every PresetKey in this file
                                // starts with its indicator's name.
                                PresetKey = "RSI_Midline",
                                StyleHint = "Momentum",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period",       5,  30,  5),
                                        new MethodParamMeta("MidlineLevel", 20, 70,  5)
                                },
                                Fixed = new Dictionary<string, object>
                                {
                                        ["ResistanceLevel"] = 50,
                                        ["SupportLevel"]    = 50
                                },
                                RuleNames = new string[] { "ZeroCross" }
                        },
                        new SignalMethodPreset
                        {
                                PresetKey = "RSI_OBOS",
                                StyleHint = "MeanReversion",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period",          5, 30, 5),
                                        new MethodParamMeta("ResistanceLevel", 50, 95, 5),
                                        new MethodParamMeta("SupportLevel",    5,  50, 5)
                                },
                                Fixed = new Dictionary<string, object>
                                {
                                        ["MidlineLevel"] = 50
                                },
                                RuleNames = new string[] { "OBOS" }
                        },
                        new SignalMethodPreset
                        {
                                PresetKey = "RSI_Sustain",
                                StyleHint = "Momentum",
                                Direction = SignalDirection.Both,
                                Tunables = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period",       5,  30, 5),
                                        new MethodParamMeta("SustainLevel", 40, 65, 5),
                                        new MethodParamMeta("SustainBars",  2,  8,  1)
                                },
                                Fixed = new Dictionary<string, object>
                                {
                                        ["ResistanceLevel"] = 70,
                                        ["SupportLevel"]    = 30,
                                        ["MidlineLevel"]    = 50
                                },
                                RuleNames = new string[] { "Sustain" }
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineSchaffHiLite()
        {
                // Keys include their allowed range in parentheses, such as "UpShape (1-4)", and
                // must be looked up with that suffix. The levels here are doubles, 25.0 and 75.0,
                // while AdaptiveSchaffTrend stores ints 25 and 75. A direct (double) cast of a
                // boxed int throws InvalidCastException, so readers need a conversion.
                return new IndicatorFinalObject("SchaffHiLite")
                {
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Schaff,
                        UsesCustomDateTime = true,
                        Parameters = new List<string> { "RatioX", "SmoothPeriod", "SupportLevel", "ResistanceLevel", "UpShape (1-4)", "DownShape (1-4)", "UpColor (1-4)", "DownColor (1-4)" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "RatioX", "Numeric" },
                        { "SmoothPeriod", "Numeric" },
                        { "SupportLevel", "Numeric" },
                        { "ResistanceLevel", "Numeric" },
                        { "UpShape (1-4)", "Numeric" },
                        { "DownShape (1-4)", "Numeric" },
                        { "UpColor (1-4)", "Numeric" },
                        { "DownColor (1-4)", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "RatioX", 0.5 },
                        { "SmoothPeriod", 3 },
                        { "SupportLevel", 25.0 },
                        { "ResistanceLevel", 75.0 },
                        { "UpShape (1-4)", 1 },
                        { "DownShape (1-4)", 2 },
                        { "UpColor (1-4)", 1 },
                        { "DownColor (1-4)", 1 }
                },
                        CalcOptions = new List<string> { "High", "Low", "Close" },
                        PlotStyle = PlotType.Dots,
                        DisplayPanel = PanelLocation.MainChart,
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("HiLiteUp", Colors.Green, 5, "Main") { DisplayName = "HiLite Up" },
                        new IndicatorFinalPlot("HiLiteDown", Colors.Red, 5, "Main") { DisplayName = "HiLite Down" }
                }
                };
        }

        private static IndicatorFinalObject DefineSchaffTrendCycle()
        {
                // CyclePeriods 10, FastPeriods 23 and SlowPeriods 50. The levels are named
                // OverboughtLevel and OversoldLevel rather than ResistanceLevel and SupportLevel,
                // and the AreaFills below reference these names.
                var indicator = new IndicatorFinalObject("SchaffTrendCycle")
                {
                        UsesLibrary = true,
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Schaff
                };
                indicator.Parameters = new List<string> { "CyclePeriods", "FastPeriods", "SlowPeriods", "OverboughtLevel", "OversoldLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "CyclePeriods", "Numeric" },
                { "FastPeriods", "Numeric" },
                { "SlowPeriods", "Numeric" },
                { "OverboughtLevel", "Numeric" },
                { "OversoldLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "CyclePeriods", 10 },
                        { "FastPeriods", 23 },
                        { "SlowPeriods", 50 },
                        { "OverboughtLevel", 75 },
                        { "OversoldLevel", 25 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("Stc", Colors.CornflowerBlue, 2, "Main") { DisplayName = "Schaff Trend Cycle" });
                // These two level plots leave ShowInTooltip as the constructor sets it, where RSI
                // sets it to false.
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.DarkRed, 1, "Main") { DisplayName = "Overbought Level" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.DarkGreen, 1, "Main") { DisplayName = "Oversold Level" });

                // Add transparent fill area plots for Overbought/Oversold
                indicator.Plots.Add(new EnhancedPlot("Stc_OverboughtFill", Colors.Transparent, 0)
                {
                        DisplayName = "Overbought Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = -1.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // Both fills here use FillBaseline -1.0 rather than the level values, as do the
                // Stochastics and SMI fills.
                indicator.Plots.Add(new EnhancedPlot("Stc_OversoldFill", Colors.Transparent, 0)
                {
                        DisplayName = "Oversold Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = -1.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "OverboughtLevel", AreaFillType.AboveLevel, "Stc")
                        {
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "OversoldLevel", AreaFillType.BelowLevel, "Stc")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineSelfAdjustingRSI()
        {
                // Defaults to SimpleMovingAverage, with Length 14, SmoothingLength 21 and Mult 2.0
                // as a double, plus the shared percentile band settings.
                var indicator = new IndicatorFinalObject("SelfAdjustingRSI")
                {
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI | IndicatorSecondaryTag.Adaptive
                };

                indicator.Parameters = new List<string> { "MAType", "Length", "SmoothingLength", "Mult", "LowerPercentile", "UpperPercentile", "LookbackLower", "LookbackUpper" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "MAType", "Dropdown" },
                { "Length", "Numeric" },
                { "SmoothingLength", "Numeric" },
                { "Mult", "Numeric" },
                { "LowerPercentile", "Numeric" },
                { "UpperPercentile", "Numeric" },
                { "LookbackLower", "Numeric" },
                { "LookbackUpper", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "MAType", "SimpleMovingAverage" },
                        { "Length", 14 },
                        { "SmoothingLength", 21 },
                        { "Mult", 2.0 },
                        { "LowerPercentile", 0.12 },
                        { "UpperPercentile", 0.88 },
                        { "LookbackLower", 60 },
                        { "LookbackUpper", 0 }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
        {
                { "MAType", new List<string> { "SimpleMovingAverage", "ExponentialMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
        };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("SelfAdjustingRSI", 2.0, 0, "Main") { DisplayName = "Self Adjusting RSI" });
                indicator.Plots.Add(new IndicatorFinalPlot("UpperBand", Colors.Red, 1.0, "Main")
                {
                        DisplayName = "Upper Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Red
                });
                indicator.Plots.Add(new IndicatorFinalPlot("LowerBand", Colors.Green, 1.0, "Main")
                {
                        DisplayName = "Lower Band",
                        ShowInTooltip = false,
                        ColorMode = PlotColorMode.Fixed,
                        CustomColor = Colors.Green
                });

                return indicator;
        }

        private static IndicatorFinalObject DefineSMI()
        {
                var indicator = new IndicatorFinalObject("SMI")
                {
                        UsesLibrary = true,
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.Stochastic
                };
                // Six settings: LookbackPeriods 13, FirstSmoothPeriods 25, SecondSmoothPeriods 2
                // and SignalPeriod 3. The levels 40 and -40 sit symmetrically around zero.
                indicator.Parameters = new List<string> { "LookbackPeriods", "FirstSmoothPeriods", "SecondSmoothPeriods", "SignalPeriod", "OverboughtLevel", "OversoldLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "LookbackPeriods", "Numeric" },
                { "FirstSmoothPeriods", "Numeric" },
                { "SecondSmoothPeriods", "Numeric" },
                { "SignalPeriod", "Numeric" },
                { "OverboughtLevel", "Numeric" },
                { "OversoldLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "LookbackPeriods", 13 },
                        { "FirstSmoothPeriods", 25 },
                        { "SecondSmoothPeriods", 2 },
                        { "SignalPeriod", 3 },
                        { "OverboughtLevel", 40 },
                        { "OversoldLevel", -40 }
                };
                indicator.CalcOptions = new List<string> { "High", "Low", "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("Smi", Colors.Blue, 2, "Main") { DisplayName = "SMI" });
                // The Signal line gets Orange from the constructor. Its Name also matches the
                // "Signal" case in ChartThemes.
                indicator.Plots.Add(new IndicatorFinalPlot("Signal", Colors.Orange, 2, "Main") { DisplayName = "Signal" });
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.DarkRed, 1, "Main") { DisplayName = "Overbought Level" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.DarkGreen, 1, "Main") { DisplayName = "Oversold Level" });

                // Add transparent fill area plots for Overbought/Oversold
                indicator.Plots.Add(new EnhancedPlot("SMI_OverboughtFill", Colors.Transparent, 0)
                {
                        DisplayName = "Overbought Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = -1.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                indicator.Plots.Add(new EnhancedPlot("SMI_OversoldFill", Colors.Transparent, 0)
                {
                        DisplayName = "Oversold Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = -1.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "OverboughtLevel", AreaFillType.AboveLevel, "Smi")
                        {
                                // The AreaFills name the plot "Smi", matching the main plot's Name
                                // in case, not the definition Name "SMI" or the "SMI_" prefix of
                                // the fill plots.
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "OversoldLevel", AreaFillType.BelowLevel, "Smi")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineStochasticRSI()
        {
                // Seven settings: RsiPeriod and StochPeriod both 14, SignalPeriod 3, SmoothPeriod
                // 1, and levels 80, 20 and 50. The DisplayNames %K and %D label the StochRsi and
                // Signal plots.
                var indicator = new IndicatorFinalObject("StochasticRSI")
                {
                        IsCore = true,
                        Category = IndicatorCategory.RSI,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.RSI | IndicatorSecondaryTag.Stochastic,
                        UsesLibrary = true
                };

                indicator.Parameters = new List<string> { "RsiPeriod", "StochPeriod", "SignalPeriod", "SmoothPeriod", "ResistanceLevel", "SupportLevel", "MidlineLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "RsiPeriod", "Numeric" },
                { "StochPeriod", "Numeric" },
                { "SignalPeriod", "Numeric" },
                { "SmoothPeriod", "Numeric" },
                { "ResistanceLevel", "Numeric" },
                { "SupportLevel", "Numeric" },
                { "MidlineLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "RsiPeriod", 14 },
                        { "StochPeriod", 14 },
                        { "SignalPeriod", 3 },
                        { "SmoothPeriod", 1 },
                        { "ResistanceLevel", 80 },
                        { "SupportLevel", 20 },
                        { "MidlineLevel", 50 }
                };
                indicator.CalcOptions = new List<string> { "Close" };

                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("StochRsi", Colors.Orange, 2, "Main") { DisplayName = "%K" });
                indicator.Plots.Add(new IndicatorFinalPlot("Signal", Colors.Blue, 1.5, "Main") { DisplayName = "%D" });
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Overbought" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Oversold" });
                indicator.Plots.Add(new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main") { ShowInTooltip = false, DisplayName = "Midline" });

                // Add transparent fill area plots for StochRsi overbought/oversold
                indicator.Plots.Add(new EnhancedPlot("StochRsi_FillAbove", Colors.Transparent, 0)
                {
                        DisplayName = "StochRSI Overbought Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = 80.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                // Baselines 80.0 and 20.0 match the default levels. This definition assigns no
                // AreaFills.
                indicator.Plots.Add(new EnhancedPlot("StochRsi_FillBelow", Colors.Transparent, 0)
                {
                        DisplayName = "StochRSI Oversold Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = 20.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                return indicator;
        }

        private static IndicatorFinalObject DefineStochastics()
        {
                var indicator = new IndicatorFinalObject("Stochastics")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.Stochastic
                };
                // LookbackPeriod 14, SmoothK 3, SignalPeriod 3, and levels 80 and 20. The main
                // plots are named with single letters, K and D, and the AreaFills and preset refer
                // to them by those exact strings.
                indicator.Parameters = new List<string> { "LookbackPeriod", "SmoothK", "SignalPeriod", "OverboughtLevel", "OversoldLevel" };
                indicator.InputTypes = new Dictionary<string, string>
        {
                { "LookbackPeriod", "Numeric" },
                { "SmoothK", "Numeric" },
                { "SignalPeriod", "Numeric" },
                { "OverboughtLevel", "Numeric" },
                { "OversoldLevel", "Numeric" }
        };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "LookbackPeriod", 14 },
                        { "SmoothK", 3 },
                        { "SignalPeriod", 3 },
                        { "OverboughtLevel", 80 },
                        { "OversoldLevel", 20 }
                };
                indicator.CalcOptions = new List<string> { "High", "Low", "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("K", Colors.Blue, 2, "Main") { DisplayName = "%K Line" });
                indicator.Plots.Add(new IndicatorFinalPlot("D", Colors.Red, 2, "Main") { DisplayName = "%D Line" });
                indicator.Plots.Add(new IndicatorFinalPlot("Resistance", Colors.DarkRed, 1, "Main") { DisplayName = "Overbought Level" });
                indicator.Plots.Add(new IndicatorFinalPlot("Support", Colors.DarkGreen, 1, "Main") { DisplayName = "Oversold Level" });

                // Add transparent fill area plots for Overbought/Oversold
                indicator.Plots.Add(new EnhancedPlot("Stoch_OverboughtFill", Colors.Transparent, 0)
                {
                        DisplayName = "Overbought Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillAbove,
                        EnableFill = true,
                        FillBaseline = -1.0,
                        FillColor = Color.FromArgb(80, 255, 0, 0),
                        ZOrder = -1
                });

                indicator.Plots.Add(new EnhancedPlot("Stoch_OversoldFill", Colors.Transparent, 0)
                {
                        DisplayName = "Oversold Fill",
                        ShowInTooltip = false,
                        Panel = "Main",
                        PlotStyle = PlotType.FillBelow,
                        EnableFill = true,
                        FillBaseline = -1.0,
                        FillColor = Color.FromArgb(80, 0, 255, 0),
                        ZOrder = -1
                });

                // Add area fills that reference setting values
                indicator.AreaFills = new List<AreaFillConfig>
                {
                        new AreaFillConfig("Overbought", "OverboughtLevel", AreaFillType.AboveLevel, "K")
                        {
                                // Both AreaFills draw against the plot "K".
                                FillColor = Color.FromArgb(80, 255, 0, 0),
                                Opacity = 0.3
                        },
                        new AreaFillConfig("Oversold", "OversoldLevel", AreaFillType.BelowLevel, "K")
                        {
                                FillColor = Color.FromArgb(80, 0, 255, 0),
                                Opacity = 0.3
                        }
                };

                // A TwoLineCross preset with MainPlot K, UpperBandPlot D and LowerBandPlot K
                // again. The levels are pinned at 80 and 20 through index initializers. The
                // SmoothK range starts at 1.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                PresetKey  = "Stochastics_TwoLineCross",
                                StyleHint  = "Momentum",
                                Direction  = SignalDirection.Both,
                                Tunables   = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("LookbackPeriod", 5, 25, 1),
                                        new MethodParamMeta("SmoothK",        1, 5,  1),
                                        new MethodParamMeta("SignalPeriod",   2, 9,  1)
                                },
                                Fixed      = new Dictionary<string, object>
                                {
                                        ["OverboughtLevel"] = 80,
                                        ["OversoldLevel"]   = 20
                                },
                                RuleNames  = new string[] { "TwoLineCross" },
                                MainPlot      = "K",
                                UpperBandPlot = "D",
                                LowerBandPlot = "K"
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineSuperTrend()
        {
                // Period 10 as an int and Multiplier 3.0 as a double. The two plots are named
                // UpperBand and LowerBand, names ChartThemes also recognises. GetOverlay is the
                // route that reaches this definition.
                return new IndicatorFinalObject("SuperTrend")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.ATR,
                        Parameters = new List<string> { "Period", "Multiplier" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Period", "Numeric" },
                        { "Multiplier", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 10 },
                        { "Multiplier", 3.0 }
                },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>()
                        {
                                new IndicatorFinalPlot("UpperBand", Colors.Red, 2, "Main"),
                                new IndicatorFinalPlot("LowerBand", Colors.Green, 2, "Main")
                        }
                };
        }

        private static IndicatorFinalObject DefineHullMA()
        {
                // Period 21 and a single line named "HullMA Line" on the main panel.
                var indicator = new IndicatorFinalObject("HullMA")
                {
                        IsCore = true,
                        UsesLibrary = true,
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Averages,
                        Parameters = new List<string> { "Period" },
                        InputTypes = new Dictionary<string, string>
                        {
                                { "Period", "Numeric" }
                        },
                        DefaultSettings = new Dictionary<string, object>
                        {
                                { "Period", 21 }
                        },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>
                        {
                                new IndicatorFinalPlot("HullMA Line", Colors.Blue, 2, "Main")
                        }
                };

                // A single direction preset that tunes only Period, across 5 to 50. Fixed is an
                // empty dictionary rather than null.
                indicator.SignalMethodPresets = new List<SignalMethodPreset>
                {
                        new SignalMethodPreset
                        {
                                PresetKey  = "HullMA_Direction",
                                StyleHint  = "Trend",
                                Direction  = SignalDirection.Both,
                                Tunables   = new List<MethodParamMeta>
                                {
                                        new MethodParamMeta("Period", 5, 50, 5)
                                },
                                Fixed      = new Dictionary<string, object>(),
                                RuleNames  = new string[] { "Direction" }
                        }
                };

                return indicator;
        }

        private static IndicatorFinalObject DefineIFTOscillator()
        {
                // OscType is a Numeric code whose meanings the Description lists, with a default
                // of 1. There are four plots: the oscillator plus three reference lines hidden
                // from tooltips, named OBLine, OSLine and ZeroLine rather than Resistance, Support
                // and Midline. No setting holds a level for those lines.
                var indicator = new IndicatorFinalObject("IFTOscillator")
                {
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.Ehlers,
                        Description = "Inverse Fisher Transform Oscillator: Normalizes oscillators to range -1 to +1. OscType: 1=RSI, 2=Stochastic K, 3=ROC, 4=MACD",
                        BriefDescription = "IFT Oscillator (1=RSI, 2=StochK, 3=ROC, 4=MACD)"
                };
                indicator.Parameters = new List<string> { "OscType", "Length", "Smooth" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "OscType", "Numeric" },
                        { "Length", "Numeric" },
                        { "Smooth", "Numeric" }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "OscType", 1 },
                        { "Length", 10 },
                        { "Smooth", 3 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("IFT", Colors.Blue, 2, "Main") { DisplayName = "IFT Oscillator" });
                indicator.Plots.Add(new IndicatorFinalPlot("OBLine", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Overbought" });
                indicator.Plots.Add(new IndicatorFinalPlot("OSLine", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Oversold" });
                indicator.Plots.Add(new IndicatorFinalPlot("ZeroLine", Colors.Gray, 1, "Main") { ShowInTooltip = false, DisplayName = "Zero" });
                return indicator;
        }

        private static IndicatorFinalObject DefineIFTPaint()
        {
                // An overlay with an empty plot list. Its output is described by one ValueBased
                // BarColors entry named IFTPaint. UpperThreshold 0.5 and LowerThreshold -0.5 sit
                // symmetrically around zero. OBColor and OSColor are Numeric codes that default to
                // 0.
                return new IndicatorFinalObject("IFTPaint")
                {
                        UsesLibrary = false,
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.MeanReversion,
                        SecondaryTags = IndicatorSecondaryTag.Ehlers,
                        Parameters = new List<string> { "OscType", "Length", "Smooth", "UpperThreshold", "LowerThreshold", "OB_OS", "OBColor", "OSColor" },
                        InputTypes = new Dictionary<string, string>
                        {
                                { "OscType", "Numeric" },
                                { "Length", "Numeric" },
                                { "Smooth", "Numeric" },
                                { "UpperThreshold", "Numeric" },
                                { "LowerThreshold", "Numeric" },
                                { "OB_OS", "Numeric" },
                                { "OBColor", "Numeric" },
                                { "OSColor", "Numeric" }
                        },
                        DefaultSettings = new Dictionary<string, object>
                        {
                                { "OscType", 1 },
                                { "Length", 20 },
                                { "Smooth", 3 },
                                { "UpperThreshold", 0.5 },
                                { "LowerThreshold", -0.5 },
                                { "OB_OS", 1 },
                                { "OBColor", 0 },
                                { "OSColor", 0 }
                        },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>(),
                        BarColors = new List<BarColorConfig> {
                                new BarColorConfig("IFTPaint", "IFTPaint", BarColorType.ValueBased)
                                {
                                        SeriesName = "IFTPaint",
                                        ColoringLogic = (value, index) =>
                                        {
                                                return Colors.Magenta;
                                        }
                                }
                        }
                };
        }

        private static IndicatorFinalObject DefineTradeSignals()
        {
                // A display-only overlay whose Parameters, InputTypes and DefaultSettings are
                // empty collections rather than null, so code iterating them sees zero items. Four
                // dot plots mark long and short entries and exits, all with thickness 6.
                return new IndicatorFinalObject("TradeSignals")
                {
                        UsesLibrary = false,
                        Category = IndicatorCategory.Other,
                        PrimaryTag = IndicatorPrimaryTag.None,
                        SecondaryTags = IndicatorSecondaryTag.None,
                        Parameters = new List<string>(),  // No parameters needed for display-only indicator
                        InputTypes = new Dictionary<string, string>(),
                        DefaultSettings = new Dictionary<string, object>(),
                        CalcOptions = new List<string> { "High", "Low" },
                        PlotStyle = PlotType.Dots,
                        DisplayPanel = PanelLocation.MainChart,
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("LongEntry", Colors.LimeGreen, 6, "Main"),
                        new IndicatorFinalPlot("LongExit", Colors.Green, 6, "Main"),
                        new IndicatorFinalPlot("ShortEntry", Colors.Red, 6, "Main"),
                        new IndicatorFinalPlot("ShortExit", Colors.OrangeRed, 6, "Main")
                }
                };
        }

        private static IndicatorFinalObject DefineTrendAdaptive()
        {
                // Period 21 with MinimumDataPoints 42, twice the period. MidlineLevel is a double,
                // 0.0. The setting named ColorMode is a Numeric value defaulting to 1; it is
                // separate from the ColorMode property set on the Midline plot below.
                var indicator = new IndicatorFinalObject("TrendAdaptive")
                {
                        Description = "TrendAdaptive indicator uses John Ehlers' Trendflex calculation to identify trend direction and strength. It applies a SuperSmoother filter to price data and calculates the average rate of change over a specified period.",
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Adaptive,
                        Creator = "John F. Ehlers",
                        Version = "1.0",
                        BriefDescription = "Trendflex-based adaptive trend indicator"
                };
                indicator.Parameters = new List<string> { "Period", "MidlineLevel", "ColorMode" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "Period", "Numeric" },
                        { "MidlineLevel", "Numeric" },
                        { "ColorMode", "Numeric" }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Period", 21 },
                        { "MidlineLevel", 0.0 },
                        { "ColorMode", 1 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = false;
                indicator.MinimumDataPoints = 42;
                indicator.DisplayPanel = PanelLocation.SeparatePanel;
                indicator.PlotStyle = PlotType.Line;
                indicator.Plots = new List<IndicatorFinalPlot>();
                // Up and down are separate plots in green and red, and both show in tooltips.
                var upPlot = new IndicatorFinalPlot("TrendAdaptiveUp", Colors.Green, 2, "Main");
                upPlot.DisplayName = "TrendAdaptive Up";
                upPlot.ShowInTooltip = true;
                indicator.Plots.Add(upPlot);
                var downPlot = new IndicatorFinalPlot("TrendAdaptiveDown", Colors.Red, 2, "Main");
                downPlot.DisplayName = "TrendAdaptive Down";
                downPlot.ShowInTooltip = true;
                indicator.Plots.Add(downPlot);
                var midlinePlot = new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main");
                midlinePlot.ShowInTooltip = false;
                midlinePlot.DisplayName = "Midline";
                // Only the midline is pinned to a Fixed gray; the up and down plots keep their
                // constructor color mode.
                midlinePlot.ColorMode = PlotColorMode.Fixed;
                midlinePlot.CustomColor = Colors.Gray;
                indicator.Plots.Add(midlinePlot);
                return indicator;
        }

        private static IndicatorFinalObject DefineTrendIntensityIndex()
        {
                // FastLength 30 and SlowLength 60, with MinimumDataPoints 60 to match the slow
                // length. The reference plots are labelled Upper (80), Lower (20) and Midline (50)
                // in DisplayName. Only the midline has a setting, MidlineLevel 50.0, so the 80 and
                // 20 appear only as label text.
                var indicator = new IndicatorFinalObject("Trend Intensity Index")
                {
                        Description = "Trend Intensity Index (TII) measures the percentage of price above/below a moving average over time, oscillating between 0-100. It helps identify strong vs weak trends with a simple concept that's easy to interpret. Values above 80 indicate strong uptrend, below 20 indicate strong downtrend.",
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.None,
                        Creator = "M.H. Pee",
                        Version = "1.0",
                        BriefDescription = "Oscillator measuring trend strength from 0-100"
                };
                indicator.Parameters = new List<string> { "MAType", "FastLength", "SlowLength", "MidlineLevel", "ColorMode", "UpColor", "DownColor" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "MAType", "Dropdown" },
                        { "FastLength", "Numeric" },
                        { "SlowLength", "Numeric" },
                        { "MidlineLevel", "Numeric" },
                        { "ColorMode", "Numeric" },
                        { "UpColor", "Numeric" },
                        { "DownColor", "Numeric" }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
                {
                        { "MAType", new List<string> { "SimpleMovingAverage", "ExponentialMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "MAType", "SimpleMovingAverage" },
                        { "FastLength", 30 },
                        { "SlowLength", 60 },
                        { "MidlineLevel", 50.0 },
                        { "ColorMode", 1 },
                        { "UpColor", 0 },
                        { "DownColor", 0 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.UsesCustomDateTime = false;
                indicator.MinimumDataPoints = 60;
                indicator.DisplayPanel = PanelLocation.SeparatePanel;
                indicator.PlotStyle = PlotType.Line;
                indicator.Plots = new List<IndicatorFinalPlot>();
                var upPlot = new IndicatorFinalPlot("TIIUp", Colors.Green, 2, "Main");
                upPlot.DisplayName = "TII Up";
                upPlot.ShowInTooltip = true;
                indicator.Plots.Add(upPlot);
                var downPlot = new IndicatorFinalPlot("TIIDown", Colors.Red, 2, "Main");
                downPlot.DisplayName = "TII Down";
                downPlot.ShowInTooltip = true;
                indicator.Plots.Add(downPlot);
                indicator.Plots.Add(new IndicatorFinalPlot("Upper", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Upper (80)", ColorMode = PlotColorMode.Fixed, CustomColor = Colors.Red });
                indicator.Plots.Add(new IndicatorFinalPlot("Lower", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Lower (20)", ColorMode = PlotColorMode.Fixed, CustomColor = Colors.Green });
                indicator.Plots.Add(new IndicatorFinalPlot("Midline", Colors.Gray, 1, "Main") { ShowInTooltip = false, DisplayName = "Midline (50)", ColorMode = PlotColorMode.Fixed, CustomColor = Colors.Gray });
                return indicator;
        }

        private static IndicatorFinalObject DefineTrendStep()
        {
                // One setting, Length 50, which also sets MinimumDataPoints. A single 2.5-thick
                // line is drawn on the main chart.
                var indicator = new IndicatorFinalObject("Trend Step")
                {
                        Description = "Trend Step (TS) creates a step function that only changes when price moves beyond 2 standard deviations from the previous value. It acts like a smoothed support/resistance line, filtering out minor fluctuations. Very visual for trend identification as it creates clear steps when significant price movements occur.",
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.None,
                        Creator = "Unknown",
                        Version = "1.0",
                        BriefDescription = "Step function overlay filtering noise with 2 std dev threshold"
                };
                indicator.Parameters = new List<string> { "Length" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "Length", "Numeric" }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Length", 50 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.UsesCustomDateTime = false;
                indicator.MinimumDataPoints = 50;
                indicator.DisplayPanel = PanelLocation.MainChart;
                indicator.PlotStyle = PlotType.Line;
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("TrendStep", 2.5, 0, "Main") { DisplayName = "Trend Step", ShowInTooltip = true });
                return indicator;
        }

        private static IndicatorFinalObject DefineTVI()
        {
                // Reached by the name "MA Dispersion Index" through GetIndicator. The only
                // setting, Smooth, defaults to 8. CalcOptions asks for High, Low and Close.
                var indicator = new IndicatorFinalObject("MA Dispersion Index")
                {
                        Description = "Measures the average pairwise spread across four Simple Moving Averages (SMA 10, 20, 40, 70) to quantify trend strength. High values indicate the SMAs are fanning out — a strong trend. Low values indicate the SMAs are converging — a choppy or trendless market. Formerly named TVI.",
                        BriefDescription = "MA dispersion across SMA 10/20/40/70 — trend strength meter",
                        Creator = "Custom",
                        Version = "1.1",
                        UsesLibrary = true,
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.Confirmation,
                        SecondaryTags = IndicatorSecondaryTag.None
                };



                // Parameters
                indicator.Parameters = new List<string> { "Smooth" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "Smooth", "Numeric" }                        
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "Smooth", 8 }                                                                
                };
                indicator.CalcOptions = new List<string> { "High", "Low", "Close" };

                // Plots and zones
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Zones = new List<IndicatorZone>();

                // TVI plot with conditional coloring
                var conditionalConfig = new ConditionalColorConfig(Colors.Green, Colors.Red, Colors.Gray);
                // The plot keeps the Name "TVI" with DisplayName "MADI". Its color comes from a
                // ConditionalColorConfig built with green, red and gray, not from a single fixed
                // color.
                var tviPlot = new IndicatorFinalPlot("TVI", 2, conditionalConfig, "Main");
                tviPlot.DisplayName = "MADI";
                indicator.Plots.Add(tviPlot);

                // Smoothed line
                var tiPlot = new IndicatorFinalPlot("Smooth", Colors.Blue, 1.5, "Main");
                // The smoothed line's Name equals the setting key "Smooth"; the plot and the
                // setting live in separate collections.
                tiPlot.DisplayName = "Smooth";
                indicator.Plots.Add(tiPlot);

                return indicator;
        }

        private static IndicatorFinalObject DefineWaveTrendOscillator()
        {
                // InputName selects the price source from five options, defaulting to
                // FullTypicalPrice. Length1 is 10, Length2 21 and SmoothLength 8, and
                // MinimumDataPoints equals Length2.
                var indicator = new IndicatorFinalObject("Wave Trend Oscillator")
                {
                        Description = "Wave Trend Oscillator (WTO) is a smoothed momentum oscillator that identifies overbought/oversold conditions with trend direction. Popular among traders, it provides clear signals and is a good alternative to RSI/Stochastic. Crossovers between the main line and signal line indicate potential trading opportunities.",
                        Category = IndicatorCategory.Momentum,
                        PrimaryTag = IndicatorPrimaryTag.Momentum,
                        SecondaryTags = IndicatorSecondaryTag.None,
                        Creator = "LazyBear",
                        Version = "1.0",
                        BriefDescription = "Smoothed momentum oscillator for overbought/oversold detection"
                };
                indicator.Parameters = new List<string> { "InputName", "MAType", "Length1", "Length2", "SmoothLength" };
                indicator.InputTypes = new Dictionary<string, string>
                {
                        { "InputName", "Dropdown" },
                        { "MAType", "Dropdown" },
                        { "Length1", "Numeric" },
                        { "Length2", "Numeric" },
                        { "SmoothLength", "Numeric" }
                };
                indicator.DropdownOptions = new Dictionary<string, List<string>>
                {
                        { "InputName", new List<string> { "FullTypicalPrice", "Close", "TypicalPrice", "WeightedClose", "MedianPrice" } },
                        { "MAType", new List<string> { "ExponentialMovingAverage", "SimpleMovingAverage", "WildersSmoothingMethod", "WeightedMovingAverage" } }
                };
                indicator.DefaultSettings = new Dictionary<string, object>
                {
                        { "InputName", "FullTypicalPrice" },
                        { "MAType", "ExponentialMovingAverage" },
                        { "Length1", 10 },
                        { "Length2", 21 },
                        { "SmoothLength", 8 }
                };
                indicator.CalcOptions = new List<string> { "Close" };
                indicator.UsesLibrary = true;
                indicator.UsesCustomDateTime = false;
                indicator.MinimumDataPoints = 21;
                indicator.DisplayPanel = PanelLocation.SeparatePanel;
                indicator.PlotStyle = PlotType.Line;
                indicator.Plots = new List<IndicatorFinalPlot>();
                indicator.Plots.Add(new IndicatorFinalPlot("WTO", 2, 0, "Main") { DisplayName = "Wave Trend", ShowInTooltip = true });
                indicator.Plots.Add(new IndicatorFinalPlot("Signal", 1.5, 1, "Main") { DisplayName = "Signal", ShowInTooltip = true });
                // The labels Overbought (53) and Oversold (-53) are text in DisplayName only; no
                // setting holds 53.
                indicator.Plots.Add(new IndicatorFinalPlot("Upper", Colors.Red, 1, "Main") { ShowInTooltip = false, DisplayName = "Overbought (53)", ColorMode = PlotColorMode.Fixed, CustomColor = Colors.Red });
                indicator.Plots.Add(new IndicatorFinalPlot("Lower", Colors.Green, 1, "Main") { ShowInTooltip = false, DisplayName = "Oversold (-53)", ColorMode = PlotColorMode.Fixed, CustomColor = Colors.Green });
                return indicator;
        }

        private static IndicatorFinalObject DefineZeroLag()
        {
                // Length 20 and Lead 3. Two lines, ZeroLag and Voss, share the main panel, and
                // GetIndicator is the route that reaches this definition.
                return new IndicatorFinalObject("ZeroLag")
                {
                        Category = IndicatorCategory.TrendDirection,
                        PrimaryTag = IndicatorPrimaryTag.Trend,
                        SecondaryTags = IndicatorSecondaryTag.Ehlers,
                        Parameters = new List<string> { "Length", "Lead" },
                        InputTypes = new Dictionary<string, string>
                {
                        { "Length", "Numeric" },
                        { "Lead", "Numeric" }
                },
                        DefaultSettings = new Dictionary<string, object>
                {
                        { "Length", 20 },
                        { "Lead", 3 }
                },
                        CalcOptions = new List<string> { "Close" },
                        Plots = new List<IndicatorFinalPlot>
                {
                        new IndicatorFinalPlot("ZeroLag", Colors.Blue, 2, "Main") { DisplayName = "Zero Lag" },
                        new IndicatorFinalPlot("Voss", Colors.Red, 2, "Main") { DisplayName = "Voss Predictor" }
                }
                };
        }
}
