using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Services;
using BrivaNex.BrokerLink.Adapters;
using BrivaNex.BrokerLink.Interfaces;

namespace BrivaNex.StrategyManagement.Services
{
    // Manages strategy session persistence, serialization, and lifecycle operations
    // Handles loading, saving, and managing session files in JSON format
    public class StrategySessionManager
    {
        private static StrategySessionManager _instance;
        /// <summary>
        /// Lazily created; the first access creates the sessions folder and reads the hidden list.
        /// </summary>
        public static StrategySessionManager Instance => _instance ?? (_instance = new StrategySessionManager());

        // Session storage configuration
        public static string SessionsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StrategyWindows");

        // Hidden sessions persistence file
        private static string HiddenSessionsFile => Path.Combine(SessionsFolder, ".hidden_sessions.json");

        // Hidden sessions tracking
        private HashSet<string> _hiddenSessions = new HashSet<string>();

        private StrategySessionManager()
        {
            // The folder must exist before the hidden list is written, because that file lives
            // inside it.
            EnsureSessionsFolderExists();
            LoadHiddenSessionsList();
        }

        // Session Management Methods

        // Load a session from a JSON file with default SessionId
        public StrategySession LoadSession(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    throw new FileNotFoundException($"Session file not found: {filePath}");

                string jsonContent = File.ReadAllText(filePath);
                var session = JsonConvert.DeserializeObject<StrategySession>(jsonContent);

                // FilePath and IsNew come from this load and override anything stored in the file.
                session.FilePath = filePath;
                session.IsNew = false;

                // Ensure SessionId is set (backward compatibility)
                if (session.SessionId == Guid.Empty)
                {
                    // A file without a session id gets a fresh one on every load, so the id
                    // changes between loads until the session is saved.
                    session.SessionId = Guid.NewGuid();
                }

                // Ensure strategy configurations have correct SessionId
                foreach (var strategyConfig in session.Strategies)
                {
                    // Only empty ids are filled here; a config holding another session's id keeps
                    // it until SaveSessionToFile overwrites every config.
                    if (strategyConfig.SessionId == Guid.Empty)
                    {
                        strategyConfig.SessionId = session.SessionId;
                    }
                }

                // AUTOMATIC BROKER CONFIGURATION: Set up brokers for strategies with API enabled
                RegisterStrategiesWithBrokerLink(session);

                return session;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing file or bad JSON, reaches the caller as
                // InvalidOperationException with the cause as inner exception.
                throw new InvalidOperationException($"Failed to load session from {filePath}: {ex.Message}", ex);
            }
        }

