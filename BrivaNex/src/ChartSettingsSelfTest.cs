/*
 * Runs console self-checks over chart themes and settings, printing one PASSED or FAILED line per
 * check. Each check either round-trips ChartSettings or UserSettings values through
 * Newtonsoft.Json, or goes through the SettingsManager, ThemeManager and ChartDisplayConfig
 * storage. RunAllGroups calls four group runners in a fixed order, and each group calls its checks
 * in sequence. Several checks write to the shared persisted settings and theme store, then delete
 * their test themes and write back the values they read first, so order and cleanup matter. Each
 * check catches every exception and prints nothing for it, so a missing line means that check
 * threw before reaching its print.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex
{
    /// <summary>
    /// Has no fields of its own; checks that persist anything do so through SettingsManager,
    /// ThemeManager and ChartDisplayConfig, so they share whatever those hold between calls.
    /// </summary>
    public static class ChartSettingsSelfTest
    {
        /// <summary>
        /// Sets every property that ValidateChartSettingsEquality compares, each color different
        /// from the others, so a property dropped or swapped in the JSON round-trip shows as
        /// FAILED. Then it runs the three narrower serialization checks. Those calls sit inside the
        /// same try, so an exception in the first round-trip skips all three.
        /// </summary>
        public static void TestChartSettingsSerialization()
        {
            try
            {
                // GridLineColor uses alpha 128, so the round-trip must also keep a non-opaque
                // alpha. The two floats carry fractional parts so they exercise the tolerance
                // comparison.
                var original = new ChartSettings
                {
                    ChartType = "Candlestick",
                    CurrentTheme = "Test Theme",
                    BackgroundColor = System.Windows.Media.Colors.Blue,
                    OHLCUpColor = System.Windows.Media.Colors.Green,
                    OHLCDownColor = System.Windows.Media.Colors.Red,
                    LineChartColor = System.Windows.Media.Colors.Yellow,
                    FilledCandleUpColor = System.Windows.Media.Colors.Lime,
                    FilledCandleDownColor = System.Windows.Media.Colors.Orange,
                    HollowCandleUpColor = System.Windows.Media.Colors.LightGreen,
                    HollowCandleDownColor = System.Windows.Media.Colors.Pink,
                    XAxisLabelColor = System.Windows.Media.Colors.White,
                    YAxisLabelColor = System.Windows.Media.Colors.Silver,
                    IndicatorLine1Color = System.Windows.Media.Colors.Purple,
                    IndicatorLine2Color = System.Windows.Media.Colors.Cyan,
                    IndicatorLine3Color = System.Windows.Media.Colors.Magenta,
                    IndicatorHistogramColor = System.Windows.Media.Colors.Brown,
                    GridLineColor = System.Windows.Media.Color.FromArgb(128, 255, 255, 255),
                    OHLCBarWidth = 3.5f,
                    LineChartStrokeThickness = 4.2f
                };

                // Indented formatting only adds whitespace, which the deserializer ignores.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(original, Newtonsoft.Json.Formatting.Indented);
                // If this returned null, the equality call below would throw
                // NullReferenceException. The catch swallows it, so no result line would appear.
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);

                bool valid = ValidateChartSettingsEquality(original, deserialized);
                System.Console.WriteLine($"✅ Comprehensive property validation: {(valid ? "PASSED" : "FAILED")}");

                // Each of these has its own try block, so one throwing does not stop the next.
                TestColorSerialization();
                TestFloatSerialization();
                TestEdgeCaseSerialization();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Checks that each ARGB channel survives a compact round-trip with an alpha of 128. For
        /// example, a color written without its alpha would read back with A = 255, and the first
        /// term below would fail.
        /// </summary>
        private static void TestColorSerialization()
        {
            try
            {
                var original = new ChartSettings
                {
                    BackgroundColor = System.Windows.Media.Color.FromArgb(128, 255, 100, 50),
                    GridLineColor = System.Windows.Media.Color.FromArgb(64, 200, 150, 75)
                };

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(original);
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);

                // Compares channel by channel rather than with Color equality, so FAILED here
                // means at least one of the four bytes differs from the literal values set above.
                bool colorValid = deserialized.BackgroundColor.A == 128 &&
                                 deserialized.BackgroundColor.R == 255 &&
                                 deserialized.BackgroundColor.G == 100 &&
                                 deserialized.BackgroundColor.B == 50;
                System.Console.WriteLine($"  ✅ Color ARGB test: {(colorValid ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// 0.1f has no exact binary form, and 99.99f needs several significant digits, so both are
        /// compared within 0.001 rather than with ==.
        /// </summary>
        private static void TestFloatSerialization()
        {
            try
            {
                var original = new ChartSettings
                {
                    OHLCBarWidth = 0.1f,          // precision test
                    LineChartStrokeThickness = 99.99f
                };

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(original);
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);

                // For example, a read-back of 0.1005 passes (difference 0.0005), while 99.98 fails
                // (difference 0.01).
                bool floatValid = Math.Abs(deserialized.OHLCBarWidth - 0.1f) < 0.001f &&
                                 Math.Abs(deserialized.LineChartStrokeThickness - 99.99f) < 0.001f;
                System.Console.WriteLine($"  ✅ Float precision test: {(floatValid ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Uses an empty ChartType and a null CurrentTheme. The empty string must come back exactly
        /// empty, but the theme may come back either null or empty, so the check accepts both.
        /// </summary>
        private static void TestEdgeCaseSerialization()
        {
            try
            {
                var original = new ChartSettings
                {
                    ChartType = "",
                    CurrentTheme = null
                };

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(original);
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);

                // Both are string == comparisons, so a null ChartType read back would fail the
                // first term without throwing.
                bool edgeCaseValid = deserialized.ChartType == "" &&
                                     (deserialized.CurrentTheme == null || deserialized.CurrentTheme == "");
                System.Console.WriteLine($"  ✅ Edge case test: {(edgeCaseValid ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Compares ChartType, CurrentTheme, fifteen color properties with Color ==, and the two
        /// float properties within 0.001. Any other property is not checked by the callers. A null
        /// argument throws NullReferenceException on the first property read; every caller catches
        /// that.
        /// </summary>
        private static bool ValidateChartSettingsEquality(ChartSettings original, ChartSettings deserialized)
        {
            // Strings compare ordinally and case-sensitively, so "Dark mode" against "Dark Mode"
            // fails. Colors need every channel equal. Floats pass at 3.5 against 3.5004 but fail
            // at 3.5 against 3.502.
            return original.ChartType == deserialized.ChartType
                && original.CurrentTheme == deserialized.CurrentTheme
                && original.BackgroundColor == deserialized.BackgroundColor
                && original.OHLCUpColor == deserialized.OHLCUpColor
                && original.OHLCDownColor == deserialized.OHLCDownColor
                && original.LineChartColor == deserialized.LineChartColor
                && original.FilledCandleUpColor == deserialized.FilledCandleUpColor
                && original.FilledCandleDownColor == deserialized.FilledCandleDownColor
                && original.HollowCandleUpColor == deserialized.HollowCandleUpColor
                && original.HollowCandleDownColor == deserialized.HollowCandleDownColor
                && original.XAxisLabelColor == deserialized.XAxisLabelColor
                && original.YAxisLabelColor == deserialized.YAxisLabelColor
                && original.IndicatorLine1Color == deserialized.IndicatorLine1Color
                && original.IndicatorLine2Color == deserialized.IndicatorLine2Color
                && original.IndicatorLine3Color == deserialized.IndicatorLine3Color
                && original.IndicatorHistogramColor == deserialized.IndicatorHistogramColor
                && original.GridLineColor == deserialized.GridLineColor
                && Math.Abs(original.OHLCBarWidth - deserialized.OHLCBarWidth) < 0.001f
                && Math.Abs(original.LineChartStrokeThickness - deserialized.LineChartStrokeThickness) < 0.001f;
        }

        /// <summary>
        /// Calls AddCustomTheme, GetActiveTheme and Validate on an in-memory UserSettings. It
        /// prints nothing and discards the return values, so it only runs those paths.
        /// </summary>
        public static void TestUserSettings()
        {
            try
            {
                var userSettings = new UserSettings
                {
                    ActiveThemeName = "Dark Mode",
                    LastUsedTheme = "Dark Mode",
                    BarsToLoad = 3000,
                    BarsToDisplay = 100
                };

                // Add a custom theme
                var testTheme = ChartSettings.CreateDefaultLight();
                // The theme's CurrentTheme is set to the same string it is registered under on the
                // next line.
                testTheme.CurrentTheme = "My Custom Theme";
                testTheme.BackgroundColor = System.Windows.Media.Colors.Purple;
                // Passes false as the third argument, as every AddCustomTheme call in this file
                // does.
                userSettings.AddCustomTheme("My Custom Theme", testTheme, false);

                // Resolve currently active theme
                userSettings.GetActiveTheme();

                // Validate
                userSettings.Validate();
            }
            catch (Exception)
            {
                // ignore exceptions in test utility
            }
        }

        /// <summary>
        /// Reads settings and the theme list, loads "Light Mode", then saves a theme built from the
        /// dark defaults with a Navy background under a test name, reads it back by that name and
        /// deletes it. Deletion comes after the print, at the end of the try.
        /// </summary>
        public static void TestSettingsManager()
        {
            try
            {
                // Initialize settings manager
                var settings = SettingsManager.LoadSettings();

                // Test getting available themes
                var availableThemes = SettingsManager.GetAvailableThemes();
                foreach (var theme in availableThemes)
                {
                    // no-op
                }

                // Test loading specific theme
                var lightTheme = SettingsManager.LoadTheme("Light Mode");

                // Test saving custom theme
                var customTheme = ChartSettings.CreateDefaultDark();
                customTheme.CurrentTheme = "Test Custom Theme";
                customTheme.BackgroundColor = System.Windows.Media.Colors.Navy;

                // SaveTheme takes the name first and the theme second; here it is called with two
                // arguments, while later checks pass a third bool.
                SettingsManager.SaveTheme("Test Custom Theme", customTheme);

                // Verify the custom theme was saved
                var savedTheme = SettingsManager.LoadTheme("Test Custom Theme");
                // With ?., a null load gives a null Color? that compares unequal to Navy. A
                // missing theme therefore prints FAILED instead of throwing.
                bool themeVerified = savedTheme?.BackgroundColor == System.Windows.Media.Colors.Navy;
                System.Console.WriteLine($"✅ Custom theme verification: {(themeVerified ? "PASSED" : "FAILED")}");

                // Clean up test theme
                SettingsManager.DeleteCustomTheme("Test Custom Theme");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Compares only BackgroundColor. Light must differ from dark, and dark from high contrast.
        /// Light and high contrast are not compared with each other, so they may be equal and still
        /// pass.
        /// </summary>
        public static void TestChartSettingsFactoryMethods()
        {
            try
            {
                var lightTheme = ChartSettings.CreateDefaultLight();
                var darkTheme = ChartSettings.CreateDefaultDark();
                var highContrastTheme = ChartSettings.CreateDefaultHighContrast();

                bool themesDifferent =
                       lightTheme.BackgroundColor != darkTheme.BackgroundColor
                    && darkTheme.BackgroundColor != highContrastTheme.BackgroundColor;
                System.Console.WriteLine($"✅ Theme differentiation: {(themesDifferent ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Runs four sub-checks in order. Each has its own try, so one throwing does not stop the
        /// rest.
        /// </summary>
        public static void TestAllExistingThemes()
        {
            try
            {
                // Test built-in themes
                TestBuiltInThemes();

                // Test factory-created themes
                TestFactoryMethodThemes();

                // Test mixed theme scenarios
                TestMixedThemeScenarios();

                // Test theme cloning
                TestThemeCloning();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Loads the three built-in theme names through SettingsManager and round-trips each
        /// through JSON. One try wraps the whole loop, so an exception on one name stops the
        /// remaining ones. For example, a null from LoadTheme serializes to "null", deserializes to
        /// null, and makes the equality check throw.
        /// </summary>
        private static void TestBuiltInThemes()
        {
            try
            {
                // Names are passed exactly as written; "HighContrast" has no space, unlike the
                // other two.
                var builtInThemes = new[] { "Light Mode", "Dark Mode", "HighContrast" };

                foreach (var themeName in builtInThemes)
                {
                    var theme = SettingsManager.LoadTheme(themeName);

                    // Serialize and deserialize
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(theme, Newtonsoft.Json.Formatting.Indented);
                    var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);

                    bool valid = ValidateChartSettingsEquality(theme, deserialized);
                    System.Console.WriteLine($"    ✅ {themeName}: {(valid ? "PASSED" : "FAILED")}");
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Same round-trip as the built-in check, but the themes come straight from the factory
        /// methods, so no storage is read. The dictionary keys serve only as labels in the output.
        /// </summary>
        private static void TestFactoryMethodThemes()
        {
            try
            {
                var factoryThemes = new Dictionary<string, ChartSettings>
                {
                    { "Factory Light", ChartSettings.CreateDefaultLight() },
                    { "Factory Dark", ChartSettings.CreateDefaultDark() },
                    { "Factory HighContrast", ChartSettings.CreateDefaultHighContrast() }
                };

                // Order follows the dictionary's enumeration, which for these three insert-only
                // entries matches the order they were added.
                foreach (var kvp in factoryThemes)
                {
                    var theme = kvp.Value;

                    // Serialize and deserialize
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(theme, Newtonsoft.Json.Formatting.Indented);
                    var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<ChartSettings>(json);

                    bool valid = ValidateChartSettingsEquality(theme, deserialized);
                    System.Console.WriteLine($"    ✅ {kvp.Key}: {(valid ? "PASSED" : "FAILED")}");
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Round-trips a whole UserSettings holding three custom themes. It checks only that
        /// CustomThemes comes back with exactly those three keys; the theme contents are not
        /// compared. The count must be exactly 3, so it passes only if a new UserSettings adds no
        /// custom themes of its own.
        /// </summary>
        private static void TestMixedThemeScenarios()
        {
            try
            {
                var userSettings = new UserSettings();

                userSettings.AddCustomTheme("Custom Light", ChartSettings.CreateDefaultLight(), false);
                userSettings.AddCustomTheme("Custom Dark", ChartSettings.CreateDefaultDark(), false);
                // CreateModifiedTheme supplies one entry that differs from the factory defaults,
                // including a background alpha of 240.
                userSettings.AddCustomTheme("Modified Light", CreateModifiedTheme(), false);

                // Serialize and deserialize
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(userSettings, Newtonsoft.Json.Formatting.Indented);
                var deserialized = Newtonsoft.Json.JsonConvert.DeserializeObject<UserSettings>(json);

                bool valid = deserialized.CustomThemes.Count == 3 &&
                             deserialized.CustomThemes.ContainsKey("Custom Light") &&
                             deserialized.CustomThemes.ContainsKey("Custom Dark") &&
                             deserialized.CustomThemes.ContainsKey("Modified Light");
                System.Console.WriteLine($"    ✅ Mixed themes: {(valid ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Uses a half-transparent background and a five-decimal float, so Clone must carry both
        /// alpha and fractional values. It then changes the clone's background to Purple to check
        /// that the two objects do not share it.
        /// </summary>
        private static void TestThemeCloning()
        {
            try
            {
                var original = ChartSettings.CreateDefaultDark();
                original.BackgroundColor = System.Windows.Media.Color.FromArgb(128, 64, 32, 16);
                original.OHLCBarWidth = 3.14159f;

                var cloned = original.Clone();

                bool valid = ValidateChartSettingsEquality(original, cloned);
                System.Console.WriteLine($"    ✅ Clone validation: {(valid ? "PASSED" : "FAILED")}");

                // Purple is opaque, while the original's background has alpha 128, so the values
                // cannot match by chance. Independence fails only if the change shows through in
                // the original.
                cloned.BackgroundColor = System.Windows.Media.Colors.Purple;
                bool independent = original.BackgroundColor != cloned.BackgroundColor;
                System.Console.WriteLine($"    ✅ Clone independence: {(independent ? "PASSED" : "FAILED")}");

                // IsValid runs after the clone was set to Purple, so the clone is validated in its
                // modified state.
                bool validationMethod = original.IsValid() && cloned.IsValid();
                System.Console.WriteLine($"    ✅ Validation method: {(validationMethod ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Starts from the light defaults and overrides the name, four colors and both floats.
        /// FromRgb gives alpha 255, while the background uses FromArgb with alpha 240, so the
        /// stored theme mixes opaque and translucent colors.
        /// </summary>
        private static ChartSettings CreateModifiedTheme()
        {
            var theme = ChartSettings.CreateDefaultLight();
            theme.CurrentTheme = "Modified Light Theme";
            theme.BackgroundColor = System.Windows.Media.Color.FromArgb(240, 248, 255, 255);
            theme.OHLCUpColor = System.Windows.Media.Color.FromRgb(34, 139, 34);
            theme.OHLCDownColor = System.Windows.Media.Color.FromRgb(220, 20, 60);
            theme.LineChartColor = System.Windows.Media.Color.FromRgb(70, 130, 180);
            theme.OHLCBarWidth = 2.5f;
            theme.LineChartStrokeThickness = 3.0f;
            return theme;
        }

        /// <summary>
        /// Runs four sub-checks in order, each with its own try. They exercise ApplyTheme,
        /// DisableTheme and Clone on ChartSettings objects and make no SettingsManager calls of
        /// their own.
        /// </summary>
        public static void TestBackwardCompatibility()
        {
            try
            {
                TestHardcodedThemesStillWork();
                TestApplyThemeMethod();
                TestDisableThemeMethod();
                TestReflectionCloneFallback();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Applies "Light Mode" and then "Dark Mode" to the same object. It expects CurrentTheme to
        /// follow the name and the background to be exactly White, then exactly Black. Both results
        /// are computed before the single print, so a failure in either prints one FAILED.
        /// </summary>
        private static void TestHardcodedThemesStillWork()
        {
            try
            {
                var originalSettings = new ChartSettings();

                originalSettings.ApplyTheme("Light Mode");
                bool lightWorking = originalSettings.CurrentTheme == "Light Mode" &&
                                   originalSettings.BackgroundColor == System.Windows.Media.Colors.White;

                originalSettings.ApplyTheme("Dark Mode");
                bool darkWorking = originalSettings.CurrentTheme == "Dark Mode" &&
                                  originalSettings.BackgroundColor == System.Windows.Media.Colors.Black;

                System.Console.WriteLine($"    ✅ Hardcoded themes: {(lightWorking && darkWorking ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Records the background of a new ChartSettings and expects it to change after applying
        /// "Dark Mode". That passes only if the constructor's default background differs from the
        /// one "Dark Mode" sets. After that, "No Theme" must be stored as CurrentTheme by name.
        /// </summary>
        private static void TestApplyThemeMethod()
        {
            try
            {
                var settings = new ChartSettings();
                var originalBackground = settings.BackgroundColor;

                settings.ApplyTheme("Dark Mode");
                bool themeChanged = settings.BackgroundColor != originalBackground;

                settings.ApplyTheme("No Theme");
                bool customSet = settings.CurrentTheme == "No Theme";

                System.Console.WriteLine($"    ✅ ApplyTheme method: {(themeChanged && customSet ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// After DisableTheme, CurrentTheme must read "No Theme", the same name ApplyTheme accepted
        /// in the previous check. Applying "Dark Mode" first ensures the name actually changes.
        /// </summary>
        private static void TestDisableThemeMethod()
        {
            try
            {
                var settings = new ChartSettings();
                settings.ApplyTheme("Dark Mode");
                settings.DisableTheme();

                bool disabled = settings.CurrentTheme == "No Theme";
                System.Console.WriteLine($"    ✅ DisableTheme method: {(disabled ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Clones a dark factory theme and checks only that the result is non-null and keeps
        /// CurrentTheme. The full property comparison of Clone is in TestThemeCloning.
        /// </summary>
        private static void TestReflectionCloneFallback()
        {
            try
            {
                var darkTheme = ChartSettings.CreateDefaultDark();
                var cloned = darkTheme.Clone();

                bool cloneWorked = cloned != null && cloned.CurrentTheme == darkTheme.CurrentTheme;
                System.Console.WriteLine($"    ✅ Reflection clone fallback: {(cloneWorked ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Second group: prints a header, then runs the round-trip checks and the ApplyTheme,
        /// DisableTheme and Clone checks. It has no try of its own; both callees catch everything.
        /// </summary>
        public static void RunSerializationTests()
        {
            System.Console.WriteLine("🚀 Starting Module 2 Tests (Enhanced Serialization)...");

            TestAllExistingThemes();
            TestBackwardCompatibility();
        }

        /// <summary>
        /// The first group of checks. RunAllGroups runs this group before the other groups.
        /// </summary>
        public static void RunChartSettingsTests()
        {
            // This group's checks run one after another; only TestSettingsManager here calls
            // SettingsManager directly.
            TestChartSettingsSerialization();
            TestUserSettings();
            TestSettingsManager();
            TestChartSettingsFactoryMethods();
        }

        /// <summary>
        /// Runs five storage-backed checks in order. Each saves, changes or deletes stored themes
        /// and settings, then puts things back near its end, so each later check sees the store as
        /// the previous one left it.
        /// </summary>
        public static void TestThemePersistence()
        {
            try
            {
                TestBasicSaveLoadCycle();
                TestCustomThemeCreation();
                TestThemeSystemRepair();
                TestThemeManagerPersistence();
                TestStartupThemeLoading();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Saves a dark-based theme with a custom background and bar width 4.5, loads it back by
        /// the same name, and compares every property the equality helper checks. CurrentTheme is
        /// not set here, so it holds whatever CreateDefaultDark gave it, and the loaded copy must
        /// hold the same string.
        /// </summary>
        private static void TestBasicSaveLoadCycle()
        {
            try
            {
                var testTheme = ChartSettings.CreateDefaultDark();
                testTheme.BackgroundColor = System.Windows.Media.Color.FromRgb(64, 32, 16);
                testTheme.OHLCBarWidth = 4.5f;

                // Save the theme
                SettingsManager.SaveTheme("Test Save Load Theme", testTheme, true);

                // **USE NON-NULLABLE STRING**
                string testThemeName = "Test Save Load Theme";
                var loadedTheme = SettingsManager.LoadTheme(testThemeName);

                // Validate
                bool valid = ValidateChartSettingsEquality(testTheme, loadedTheme);

                // **CLEANUP**
                SettingsManager.DeleteCustomTheme(testThemeName);

                // The delete runs before this print, so the theme is removed whether the
                // comparison passed or failed, provided nothing threw earlier.
                System.Console.WriteLine($"    ✅ Basic save/load cycle: {(valid ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Saves two themes with SaveThemeAs, then requires both saves to return true, both names
        /// to exist, and both to appear in GetCustomThemeNames. The count must be at least 2 rather
        /// than exactly 2, because other custom themes may already be stored.
        /// </summary>
        private static void TestCustomThemeCreation()
        {
            try
            {
                var theme1 = ChartSettings.CreateDefaultLight();
                theme1.BackgroundColor = System.Windows.Media.Colors.AliceBlue;

                var theme2 = ChartSettings.CreateDefaultDark();
                theme2.BackgroundColor = System.Windows.Media.Colors.MidnightBlue;

                // **USE NON-NULLABLE STRINGS WITH UNIQUE NAMES**
                string themeName1 = "Custom Light Test";
                string themeName2 = "Custom Dark Test";

                // Save themes
                bool saved1 = SettingsManager.SaveThemeAs(theme1, themeName1, false);
                bool saved2 = SettingsManager.SaveThemeAs(theme2, themeName2, false);

                // Verify themes exist - using known strings
                bool exists1 = SettingsManager.ThemeExists(themeName1);
                bool exists2 = SettingsManager.ThemeExists(themeName2);

                // Verify count
                int allCustomThemesCount = SettingsManager.GetCustomThemeCount();
                var allCustomThemes = SettingsManager.GetCustomThemeNames();
                bool countCorrect = allCustomThemesCount >= 2 &&
                                    allCustomThemes.Contains(themeName1) &&
                                    allCustomThemes.Contains(themeName2);

                // **CLEANUP**
                SettingsManager.DeleteCustomTheme(themeName1);
                SettingsManager.DeleteCustomTheme(themeName2);

                bool overallPassed = saved1 && saved2 && exists1 && exists2 && countCorrect;
                System.Console.WriteLine($"    ✅ Custom theme creation: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// First checks integrity before and after a repair. It then saves settings whose
        /// ActiveThemeName names no theme, repairs again, and expects the repaired settings to read
        /// "Light Mode". The active name captured after the first repair is written back at the
        /// end.
        /// </summary>
        private static void TestThemeSystemRepair()
        {
            try
            {
                // Test integrity verification
                bool integrityChecked = SettingsManager.VerifyThemeIntegrity();

                // Test repair (shouldn't need repair)
                SettingsManager.RepairThemeSystem();

                // Verify integrity after repair
                bool integrityAfterRepair = SettingsManager.VerifyThemeIntegrity();

                // **RESTORE ORIGINAL THEME STATE**
                var settings = SettingsManager.LoadSettings();
                // Captured after RepairThemeSystem has already run once, so this is the name as
                // that repair left it.
                var originalTheme = settings.ActiveThemeName;

                // Create artificial corruption
                settings.ActiveThemeName = "Non Existent Theme";
                SettingsManager.SaveSettings(settings);

                // Repair should fix it
                SettingsManager.RepairThemeSystem();
                var repairedSettings = SettingsManager.LoadSettings();
                // Requires repair to fall back to exactly "Light Mode" when the active name has no
                // matching theme.
                bool repairWorked = repairedSettings.ActiveThemeName == "Light Mode";

                // **CLEANUP - RESTORE ORIGINAL THEME**
                repairedSettings.ActiveThemeName = originalTheme;
                SettingsManager.SaveSettings(repairedSettings);

                bool overallPassed = integrityChecked && integrityAfterRepair && repairWorked;
                System.Console.WriteLine($"    ✅ Theme system repair: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Switches ThemeManager to whichever of Light and Dark is not current. It expects
        /// LastUsedTheme and ActiveThemeName in stored settings to hold the new name, and
        /// ThemeManager to report it after reloading. It also saves a custom theme through
        /// SettingsManager and expects ThemeManager to list it as custom, so both classes must see
        /// the same store.
        /// </summary>
        private static void TestThemeManagerPersistence()
        {
            try
            {
                // **SAVE ORIGINAL THEME STATE**
                string originalTheme = ThemeManager.Instance.CurrentTheme;

                // Test theme switching with persistence
                string newTheme = originalTheme == "Light Mode" ? "Dark Mode" : "Light Mode";
                // The target is the opposite of the current name: "Light Mode" gives "Dark Mode",
                // and any other name, whether "Dark Mode" or a custom one, gives "Light Mode", so
                // the call always changes the theme.
                ThemeManager.SetTheme(newTheme, true);

                // Load settings and verify theme was saved
                var settings = SettingsManager.LoadSettings();
                // Both stored fields must equal the new name, so SetTheme with true has to write
                // them to storage, not just change the in-memory theme.
                bool themePersisted = settings.LastUsedTheme == newTheme && settings.ActiveThemeName == newTheme;

                // Test loading theme settings
                ThemeManager.Instance.LoadThemeSettings();
                // LoadThemeSettings rereads from storage, so this confirms the saved name rather
                // than the value SetTheme left in memory.
                bool themeRestored = ThemeManager.Instance.CurrentTheme == newTheme;

                // Test custom theme persistence
                var customTheme = ChartSettings.CreateDefaultLight();
                customTheme.BackgroundColor = System.Windows.Media.Colors.Lavender;

                // **USE NON-NULLABLE STRING**
                string customThemeName = "ThemeManager Test Theme";
                SettingsManager.SaveTheme(customThemeName, customTheme, false);

                // Verify custom theme is available
                bool customThemeAvailable = ThemeManager.GetAvailableThemes().Contains(customThemeName);
                // IsCustomTheme must return true for a name saved through
                // SettingsManager.SaveTheme, not through ThemeManager.
                bool isCustom = ThemeManager.IsCustomTheme(customThemeName);

                // **CLEANUP - DELETE CUSTOM THEME**
                ThemeManager.DeleteCustomTheme(customThemeName);

                // **RESTORE ORIGINAL THEME**
                ThemeManager.SetTheme(originalTheme, true);

                bool overallPassed = themePersisted && themeRestored && customThemeAvailable && isCustom;
                System.Console.WriteLine($"    ✅ ThemeManager persistence: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Saves a theme with the third argument true, repairs only if integrity fails, reloads
        /// ThemeManager settings, and expects its current theme to be the saved name. That passes
        /// only if saving with true makes the theme the one ThemeManager loads. Cleanup deletes the
        /// theme and switches to "Light Mode", not to the theme active before the check.
        /// </summary>
        private static void TestStartupThemeLoading()
        {
            try
            {
                // Create a test theme and save it as last used
                var testTheme = ChartSettings.CreateDefaultDark();
                testTheme.CurrentTheme = "Startup Test Theme";
                testTheme.BackgroundColor = System.Windows.Media.Colors.DarkSlateGray;

                string testThemeName = "Startup Test Theme";
                SettingsManager.SaveTheme(testThemeName, testTheme, true);

                // Simulate app restart by verifying the saved theme
                bool integrityOk = SettingsManager.VerifyThemeIntegrity();
                // Repair runs only when integrity fails, but integrityOk keeps the first result,
                // so a check that needed repair still prints FAILED.
                if (!integrityOk)
                {
                    SettingsManager.RepairThemeSystem();
                }

                // Load theme settings and verify
                ThemeManager.Instance.LoadThemeSettings();
                bool customThemeLoaded = ThemeManager.Instance.CurrentTheme == testThemeName;

                // Verify chart settings were applied
                var loadedTheme = SettingsManager.LoadTheme(testThemeName);
                // Reads the theme back from storage rather than from ThemeManager, so this
                // confirms the stored background, not what any chart shows.
                bool colorsApplied = loadedTheme.BackgroundColor == System.Windows.Media.Colors.DarkSlateGray;

                // **CLEANUP - DELETE TEST THEME**
                SettingsManager.DeleteCustomTheme(testThemeName);

                // **RESTORE ORIGINAL THEME (Light Mode)**
                ThemeManager.SetTheme("Light Mode", true);

                bool overallPassed = integrityOk && customThemeLoaded && colorsApplied;
                System.Console.WriteLine($"    ✅ Startup theme loading: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Third group: a header line, then the five persistence checks.
        /// </summary>
        public static void RunThemePersistenceTests()
        {
            System.Console.WriteLine("🚀 Starting Module 3 Tests (Theme Persistence)...");

            TestThemePersistence();
        }

        /// <summary>
        /// Runs four ChartDisplayConfig checks in order. The first two change stored or cached
        /// values and restore the originals; the last two set no values themselves.
        /// </summary>
        public static void TestConfigurationConsolidation()
        {
            try
            {
                TestChartDisplayConfigBridge();
                TestConfigurationUpdates();
                TestSettingsCache();
                TestBackwardCompatibilityWithLegacyConfig();
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Writes BarsToLoad 7500 and BarsToDisplay 150 through SettingsManager, refreshes
        /// ChartDisplayConfig, and expects its static properties to show those numbers. That holds
        /// only if ChartDisplayConfig reads the same stored settings. The originals are saved back
        /// and the cache refreshed again, so later checks see the old values.
        /// </summary>
        private static void TestChartDisplayConfigBridge()
        {
            try
            {
                // Test that ChartDisplayConfig reads from SettingsManager
                var userSettings = SettingsManager.LoadSettings();
                var originalBarsToLoad = userSettings.BarsToLoad;
                var originalBarsToDisplay = userSettings.BarsToDisplay;

                // Modify via UserSettings
                userSettings.BarsToLoad = 7500;
                userSettings.BarsToDisplay = 150;
                SettingsManager.SaveSettings(userSettings);

                // Test that ChartDisplayConfig reflects the changes
                ChartDisplayConfig.RefreshSettingsCache();
                bool valuesMatch = ChartDisplayConfig.BarsToLoad == 7500 &&
                                  ChartDisplayConfig.BarsToDisplay == 150;

                // Restore original values
                userSettings.BarsToLoad = originalBarsToLoad;
                userSettings.BarsToDisplay = originalBarsToDisplay;
                SettingsManager.SaveSettings(userSettings);
                // This second refresh brings the cached values back in line with the restored
                // settings.
                ChartDisplayConfig.RefreshSettingsCache();

                System.Console.WriteLine($"    ✅ ChartDisplayConfig bridge: {(valuesMatch ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Calls three update methods with new values and reads each back through
        /// ChartDisplayConfig's properties. It then calls the same methods again with the values
        /// read before any update. Times are passed and compared as strings, such as "0930", using
        /// exact equality.
        /// </summary>
        private static void TestConfigurationUpdates()
        {
            try
            {
                // Test unified configuration updates
                var originalBarsToLoad = ChartDisplayConfig.BarsToLoad;
                var originalBarsToDisplay = ChartDisplayConfig.BarsToDisplay;
                // This call passes a third argument (null) while the restore call below passes
                // two, so UpdateChartSettings accepts both forms.
                ChartDisplayConfig.UpdateChartSettings(6000, 120, null);
                bool chartSettingsUpdated = ChartDisplayConfig.BarsToLoad == 6000 &&
                                           ChartDisplayConfig.BarsToDisplay == 120;

                // Test market timing updates
                var originalStartTime = ChartDisplayConfig.StartTime;
                var originalLastTime = ChartDisplayConfig.LastTime;
                ChartDisplayConfig.UpdateMarketTiming("0930", "1530");
                bool marketTimingUpdated = ChartDisplayConfig.StartTime == "0930" &&
                                          ChartDisplayConfig.LastTime == "1530";

                // Test data refresh settings
                var originalRefreshInterval = ChartDisplayConfig.DataRefreshIntervalSeconds;
                var originalDelay = ChartDisplayConfig.DataAvailabilityDelaySeconds;
                // Interval 600 and delay 180 must read back unchanged through the two matching
                // properties.
                ChartDisplayConfig.UpdateDataRefreshSettings(600, 180);
                bool dataRefreshUpdated = ChartDisplayConfig.DataRefreshIntervalSeconds == 600 &&
                                         ChartDisplayConfig.DataAvailabilityDelaySeconds == 180;

                // Restore original values
                ChartDisplayConfig.UpdateChartSettings(originalBarsToLoad, originalBarsToDisplay);
                ChartDisplayConfig.UpdateMarketTiming(originalStartTime, originalLastTime);
                ChartDisplayConfig.UpdateDataRefreshSettings(originalRefreshInterval, originalDelay);

                bool overallPassed = chartSettingsUpdated && marketTimingUpdated && dataRefreshUpdated;
                System.Console.WriteLine($"    ✅ Configuration updates: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Refreshes the cache, then reads BarsToLoad twice and StartTime twice. It passes when
        /// each pair is equal; nothing is changed between the reads.
        /// </summary>
        private static void TestSettingsCache()
        {
            try
            {
                // Test that cache refreshes properly
                ChartDisplayConfig.RefreshSettingsCache();
                var cached1 = ChartDisplayConfig.BarsToLoad;

                var cached2 = ChartDisplayConfig.BarsToLoad;
                bool cacheWorking = cached1 == cached2;

                // Test cache with timing settings
                var time1 = ChartDisplayConfig.StartTime;
                var time2 = ChartDisplayConfig.StartTime;
                bool timingCacheWorking = time1 == time2;

                bool overallPassed = cacheWorking && timingCacheWorking;
                System.Console.WriteLine($"    ✅ Settings cache: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Calls LoadOrCreate and requires a non-null result with positive bar counts and non-blank
        /// start and last times. It also requires positive refresh-interval and availability-delay
        /// TimeSpans, and IsWithinMarketHours to return true for a 10:30 timestamp. The last part
        /// passes only while 10:30 lies inside the configured hours.
        /// </summary>
        private static void TestBackwardCompatibilityWithLegacyConfig()
        {
            try
            {
                // Test that existing code expecting ConfigData still works
                var configData = ChartDisplayConfig.LoadOrCreate();
                bool loadOrCreateWorks = configData != null &&
                                        configData.BarsToLoad > 0 &&
                                        configData.BarsToDisplay > 0 &&
                                        !string.IsNullOrWhiteSpace(configData.StartTime) &&
                                        !string.IsNullOrWhiteSpace(configData.LastTime);

                // Test data refresh interval methods
                var refreshInterval = ChartDisplayConfig.GetDataRefreshInterval();
                var availabilityDelay = ChartDisplayConfig.GetDataAvailabilityDelay();
                bool dataRefreshMethodsWork = refreshInterval.TotalSeconds > 0 &&
                                             availabilityDelay.TotalSeconds > 0;

                // Test market hours check
                bool marketHoursCheckWorks = ChartDisplayConfig.IsWithinMarketHours(
                    new DateTime(2024, 1, 1, 10, 30, 0));

                bool overallPassed = loadOrCreateWorks && dataRefreshMethodsWork && marketHoursCheckWorks;
                System.Console.WriteLine($"    ✅ Backward compatibility: {(overallPassed ? "PASSED" : "FAILED")}");
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Fourth and last group: a header line, then the four configuration checks.
        /// </summary>
        public static void RunConfigurationConsolidationTests()
        {
            System.Console.WriteLine("🚀 Starting Module 5 Tests (Configuration Consolidation)...");

            TestConfigurationConsolidation();
        }

        /// <summary>
        /// Runs the four groups in a fixed order: chart settings, serialization, theme persistence,
        /// configuration. Results exist only as console lines. Storage changes a group leaves
        /// behind are visible to the groups after it.
        /// </summary>
        public static void RunAllGroups()
        {
            // Run existing tests
            RunChartSettingsTests();

            // Then the other groups, in order
            RunSerializationTests();
            // Runs after the serialization group, so the persistence checks start from whatever
            // storage state the first group's SettingsManager calls left.
            RunThemePersistenceTests();
            RunConfigurationConsolidationTests();
        }
    }
}
