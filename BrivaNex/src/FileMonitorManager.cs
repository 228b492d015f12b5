/*
 * Watches directories for file writes and passes each change on to registered charts and strategy
 * callbacks. Registration turns paths into full form, ensures one FileSystemWatcher per directory,
 * and records the file in the chart or the strategy set. Unregistration drops entries and disposes
 * watchers whose directory has no registered file left. Watcher events are checked against both
 * sets, then moved onto the UI dispatcher, where a per-file 500 ms timer restarts on each event,
 * so a refresh runs only after writes pause. All state lives in the single instance, created on
 * first access.
 */
using System.IO;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using Application = System.Windows.Application;
using System.Windows.Threading;

namespace BrivaNex
{
    public class FileMonitorManager
    {
        private static FileMonitorManager _instance;
        public static FileMonitorManager Instance => _instance ??= new FileMonitorManager();

        /// <summary>
        /// Keyed by full directory path; one watcher serves both charts and strategies in that
        /// directory.
        /// </summary>
        private Dictionary<string, FileSystemWatcher> directoryWatchers = new Dictionary<string, FileSystemWatcher>();
        private Dictionary<string, List<ChartRefreshManager>> fileToChartMap = new Dictionary<string, List<ChartRefreshManager>>();
        /// <summary>
        /// Holds the same files as the keys of fileToChartMap, so the event handler and cleanup can
        /// test membership without the lists.
        /// </summary>
        private HashSet<string> activeFiles = new HashSet<string>();
        /// <summary>
        /// One timer per changed file; a timer that has already fired is replaced by a new one on
        /// the next event.
        /// </summary>
        private Dictionary<string, DispatcherTimer> debounceTimers = new Dictionary<string, DispatcherTimer>();

        /// <summary>
        /// When false, new registrations are ignored and events are dropped, but existing
        /// registrations and watchers stay in place.
        /// </summary>
        public bool AutoUpdatesEnabled { get; set; } = true; // Auto-updates enabled by default

        private Dictionary<string, List<Action<string>>> fileToStrategyCallbackMap = new Dictionary<string, List<Action<string>>>();
        private HashSet<string> strategyActiveFiles = new HashSet<string>();

        private FileMonitorManager()
        {
        }

        public void EnsureDirectoryIsWatched(string directory)
        {
            // Full paths make relative and absolute forms of one directory map to the same key.
            string normalizedDir = Path.GetFullPath(directory);
            if (!directoryWatchers.ContainsKey(normalizedDir))
            {
                var watcher = new FileSystemWatcher
                {
                    Path = normalizedDir,
                    Filter = "*.*", // Watch all files in directory
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size
                };

                // Created is also handled, so a file that is written by replacing it still
                // triggers a refresh; renames and deletions are not handled.
                watcher.Changed += OnFileChanged;
                watcher.Created += OnFileChanged;

                watcher.EnableRaisingEvents = true;
                directoryWatchers[normalizedDir] = watcher;
            }
        }

        public void RegisterChartForFile(ChartRefreshManager chartRefreshManager, string filePath)
        {
            // Don't register if auto-updates are disabled
            if (!AutoUpdatesEnabled)
                return;

            string normalizedFile = Path.GetFullPath(filePath);
            string directory = Path.GetDirectoryName(normalizedFile);

            EnsureDirectoryIsWatched(directory);

            activeFiles.Add(normalizedFile);

            if (!fileToChartMap.ContainsKey(normalizedFile))
            {
                fileToChartMap[normalizedFile] = new List<ChartRefreshManager>();
            }

            // A chart registered twice for one file is kept once, so it refreshes once per change.
            if (!fileToChartMap[normalizedFile].Contains(chartRefreshManager))
            {
                fileToChartMap[normalizedFile].Add(chartRefreshManager);
            }
        }

        public void UnregisterChartForFile(ChartRefreshManager chartRefreshManager, string filePath)
        {
            string normalizedFile = Path.GetFullPath(filePath);

            if (fileToChartMap.ContainsKey(normalizedFile))
            {
                fileToChartMap[normalizedFile].Remove(chartRefreshManager);

                // Only the chart side is cleared here; strategy registrations on the same file
                // keep its directory watched.
                if (fileToChartMap[normalizedFile].Count == 0)
                {
                    fileToChartMap.Remove(normalizedFile);
                    activeFiles.Remove(normalizedFile);

                    // Clean up watchers if no more files to monitor in this directory
                    CleanupWatchers();
                }
            }
        }

