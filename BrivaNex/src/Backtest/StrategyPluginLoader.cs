/*
 * Finds strategy plugins in the Plugins/Strategies folder under the application base directory and
 * registers them with StrategyRegistry. LoadPlugins locates and filters candidate DLL files, then
 * hands each one to LoadPluginFromDll. LoadPluginFromDll loads the assembly, finds concrete
 * StrategyBase subclasses, calls each one's public static GetDefinition and registers the
 * definitions it returns. Every failure is caught inside these methods, so a broken plugin or
 * folder never reaches the caller.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// 策略插件加载器，负责从Plugins目录加载外部策略DLL
    /// 策略失效不影响程序运行
    /// </summary>
    public static class StrategyPluginLoader
    {
        /// <summary>
        /// 从Plugins目录加载所有策略插件
        /// </summary>
        public static void LoadPlugins()
        {
            try
            {
                // The path is resolved from the base directory, not the current working directory,
                // so it is stable however the process is started.
                string pluginDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", "Strategies");
                
                // 检查目录是否存在
                if (!Directory.Exists(pluginDir))
                {
                    // On first run the folder is created so plugins can be dropped into it later,
                    // and a creation failure is ignored.
                    try
                    {
                        Directory.CreateDirectory(pluginDir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // 无权限，静默忽略
                    }
                    catch (Exception)
                    {
                        // 创建失败，静默忽略
                    }
                    
                    // This returns even when creation succeeded, because a new folder holds no
                    // DLLs to load.
                    return;
                }

                // 扫描DLL文件
                string[] dllFiles;
                try
                {
                    // Without a SearchOption only the top folder is searched, so DLLs in
                    // subfolders are not found.
                    dllFiles = Directory.GetFiles(pluginDir, "*.dll");
                }
                catch (DirectoryNotFoundException)
                {
                    // 目录被删除，静默忽略
                    return;
                }
                catch (UnauthorizedAccessException)
                {
                    // 权限被拒绝，静默忽略
                    return;
                }
                
                if (dllFiles == null || dllFiles.Length == 0)
                {
                    // 目录存在但没有DLL文件，这是正常情况
                    return;
                }

                int loadedCount = 0;
                int scannedCount = 0;

                foreach (string dllPath in dllFiles)
                {
                    // Each file has its own try block, so one bad DLL does not stop the loop from
                    // trying the rest.
                    try
                    {
                        // 检查文件是否仍然存在（可能在扫描过程中被删除）
                        if (!File.Exists(dllPath))
                        {
                            continue;
                        }

                        // 验证文件是否为有效的DLL（检查文件大小，至少应该有一定大小）
                        var fileInfo = new FileInfo(dllPath);
                        // Tiny files are skipped without any load attempt: an 800-byte file is
                        // skipped, while a file of exactly 1024 bytes goes on to loading.
                        if (fileInfo.Length < 1024) // 小于1KB的文件可能不是有效的DLL
                        {
                            continue;
                        }

                        scannedCount++;
                        // This is the number of definitions registered from this DLL, which is 0
                        // when the DLL holds no usable strategy or fails to load.
                        int loaded = LoadPluginFromDll(dllPath);
                        loadedCount += loaded;
                    }
                    catch (Exception)
                    {
                        // 单个DLL加载失败，跳过当前DLL，继续加载其他DLL
                    }
                }
                
                // 完全静默，不抛出任何异常，让主程序继续运行
            }
            catch (Exception)
            {
                // 发生未知异常时静默跳过，让主程序继续运行
                return;
            }
        }

        /// <summary>
        /// 从单个DLL文件加载策略插件
        /// </summary>
        private static int LoadPluginFromDll(string dllPath)
        {
            // The count grows one type at a time, so a later failure still leaves earlier
            // registrations counted.
            int registeredCount = 0;

            try
            {
                // 尝试加载程序集
                Assembly pluginAssembly;
                try
                {
                    // Native or wrong-architecture files raise BadImageFormatException here and
                    // yield 0.
                    pluginAssembly = Assembly.LoadFrom(dllPath);
                }
                catch (BadImageFormatException)
                {
                    // 不是有效的.NET程序集，静默跳过
                    return 0;
                }
                catch (FileLoadException)
                {
                    // 文件加载失败，静默跳过
                    return 0;
                }
                catch (FileNotFoundException)
                {
                    // 文件不存在，静默跳过
                    return 0;
                }

                if (pluginAssembly == null)
                {
                    return 0;
                }

                // 获取程序集中所有类型
                Type[] types;
                try
                {
                    types = pluginAssembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // 使用成功加载的类型
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                // 查找继承自StrategyBase的类
                var strategyTypes = types
                    .Where(t => t != null && t.IsClass && !t.IsAbstract && t.IsSubclassOf(typeof(StrategyBase)))
                    .ToList();

                if (strategyTypes.Count == 0)
                {
                    return 0;
                }

                foreach (Type strategyType in strategyTypes)
                {
                    try
                    {

                        // 查找GetDefinition静态方法
                        var getDefinitionMethod = strategyType.GetMethod(
                            "GetDefinition",
                            BindingFlags.Public | BindingFlags.Static
                        );

                        // The method must be public, static and return exactly StrategyDefinition.
                        // If it takes parameters, the argument-free Invoke throws, and the general
                        // catch below handles that.
                        if (getDefinitionMethod != null && getDefinitionMethod.ReturnType == typeof(StrategyDefinition))
                        {
                            // 调用GetDefinition获取策略定义
                            var definition = (StrategyDefinition)getDefinitionMethod.Invoke(null, null);
                            
                            if (definition != null)
                            {
                                // 如果StrategyClass为空，尝试设置
                                if (definition.StrategyClass == null)
                                {
                                    // This links the definition back to the class that supplied
                                    // it. A StrategyClass that the plugin set itself is left
                                    // unchanged.
                                    definition.StrategyClass = strategyType;
                                }
                                
                                // 注册到StrategyRegistry
                                StrategyRegistry.RegisterPluginStrategy(definition);
                                // The counter only goes up after RegisterPluginStrategy returns,
                                // so a registration that throws is not counted.
                                registeredCount++;
                            }
                        }
                    }
                    catch (TargetInvocationException)
                    {
                        // GetDefinition调用失败，继续处理其他类型
                    }
                    catch (Exception)
                    {
                        // 忽略错误，继续处理其他类型
                    }
                }
            }
            catch (Exception)
            {
            }

            // The outer catch falls through to this return, so a late failure still reports the
            // partial count.
            return registeredCount;
        }
    }
}
