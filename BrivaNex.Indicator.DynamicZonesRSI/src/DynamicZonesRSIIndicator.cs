using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Indicator.DynamicZonesRSI
{
	/// <summary>
	/// Dynamic Zones RSI Indicator
	/// Converted from RalviLix RSI Dynamic Overbought/Oversold Zones pine script
	///
	/// Features:
	/// - Adaptive RSI with custom smoothing
	/// - Dynamic overbought/oversold zones based on market cycles
	/// - Percentile-based zone calculation
	/// </summary>
	public class DynamicZonesRSIIndicator
	{
		public static IndicatorFinalObject GetDefinition()
		{
			var indicator = new IndicatorFinalObject("Dynamic Zones RSI")
			{
				Description = "Adaptive RSI with dynamic overbought/oversold zones based on dominant market cycle. " +
				              "Uses CS_AutoCorPerCustom for cycle detection and percentile-based adaptive thresholds.",
				Category = IndicatorCategory.Oscillator,
				PrimaryTag = IndicatorPrimaryTag.MeanReversion,
				SecondaryTags = IndicatorSecondaryTag.Cyclical,
				Creator = "RalviLix / Ported by Claude Code",
				Version = "1.0",
				BriefDescription = "Cycle-adaptive RSI with dynamic zones",

				Parameters = new List<string>
				{
					"OscLength",
					"percLow",
					"percHigh",
					"lkbklong",
					"lkbkshort",
					"fixed1cycle2"
				},

				InputTypes = new Dictionary<string, string>
				{
					{ "OscLength", "Numeric" },
					{ "percLow", "Numeric" },
					{ "percHigh", "Numeric" },
					{ "lkbklong", "Numeric" },
					{ "lkbkshort", "Numeric" },
					{ "fixed1cycle2", "Numeric" }
				},

				DefaultSettings = new Dictionary<string, object>
				{
					{ "OscLength", 14 },           // Oscillator period
					{ "percLow", 0.12 },           // Low percentile (0.12 = 12%)
					{ "percHigh", 0.88 },          // High percentile (0.88 = 88%)
					{ "lkbklong", 60 },            // Long lookback period
					{ "lkbkshort", 60 },           // Short lookback period
					{ "fixed1cycle2", 2 }          // 1 = fixed mode, 2 = cycle-adaptive
				},

				CalcOptions = new List<string> { "Close", "High", "Low", "Open" },
				UsesLibrary = false,

				Plots = new List<IndicatorFinalPlot>()
			};

			// Main RSI plot (theme-colored)
			indicator.Plots.Add(new IndicatorFinalPlot("RSI", 2.0, 0, "Dynamic Zones RSI")
			{
				DisplayName = "RSI",
				ColorMode = PlotColorMode.ThemeColor,
				ThemeColorIndex = 0
			});

			// Upper band - Overbought zone (fixed red)
			indicator.Plots.Add(new IndicatorFinalPlot("OB Zone", 1.5, 1, "Dynamic Zones RSI")
			{
				DisplayName = "OB Zone",
				ColorMode = PlotColorMode.CustomColor,
				CustomColor = System.Windows.Media.Colors.Red
			});

			// Lower band - Oversold zone (fixed green)
			indicator.Plots.Add(new IndicatorFinalPlot("OS Zone", 1.5, 2, "Dynamic Zones RSI")
			{
				DisplayName = "OS Zone",
				ColorMode = PlotColorMode.CustomColor,
				CustomColor = System.Windows.Media.Colors.Green
			});

			// BestFit Presets for AutoScan
			indicator.BestFitPresets = new List<BestFitPreset>
			{
				// Adaptive overbought/oversold — the core use case for DynamicZones RSI
				new BestFitPreset
				{
					// This preset fixes fixed1cycle2 = 1, so OscLength takes effect, while
					// lkbklong only widens the lower-zone window and the cycle search.
					PresetKey = "DynamicRSI_AdaptiveOBOS",
					StyleHint = "MeanReversion",
					Direction = BestFitTradeDirection.Both,
					Tunables = new List<BestFitParamMeta>
					{
						new BestFitParamMeta("OscLength", 5, 30, 5),
						new BestFitParamMeta("lkbklong", 30, 90, 15)
					},
					Fixed = new Dictionary<string, object>
					{
						["percLow"] = 0.12,
						["percHigh"] = 0.88,
						["lkbkshort"] = 60,
						["fixed1cycle2"] = 1
					},
					RuleNames = new[] { "OBOSAdaptive" },
					MainPlot = "RSI",
					UpperBandPlot = "OB Zone",
					LowerBandPlot = "OS Zone"
				},
				// Adaptive midline — cycle-aware momentum crosses
				new BestFitPreset
				{
					PresetKey = "DynamicRSI_AdaptiveMidline",
					StyleHint = "Momentum",
					Direction = BestFitTradeDirection.Both,
					Tunables = new List<BestFitParamMeta>
					{
						new BestFitParamMeta("lkbklong", 30, 90, 15),
						new BestFitParamMeta("lkbkshort", 30, 90, 15)
					},
					Fixed = new Dictionary<string, object>
					{
						["OscLength"] = 14,
						["percLow"] = 0.12,
						["percHigh"] = 0.88,
						["fixed1cycle2"] = 2
					},
					RuleNames = new[] { "ZeroCrossAdaptive" },
					MainPlot = "RSI",
					UpperBandPlot = "OB Zone",
					LowerBandPlot = "OS Zone"
				}
			};

			return indicator;
		}

		/// <summary>
		/// Calculate Dynamic Zones RSI
		/// </summary>
		public static Dictionary<string, List<double>> Calculate(
			List<double> closes,
			List<double> highs,
			List<double> lows,
			List<double> opens,
			int oscLength = 14,
			double percLow = 0.12,
			double percHigh = 0.88,
			int lkbklong = 60,
			int lkbkshort = 60,
			int fixed1cycle2 = 2)
		{
			int n = closes.Count;
			var upZone = new List<double>(n);
			var loZone = new List<double>(n);
			var rsi = new List<double>(n);

			// Calculate minimum warmup period needed
			int minWarmup = Math.Max(oscLength, (lkbklong + lkbkshort) / 2) + 20;
			// Below the warmup length every output is NaN. With the defaults, max(14, (60 + 60) /
			// 2) + 20 = 80 bars are needed.
			if (n < minWarmup)
			{
				for (int i = 0; i < n; i++)
				{
					rsi.Add(double.NaN);
					upZone.Add(double.NaN);
					loZone.Add(double.NaN);
				}
				// The keys must match the plot names "RSI", "OB Zone" and "OS Zone" so that each
				// series reaches its plot and the preset band names.
				return new Dictionary<string, List<double>>
				{
					["RSI"] = rsi,
					["OB Zone"] = upZone,
					["OS Zone"] = loZone
				};
			}

			// Calculate HLC3 (average of high, low, close)
			var hlc3 = new double[n];
			for (int i = 0; i < n; i++)
			{
				hlc3[i] = (highs[i] + lows[i] + closes[i]) / 3.0;
			}

			// Calculate HLC3 deltas for cycle detection
			var hlc3Delta = new double[n];
			for (int i = 0; i < n; i++)
			{
				if (i > 0)
				{
					hlc3Delta[i] = hlc3[i] - hlc3[i - 1];
				}
				else
				{
					// The first bar has no prior bar, so its delta is zero rather than NaN.
					hlc3Delta[i] = 0;
				}
			}

			// Determine dominant cycle period using CS_AutoCorPerCustom
			int avgLookback = (lkbklong + lkbkshort) / 2;
			// The cycle search uses the mean of the two lookbacks. The defaults give (60 + 60) / 2
			// = 60.
			int domCyc = RalviLixFilters.CS_AutoCorPerCustom(hlc3Delta, avgLookback);

			// Fallback to period 20 if cycle detection fails
			if (domCyc <= 0 || domCyc > 100)
			{
				// Any result outside 1..100 is replaced by 20, which then gives an adaptive length
				// of 10 in mode 2.
				domCyc = 20;
			}

			// Calculate RSI based on mode
			List<double> rsiValues;
			// Mode 1 runs on closes with oscLength. Any other value of fixed1cycle2 runs on HLC3
			// with half the cycle, and never less than 2. For example, a cycle of 20 gives length
			// 10 and a cycle of 3 gives 2.
			if (fixed1cycle2 == 1)
			{
				// Mode 1: Use fixed oscillator length
				rsiValues = CalculateCustomRSI(closes, oscLength);
			}
			else
			{
				// Mode 2: Use cycle-adaptive length (dominant cycle / 2)
				int adaptiveLen = Math.Max(2, domCyc / 2);
				rsiValues = CalculateCustomRSI(hlc3.ToList(), adaptiveLen);
			}

			// Calculate dynamic zones as percentiles of the RSI over rolling lookback windows
			var rsiArray = rsiValues.ToArray();

			for (int i = 0; i < n; i++)
			{
				rsi.Add(rsiValues[i]);

				// OS Zone (lower band) from the long lookback and low percentile
				if (i < lkbklong - 1)
				{
					// The lower zone stays NaN until a full long window is available, so with
					// lkbklong = 60 the first value appears at index 59.
					loZone.Add(double.NaN);
				}
				else
				{
					// The long and short windows are sized separately, so the two zones can begin
					// on different bars.
					var longWindow = new double[lkbklong];
					Array.Copy(rsiArray, i - lkbklong + 1, longWindow, 0, lkbklong);
					loZone.Add(CalculatePercentile(longWindow, percLow));
				}

				// OB Zone (upper band) from the short lookback and high percentile
				if (i < lkbkshort - 1)
				{
					upZone.Add(double.NaN);
				}
				else
				{
					var shortWindow = new double[lkbkshort];
					Array.Copy(rsiArray, i - lkbkshort + 1, shortWindow, 0, lkbkshort);
					upZone.Add(CalculatePercentile(shortWindow, percHigh));
				}
			}

			return new Dictionary<string, List<double>>
			{
				["RSI"] = rsi,
				["OB Zone"] = upZone,
				["OS Zone"] = loZone
			};
		}

		/// <summary>
		/// Calculate percentile value from array
		/// </summary>
		private static double CalculatePercentile(double[] values, double percentile)
		{
			// Filter out NaN values
			var validValues = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray();

			// A window with no finite values gives NaN rather than throwing.
			if (validValues.Length == 0)
				return double.NaN;

			// Sort values
			Array.Sort(validValues);

			// Calculate percentile index (0-based)
			int index = (int)Math.Ceiling(percentile * validValues.Length) - 1;

			// Clamp index to valid range
			if (index < 0) index = 0;
			// The clamps keep percentiles at or below 0 and at or above 1 within the sorted range.
			if (index >= validValues.Length) index = validValues.Length - 1;

			return validValues[index];
		}

		/// <summary>
		/// Calculate custom RSI with specified length
		/// Converts RalviLix's custom RSI function
		///
		/// Note: RSI output is in 0-100 range (not Stochastics 0-1 range)
		/// </summary>
		private static List<double> CalculateCustomRSI(List<double> priceValue, int len)
		{
			int n = priceValue.Count;
			var result = new List<double>(n);

			// Both smoothers start at zero and use the same factor k = 1/len. Since the magnitude
			// of a mean step never exceeds the mean absolute step, |smooth1| stays at or below
			// smooth2, and ret stays within [-1, +1].
			double smooth1 = 0.0;
			double smooth2 = 0.0;
			double k = 1.0 / len;
			double ret = 0.0;

			for (int i = 0; i < n; i++)
			{
				// When len is at least 1, bar 0 always takes the i < len path. It emits a neutral
				// 50 and leaves both smoothers at zero, so the recursive updates from bar 1 build
				// up the state.
				if (i == 0)
				{
					// If insufficient data (i < len), emit neutral 50 and hold state
					if (i < len)
					{
						result.Add(50.0);  // Neutral RSI value (0-100 range)
						continue;
					}
					// Init from the difference over len bars
					smooth1 = (priceValue[i] - priceValue[i - len]) / len;
					double sum = 0.0;
					for (int j = 1; j <= len; j++)
					{
						if (i - j >= 0)
							sum += Math.Abs(priceValue[i - j + 1] - priceValue[i - j]);
					}
					smooth2 = sum / len;
				}
				else
				{
					// Update smooth1 (price difference)
					smooth1 = smooth1 + k * ((priceValue[i] - priceValue[i - 1]) - smooth1);

					// Update smooth2 (absolute price difference)
					smooth2 = smooth2 + k * (Math.Abs(priceValue[i] - priceValue[i - 1]) - smooth2);
				}

				// Calculate return value
				if (smooth2 != 0.0)
				{
					ret = smooth1 / smooth2;
				}
				else
				{
					// A flat stretch with no movement makes smooth2 zero, and the result is held
					// at the neutral 50.
					ret = 0.0;
				}

				// Convert to 0-100 scale: 50 * (ret + 1) maps [-1,+1] to [0,100]
				double rsiValue = 50.0 * (ret + 1.0);

				result.Add(rsiValue);
			}

			return result;
		}
	}

}
