using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BrivaNex.Models;

namespace BrivaNex
{
    /// <summary>
    /// Loads the indicator plug-ins from Plugins/Indicators beside the program, the twin of
    /// Backtest/StrategyPluginLoader. A bad file is skipped silently so the program keeps running.
    /// </summary>
    public static class IndicatorPluginLoader
    {
        /// <summary>
        /// Registers every plug-in definition found. Calling it again registers the same names
        /// again, which replaces the earlier entries with equal ones.
        /// </summary>
        public static void LoadPlugins()
        {
            try
            {
                string pluginDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "Indicators");
                if (!Directory.Exists(pluginDir))
                {
                    try
                    {
                        Directory.CreateDirectory(pluginDir);
                    }
                    catch (Exception)
                    {
                    }
                    return;
                }

                foreach (string dllPath in Directory.GetFiles(pluginDir, "*.dll"))
                {
                    try
                    {
                        LoadPluginFromDll(dllPath);
                    }
                    catch (Exception)
                    {
                        // One bad DLL is skipped; the others still load.
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers each public class of the DLL that has a public static parameterless
        /// GetDefinition returning IndicatorFinalObject. The calculator calls the plug-in's
        /// Calculate through PluginType, so it is set to the class when the plug-in left it unset.
        /// </summary>
        private static void LoadPluginFromDll(string dllPath)
        {
            Assembly pluginAssembly = Assembly.LoadFrom(dllPath);

            Type[] types;
            try
            {
                types = pluginAssembly.GetExportedTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null && t.IsPublic).ToArray();
            }

            foreach (Type type in types.Where(t => t.IsClass))
            {
                try
                {
                    var getDefinition = type.GetMethod("GetDefinition", BindingFlags.Public | BindingFlags.Static, Type.EmptyTypes);
                    if (getDefinition == null || getDefinition.ReturnType != typeof(IndicatorFinalObject))
                        continue;

                    if (getDefinition.Invoke(null, null) is IndicatorFinalObject definition)
                    {
                        if (definition.PluginType == null)
                            definition.PluginType = type;
                        IndicatorDefinitions.RegisterPluginIndicator(definition);
                    }
                }
                catch (Exception)
                {
                    // A definition that fails to build skips only its own class.
                }
            }
        }
    }
}