        // Register strategies with broker link if API trading is enabled
        private void RegisterStrategiesWithBrokerLink(StrategySession session)
        {
            // An exception ends registration for all remaining strategies but never fails the
            // load; only a failed adapter creation skips just that one strategy.
            try
            {
                var signalBridge = ServiceLocator.GetService<SignalBridge>();
                var signalRouter = ServiceLocator.GetService<BrivaNex.BrokerLink.Interfaces.ISignalRouter>();

                // Without both services, broker setup is skipped silently and the session still
                // loads.
                if (signalBridge == null || signalRouter == null)
                {
                    return;
                }

                foreach (var strategyConfig in session.Strategies)
                {
                    if (strategyConfig.APITradingEnabled)
                    {
                        // Register strategy with signal bridge
                        signalBridge.RegisterStrategy(strategyConfig);

                        // If broker is VelnoVex, ensure adapter exists and active
                        if (strategyConfig.APIConfiguration?.TargetBroker == "VelnoVex")
                        {
                            // Get or create broker adapter
                            BrivaNex.BrokerLink.Interfaces.ISignalAdapter adapter = signalRouter.GetAdapter("VelnoVex");
                            // An adapter already held by the router is reused; a new one is
                            // created and registered only when none exists.
                            if (adapter == null)
                            {
                                try
                                {
                                    adapter = new BrivaNex.BrokerLink.Adapters.VelnoVexAdapter();
                                    signalRouter.RegisterAdapter(adapter);
                                }
                                catch (Exception)
                                {
                                    // Skip this strategy if adapter creation fails
                                    continue;
                                }
                            }

                            // Set as active adapter
                            signalRouter.SetActiveAdapter("VelnoVex");

                            // Auto-connect if not connected and token available
                            if (!adapter.IsConnected && !string.IsNullOrWhiteSpace(strategyConfig.APIConfiguration.ApiToken))
                            {
                                // Connects only when the adapter is not connected and the strategy
                                // has a non-blank token, which becomes ApiKey. The load blocks
                                // until the connect call completes.
                                var config = new BrivaNex.BrokerLink.Models.BrokerConfig
                                {
                                    BrokerName = "VelnoVex",
                                    ApiKey = strategyConfig.APIConfiguration.ApiToken,
                                    EnableLogging = true
                                };

                                // Connect and wait for completion
                                adapter.ConnectAsync(config).GetAwaiter().GetResult();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silent fail - broker integration should not break session loading
            }
        }

        // Save current session to file
        public void SaveSession(StrategySession session)
        {
            // New sessions must go through SaveSessionAs, so no file path is chosen implicitly.
            if (session.IsNew || string.IsNullOrEmpty(session.FilePath))
                throw new InvalidOperationException("Cannot save new session without specifying file path. Use SaveSessionAs instead.");

            SaveSessionToFile(session, session.FilePath);
        }

        // Save session with new filename
        public void SaveSessionAs(StrategySession session, string fileName)
        {
            // The extension check ignores case, so a name ending in ".JSON" is kept as is.
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                fileName += ".json";

            string fullPath = Path.Combine(SessionsFolder, fileName);

            // Check if file already exists
            if (File.Exists(fullPath))
                throw new InvalidOperationException($"Session file already exists: {fileName}");

            // Existing files are never overwritten. FilePath and IsNew change only after the write
            // succeeds, so a failed save leaves the session new.
            SaveSessionToFile(session, fullPath);
            session.FilePath = fullPath;
            session.IsNew = false;
        }

        // Delete a session file
        public void DeleteSession(string filePath)
        {
            try
            {
                // A file that is already gone is not an error.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to delete session file {filePath}: {ex.Message}", ex);
            }
        }

        // Create a new session with SessionId
        public StrategySession CreateNewSession(string name = null)
        {
            return new StrategySession
            {
                SessionId = Guid.NewGuid(), // Generate unique session ID
                Name = name ?? $"StrategySession_{DateTime.Now:yyyy-MM-dd_HHmm}",
                Description = "New strategy session",
                Created = DateTime.Now,
                LastModified = DateTime.Now,
                IsNew = true,
                FilePath = string.Empty
            };
        }

        // Get list of available session files
        public List<SessionFileInfo> GetAvailableSessions()
        {
            try
            {
                EnsureSessionsFolderExists();

                // Only *.json files directly in the folder are listed, newest first. Names
                // starting with "." (including the hidden list file) and names in the hidden set
                // are skipped; hidden names match by exact, case-sensitive file name.
                return Directory.GetFiles(SessionsFolder, "*.json")
                    .Where(filePath => !Path.GetFileName(filePath).StartsWith(".")) // Exclude hidden system files
                    .Where(filePath => !_hiddenSessions.Contains(Path.GetFileName(filePath))) // Exclude hidden sessions
                    .Select(filePath => new SessionFileInfo
                    {
                        FilePath = filePath,
                        FileName = Path.GetFileNameWithoutExtension(filePath),
                        LastModified = File.GetLastWriteTime(filePath),
                        FileSize = new FileInfo(filePath).Length
                    })
                    .OrderByDescending(s => s.LastModified)
                    .ToList();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to get available sessions: {ex.Message}", ex);
            }
        }

        // Check if session file exists
        public bool SessionExists(string fileName)
        {
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                fileName += ".json";

            string fullPath = Path.Combine(SessionsFolder, fileName);
            return File.Exists(fullPath);
        }

        // Generate suggested filename for saving
        public string GetSuggestedFileName(string baseName)
        {
            string cleanName = SanitizeFileName(baseName);

            // Check for conflicts and add counter if needed
            string suggestedName = cleanName;
            int counter = 1;

            // Example: if "Momentum" and "Momentum_1" exist, this returns "Momentum_2". The
            // counter goes after the cleaned name, so the result can exceed 50 characters.
            while (SessionExists(suggestedName))
            {
                suggestedName = $"{cleanName}_{counter}";
                counter++;
            }

            return suggestedName;
        }

        // Private helper methods
        private void SaveSessionToFile(StrategySession session, string filePath)
        {
            try
            {
                EnsureSessionsFolderExists();

                session.LastModified = DateTime.Now;

                // Ensure strategy configurations have correct SessionId before saving
                foreach (var strategyConfig in session.Strategies)
                {
                    // Every config is stamped with the session's id, overriding whatever id it
                    // held.
                    strategyConfig.SessionId = session.SessionId;
                }

                string jsonContent = JsonConvert.SerializeObject(session, Formatting.Indented);
                File.WriteAllText(filePath, jsonContent);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to save session to {filePath}: {ex.Message}", ex);
            }
        }

        private void EnsureSessionsFolderExists()
        {
            if (!Directory.Exists(SessionsFolder))
            {
                Directory.CreateDirectory(SessionsFolder);
            }
        }

        private string SanitizeFileName(string fileName)
        {
            // Remove invalid characters for file names
            char[] invalidChars = Path.GetInvalidFileNameChars();
            // Characters the platform forbids are dropped first; the colon replacement below only
            // takes effect where ':' is not in that set.
            string cleanName = new string(fileName.Where(c => !invalidChars.Contains(c)).ToArray());

            // Replace spaces and colons with underscores
            cleanName = cleanName.Replace(' ', '_').Replace(':', '_');

            // Collapse double underscores
            cleanName = cleanName.Replace("__", "_");

            // Ensure reasonable length
            if (cleanName.Length > 50)
            {
                // Truncation comes before the trim, so underscores exposed by the cut are removed
                // as well.
                cleanName = cleanName.Substring(0, 50);
            }

            // Remove trailing underscores
            cleanName = cleanName.TrimEnd('_');

            // A fixed name is used when nothing remains, e.g. for input made only of invalid
            // characters.
            return string.IsNullOrEmpty(cleanName) ? "StrategySession" : cleanName;
        }

        // Hide session from recent list (for deleted/archived sessions)
        public void HideSessionFromRecentList(string filePath)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);
                // Only the file name is stored, so hiding covers any file of that name; the list
                // is written only when the set changed.
                if (_hiddenSessions.Add(fileName))
                {
                    SaveHiddenSessionsList();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to hide session from recent list: {ex.Message}", ex);
            }
        }

        // Show session in recent list (unhide)
        public void ShowSessionInRecentList(string filePath)
        {
            try
            {
                string fileName = Path.GetFileName(filePath);
                if (_hiddenSessions.Remove(fileName))
                {
                    SaveHiddenSessionsList();
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"Failed to restore session to recent list: {ex.Message}", ex);
            }
        }

        // Get list of hidden session file names
        public List<string> GetHiddenSessions()
        {
            return _hiddenSessions.ToList();
        }

        // Load hidden sessions list from persistence file
        private void LoadHiddenSessionsList()
        {
            try
            {
                if (File.Exists(HiddenSessionsFile))
                {
                    string json = File.ReadAllText(HiddenSessionsFile);
                    var hiddenList = JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
                    // Duplicate entries in the file collapse into the set.
                    _hiddenSessions = new HashSet<string>(hiddenList);
                }
                else
                {
                    _hiddenSessions = new HashSet<string>();
                }
            }
            catch (Exception)
            {
                // If loading fails, start with empty set
                _hiddenSessions = new HashSet<string>();
            }
        }

        // Save hidden sessions list to persistence file
        private void SaveHiddenSessionsList()
        {
            try
            {
                string json = JsonConvert.SerializeObject(_hiddenSessions.ToList(), Formatting.Indented);
                // If the write fails, the in-memory set keeps the change for this run only.
                File.WriteAllText(HiddenSessionsFile, json);
            }
            catch (Exception)
            {
                // Silent fail - hidden sessions persistence shouldn't break normal operations
            }
        }
    }

    // Describes a session file on disk for display in session lists
    public class SessionFileInfo
    {
        public string FilePath { get; set; }
        public string FileName { get; set; }
        public DateTime LastModified { get; set; }
        public long FileSize { get; set; }

        public string DisplayName => FileName;
        public string LastModifiedString => LastModified.ToString("yyyy-MM-dd HH:mm");
        /// <summary>
        /// FileSize is in bytes, so 1536 bytes shows as "1.5 KB", using the current culture's
        /// decimal separator.
        /// </summary>
        public string FileSizeString => $"{FileSize / 1024d:F1} KB";
    }
}
