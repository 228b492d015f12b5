/*
 * Holds a chart's type, colours and bar and line sizes as JSON-marked properties. It offers three
 * factory presets and a static table of two named themes whose colours ApplyTheme copies onto an
 * existing instance. Clone tries a JSON round trip first and falls back to copying properties by
 * reflection. ResetToDefaults and IsValid work on the instance in place, and nothing here is
 * shared between instances except the read-only Themes table.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Media;

public class ChartSettings
{
    /// <summary>
    /// Keyed by the exact names "Light Mode" and "Dark Mode". The default string comparer is
    /// case-sensitive, and there is no "HighContrast" key, so ApplyTheme with that name changes
    /// nothing. Entries set only colours and the theme name, so their ChartType, hollow colours and
    /// widths stay at the property initializers.
    /// </summary>
    private static readonly Dictionary<string, ChartSettings> Themes = new Dictionary<string, ChartSettings>
    {
        ["Light Mode"] = new ChartSettings
        {
            CurrentTheme = "Light Mode",
            BackgroundColor = Colors.White,
            XAxisLabelColor = Colors.Black,
            YAxisLabelColor = Colors.Black,
            OHLCUpColor = Colors.Green,
            OHLCDownColor = Colors.Red,
            FilledCandleUpColor = Colors.Green,
            FilledCandleDownColor = Colors.Red,
            LineChartColor = Colors.Blue,
            IndicatorLine1Color = Colors.DarkBlue,
            IndicatorLine2Color = Colors.DarkGreen,
            IndicatorLine3Color = Colors.DarkRed,
            IndicatorHistogramColor = Colors.Navy,
            GridLineColor = Color.FromArgb(40, 80, 80, 80)
        },
        ["Dark Mode"] = new ChartSettings
        {
            CurrentTheme = "Dark Mode",
            BackgroundColor = Colors.Black,
            XAxisLabelColor = Colors.White,
            YAxisLabelColor = Colors.White,
            OHLCUpColor = Colors.Lime,
            OHLCDownColor = Colors.OrangeRed,
            FilledCandleUpColor = Colors.Lime,
            FilledCandleDownColor = Colors.OrangeRed,
            LineChartColor = Colors.Cyan,
            IndicatorLine1Color = Colors.Cyan,
            IndicatorLine2Color = Colors.Lime,
            IndicatorLine3Color = Colors.Magenta,
            IndicatorHistogramColor = Colors.Yellow,
            GridLineColor = Color.FromArgb(40, 180, 180, 180)
        },
    };

    /// <summary>
    /// These five colours have no initializer, so a plain new ChartSettings() leaves them at
    /// default(Color), with every channel zero. The same holds for the clone fallbacks that
    /// construct one. They stay that way until a factory, ApplyTheme or ResetToDefaults sets them.
    /// </summary>
    [JsonProperty] public Color IndicatorLine1Color { get; set; }
    [JsonProperty] public Color IndicatorLine2Color { get; set; }
    [JsonProperty] public Color IndicatorLine3Color { get; set; }
    [JsonProperty] public Color IndicatorHistogramColor { get; set; }
    [JsonProperty] public Color GridLineColor { get; set; }

    /// <summary>
    /// Each call builds a fresh instance, so callers can change the result freely. The colours
    /// match the "Light Mode" table entry, and this factory also fills ChartType, the hollow
    /// colours and the widths. The grid alpha of 40 out of 255 makes the lines about 16% opaque.
    /// </summary>
    public static ChartSettings CreateDefaultLight()
    {
        return new ChartSettings
        {
            CurrentTheme = "Light Mode",
            ChartType = "Candlestick",
            BackgroundColor = Colors.White,
            XAxisLabelColor = Colors.Black,
            YAxisLabelColor = Colors.Black,
            OHLCUpColor = Colors.Green,
            OHLCDownColor = Colors.Red,
            FilledCandleUpColor = Colors.Green,
            FilledCandleDownColor = Colors.Red,
            HollowCandleUpColor = Colors.Green,
            HollowCandleDownColor = Colors.Red,
            LineChartColor = Colors.Blue,
            IndicatorLine1Color = Colors.DarkBlue,
            IndicatorLine2Color = Colors.DarkGreen,
            IndicatorLine3Color = Colors.DarkRed,
            IndicatorHistogramColor = Colors.Navy,
            GridLineColor = Color.FromArgb(40, 80, 80, 80),
            OHLCBarWidth = 2f,
            LineChartStrokeThickness = 2f
        };
    }

    /// <summary>
    /// Same colours as the "Dark Mode" table entry, plus the fields that entry leaves unset.
    /// </summary>
    public static ChartSettings CreateDefaultDark()
    {
        return new ChartSettings
        {
            CurrentTheme = "Dark Mode",
            ChartType = "Candlestick",
            BackgroundColor = Colors.Black,
            XAxisLabelColor = Colors.White,
            YAxisLabelColor = Colors.White,
            OHLCUpColor = Colors.Lime,        // Bright green for dark mode
            OHLCDownColor = Colors.OrangeRed, // Bright red for dark mode
            FilledCandleUpColor = Colors.Lime,
            FilledCandleDownColor = Colors.OrangeRed,
            HollowCandleUpColor = Colors.Lime,
            HollowCandleDownColor = Colors.OrangeRed,
            LineChartColor = Colors.Cyan,
            IndicatorLine1Color = Colors.Cyan,     // Bright indicators
            IndicatorLine2Color = Colors.Lime,
            IndicatorLine3Color = Colors.Magenta,
            IndicatorHistogramColor = Colors.Yellow,
            GridLineColor = Color.FromArgb(40, 180, 180, 180),
            OHLCBarWidth = 2f,
            LineChartStrokeThickness = 2f
        };
    }

    /// <summary>
    /// The name "HighContrast" has no entry in Themes, so calling ApplyTheme with this object's
    /// CurrentTheme would leave it unchanged. The grid alpha of 80 out of 255 makes the white lines
    /// about 31% opaque.
    /// </summary>
    public static ChartSettings CreateDefaultHighContrast()
    {
        return new ChartSettings
        {
            CurrentTheme = "HighContrast",
            ChartType = "Candlestick",
            BackgroundColor = Colors.Black,
            XAxisLabelColor = Colors.White,
            YAxisLabelColor = Colors.White,
            OHLCUpColor = Colors.Lime,
            OHLCDownColor = Colors.Red,
            FilledCandleUpColor = Colors.Lime,
            FilledCandleDownColor = Colors.Red,
            HollowCandleUpColor = Colors.Lime,
            HollowCandleDownColor = Colors.Red,
            LineChartColor = Colors.White,
            IndicatorLine1Color = Colors.Yellow,    // High contrast indicators
            IndicatorLine2Color = Colors.Cyan,
            IndicatorLine3Color = Colors.Magenta,
            IndicatorHistogramColor = Colors.White,
            GridLineColor = Color.FromArgb(80, 255, 255, 255),
            OHLCBarWidth = 2f,
            LineChartStrokeThickness = 2f
        };
    }

    /// <summary>
    /// Overwrites this instance's colours in place. "No Theme" is checked first and only renames
    /// the theme. Any other name that is not a key is ignored without error. A null name fails the
    /// equality check and then throws from ContainsKey.
    /// </summary>
    public void ApplyTheme(string themeName)
    {
        if (themeName == "No Theme")
        {
            DisableTheme();
            return;
        }

        if (Themes.ContainsKey(themeName))
        {
            var theme = Themes[themeName];
            // Only these fourteen values are copied. Hollow-candle colours, widths and PaintMode
            // keep their current values.
            CurrentTheme = theme.CurrentTheme;
            BackgroundColor = theme.BackgroundColor;
            XAxisLabelColor = theme.XAxisLabelColor;
            YAxisLabelColor = theme.YAxisLabelColor;
            OHLCUpColor = theme.OHLCUpColor;
            OHLCDownColor = theme.OHLCDownColor;
            FilledCandleUpColor = theme.FilledCandleUpColor;
            FilledCandleDownColor = theme.FilledCandleDownColor;
            LineChartColor = theme.LineChartColor;
            IndicatorLine1Color = theme.IndicatorLine1Color;
            IndicatorLine2Color = theme.IndicatorLine2Color;
            IndicatorLine3Color = theme.IndicatorLine3Color;
            IndicatorHistogramColor = theme.IndicatorHistogramColor;
            GridLineColor = theme.GridLineColor;
        }
    }

    /// <summary>
    /// Only the name changes, so every colour keeps whatever the last theme or edit set.
    /// </summary>
    public void DisableTheme()
    {
        CurrentTheme = "No Theme";
    }

    /// <summary>
    /// CloneViaJson wraps any failure in InvalidOperationException, which lands here and switches
    /// to the reflection copy. That copy catches its own errors and returns a default instance as a
    /// last resort.
    /// </summary>
    public ChartSettings Clone()
    {
        try
        {
            // Use JSON serialization for deep cloning
            return CloneViaJson();
        }
        catch (Exception)
        {
            // Fallback to property copying if JSON fails
            return CloneViaReflection();
        }
    }

    private ChartSettings CloneViaJson()
    {
        try
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            var cloned = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);
            // If deserialisation yields null, a default instance is returned so Clone never hands
            // back null from this path.
            return cloned ?? new ChartSettings();
        }
        catch (Exception ex)
        {
            // The original exception is kept as InnerException. Clone catches it regardless of its
            // type.
            throw new InvalidOperationException("Failed to clone ChartSettings via JSON: " + ex.Message, ex);
        }
    }

    private ChartSettings CloneViaReflection()
    {
        try
        {
            var clone = new ChartSettings();

            // Get all properties using reflection
            var properties = typeof(ChartSettings).GetProperties();

            foreach (var prop in properties)
            {
                // Every auto-property declared here has both accessors, so all of them pass this
                // check.
                if (prop.CanWrite && prop.CanRead)
                {
                    // A failure on one property skips only that property. The clone then keeps its
                    // initializer value for it, or default(Color) for the five uninitialized
                    // colours.
                    try
                    {
                        // Every property is a string, Color or float, so the value read here is
                        // assigned directly to the clone.
                        var value = prop.GetValue(this);

                        // Handle nullable and reference types
                        if (value == null || prop.PropertyType.IsValueType || prop.PropertyType == typeof(string))
                        {
                            prop.SetValue(clone, value);
                        }
                        else
                        {
                            prop.SetValue(clone, value);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip properties that can't be cloned
                        continue;
                    }
                }
            }

            return clone;
        }
        catch (Exception)
        {
            // Last resort - return a basic settings object
            return new ChartSettings();
        }
    }

    /// <summary>
    /// Checks only that ChartType is non-empty and that both widths are positive. Colours and the
    /// theme name are not inspected. For example, OHLCBarWidth = 0 or LineChartStrokeThickness = -1
    /// returns false, and a fresh instance returns true.
    /// </summary>
    public bool IsValid()
    {
        try
        {
            if (string.IsNullOrEmpty(ChartType))
                return false;

            if (OHLCBarWidth <= 0 || LineChartStrokeThickness <= 0)
                return false;

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Restores the initializer values in place. It also gives the five uninitialized colours
    /// concrete values: Blue, Red, Green, Orange, and grey at alpha 40. A reset object therefore
    /// differs from a newly constructed one there, and CurrentTheme reads "No Theme" without either
    /// preset being applied.
    /// </summary>
    public void ResetToDefaults()
    {
        ChartType = "Candlestick";
        CurrentTheme = "No Theme";
        // Alpha 255 with zero RGB is opaque black, the same as the initializer's Colors.Black.
        BackgroundColor = Color.FromArgb(255, 0, 0, 0);
        OHLCUpColor = Colors.Green;
        OHLCDownColor = Colors.Red;
        LineChartColor = Colors.DodgerBlue;
        FilledCandleUpColor = Colors.Green;
        FilledCandleDownColor = Colors.Red;
        HollowCandleUpColor = Colors.Green;
        HollowCandleDownColor = Colors.Red;

        // Default to muted grays instead of default system colors
        XAxisLabelColor = Colors.LightGray;
        YAxisLabelColor = Colors.Silver;

        IndicatorLine1Color = Colors.Blue;
        IndicatorLine2Color = Colors.Red;
        IndicatorLine3Color = Colors.Green;
        IndicatorHistogramColor = Colors.Orange;

        // Default grid line color
        GridLineColor = Color.FromArgb(40, 128, 128, 128);

        PaintMode = "Default";
        OHLCBarWidth = 2.0f;
        LineChartStrokeThickness = 2.0f;
    }

    [JsonProperty] public string ChartType { get; set; } = "Candlestick";
    /// <summary>
    /// A label only: reading it changes nothing. ApplyTheme and DisableTheme set it, and the value
    /// "HighContrast" comes only from its factory.
    /// </summary>
    [JsonProperty] public string CurrentTheme { get; set; } = "No Theme";
    // Chart color settings - using Color instead of MediaBrush for JSON serialization
    [JsonProperty] public Color BackgroundColor { get; set; } = Colors.Black;
    [JsonProperty] public Color OHLCUpColor { get; set; } = Colors.Green;
    [JsonProperty] public Color OHLCDownColor { get; set; } = Colors.Red;
    [JsonProperty] public Color LineChartColor { get; set; } = Colors.DodgerBlue;
    [JsonProperty] public Color FilledCandleUpColor { get; set; } = Colors.Green;
    [JsonProperty] public Color FilledCandleDownColor { get; set; } = Colors.Red;
    [JsonProperty] public Color HollowCandleUpColor { get; set; } = Colors.Green;
    [JsonProperty] public Color HollowCandleDownColor { get; set; } = Colors.Red;
    [JsonProperty] public Color XAxisLabelColor { get; set; } = Colors.LightGray;
    [JsonProperty] public Color YAxisLabelColor { get; set; } = Colors.Silver;

    [JsonProperty] public float OHLCBarWidth { get; set; } = 2.0f;
    [JsonProperty] public float LineChartStrokeThickness { get; set; } = 2.0f;
    [JsonProperty] public string PaintMode { get; set; } = "Default";
}