        private void CleanupWatchers()
        {
            // The keys are copied because watchers are removed from the dictionary inside the
            // loop.
            foreach (var dir in directoryWatchers.Keys.ToList())
            {
                // Both sides come from full paths, so the parent directory of a registered file
                // matches its watcher key exactly.
                bool hasChartFiles = activeFiles.Any(f => Path.GetDirectoryName(f) == dir);
                bool hasStrategyFiles = strategyActiveFiles.Any(f => Path.GetDirectoryName(f) == dir);

                if (!hasChartFiles && !hasStrategyFiles)
                {
                    // Events are stopped before disposal so no handler starts on a watcher being
                    // torn down.
                    directoryWatchers[dir].EnableRaisingEvents = false;
                    directoryWatchers[dir].Dispose();
                    directoryWatchers.Remove(dir);
                }
            }
        }

        public void RegisterStrategyForFile(string filePath, Action<string> callback)
        {
            if (!AutoUpdatesEnabled)
                return;

            string normalizedFile = Path.GetFullPath(filePath);
            string directory = Path.GetDirectoryName(normalizedFile);

            EnsureDirectoryIsWatched(directory);

            strategyActiveFiles.Add(normalizedFile);

            if (!fileToStrategyCallbackMap.ContainsKey(normalizedFile))
            {
                fileToStrategyCallbackMap[normalizedFile] = new List<Action<string>>();
            }

            // Delegates compare by target and method, so a fresh lambda on each call is not
            // treated as a duplicate.
            if (!fileToStrategyCallbackMap[normalizedFile].Contains(callback))
            {
                fileToStrategyCallbackMap[normalizedFile].Add(callback);
            }
        }

        public void UnregisterStrategyForFile(string filePath, Action<string> callback)
        {
            string normalizedFile = Path.GetFullPath(filePath);

            if (fileToStrategyCallbackMap.ContainsKey(normalizedFile))
            {
                // Removal also uses delegate equality, so callers must pass a delegate equal to
                // the one they registered.
                fileToStrategyCallbackMap[normalizedFile].Remove(callback);

                if (fileToStrategyCallbackMap[normalizedFile].Count == 0)
                {
                    fileToStrategyCallbackMap.Remove(normalizedFile);
                    strategyActiveFiles.Remove(normalizedFile);
                    CleanupWatchers();
                }
            }
        }

        private void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            if (!AutoUpdatesEnabled)
                return;

            string changedFile = Path.GetFullPath(e.FullPath);

            // Check if this is a monitored CSV file or strategy file
            if (activeFiles.Contains(changedFile) || strategyActiveFiles.Contains(changedFile))
            {
                // Debounce to avoid multiple refreshes for the same change
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A running timer is stopped and restarted, which resets the wait. For
                    // example, writes at 0, 200 and 400 ms give a single refresh at about 900 ms.
                    if (debounceTimers.ContainsKey(changedFile) && debounceTimers[changedFile].IsEnabled)
                    {
                        debounceTimers[changedFile].Stop();
                    }
                    else
                    {
                        debounceTimers[changedFile] = new DispatcherTimer
                        {
                            Interval = TimeSpan.FromMilliseconds(500) // 500ms debounce time
                        };

                        // The tick refreshes and then stops the timer, so each burst of writes
                        // leads to one refresh.
                        debounceTimers[changedFile].Tick += (s, args) =>
                        {
                            RefreshChartsForFile(changedFile);
                            debounceTimers[changedFile].Stop();
                        };
                    }

                    debounceTimers[changedFile].Start();
                }), DispatcherPriority.Send);
            }
        }

        private void RefreshChartsForFile(string filePath)
        {
            if (fileToChartMap.ContainsKey(filePath))
            {
                // The list is copied so a chart can unregister itself during its own refresh
                // without breaking the loop.
                foreach (var chartRefreshManager in new List<ChartRefreshManager>(fileToChartMap[filePath]))
                {
                    chartRefreshManager.RefreshChart();
                }
            }

            if (fileToStrategyCallbackMap.ContainsKey(filePath))
            {
                foreach (var callback in new List<Action<string>>(fileToStrategyCallbackMap[filePath]))
                {
                    // An exception from one strategy callback is swallowed, so the remaining
                    // callbacks for the file still run.
                    try
                    {
                        callback(filePath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
