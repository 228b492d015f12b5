using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.StrategyManagement.Services
{
    /// <summary>
    /// Manages multiple strategy session windows and their lifecycle
    /// Provides centralized control over session windows and prevents duplicate sessions
    /// </summary>
    public class SessionWindowManager
    {
        /// <summary>
        /// Created on first access to Instance. The private constructor keeps this the only
        /// instance.
        /// </summary>
        private static SessionWindowManager? _instance;
        public static SessionWindowManager Instance => _instance ??= new SessionWindowManager();

        // Track open sessions and their windows
        private readonly Dictionary<Guid, ActiveStrategiesWindow> _openSessions = new();
        /// <summary>
        /// Keys are file paths exactly as passed in, compared ordinally, so two spellings of one
        /// path count as two files. A session maps to at most one path.
        /// </summary>
        private readonly Dictionary<string, Guid> _openSessionFiles = new(); // filePath -> sessionId
        /// <summary>
        /// Open session names must be unique. GetUniqueSessionName only looks at this map.
        /// </summary>
        private readonly Dictionary<string, Guid> _sessionNames = new(); // sessionName -> sessionId
        private readonly object _lockObject = new object();

        // Events for session lifecycle
        public event EventHandler<SessionWindowEventArgs>? SessionOpened;
        public event EventHandler<SessionWindowEventArgs>? SessionClosed;
        public event EventHandler<SessionWindowEventArgs>? SessionSaved;

        private SessionWindowManager() { }

        /// <summary>
        /// Opens a new empty session window
        /// </summary>
        /// <param name="sessionName">Optional name for the session</param>
        /// <returns>The newly created session window</returns>
        public ActiveStrategiesWindow OpenNewSession(string? sessionName = null)
        {
            // The lock guards all three maps. SessionOpened is raised while it is held, so
            // handlers run inside it. Calls back into this manager on the same thread still
            // succeed because Monitor locks are reentrant.
            lock (_lockObject)
            {
                // Create new session
                var session = StrategySessionManager.Instance.CreateNewSession(sessionName);
                
                // Ensure unique name
                if (_sessionNames.ContainsKey(session.Name))
                {
                    // For example, "Alpha" taken becomes "Alpha (1)". The rename happens before
                    // registration, so the map stores the final name.
                    session.Name = GetUniqueSessionName(session.Name);
                }

                // Create the window
                var window = new ActiveStrategiesWindow(session);
                // Registration needs the final name and ID. _sessionNames is keyed by session.Name
                // at this moment.
                RegisterSessionWindow(window, session);

                // Fire opened event
                SessionOpened?.Invoke(this, new SessionWindowEventArgs
                {
                    SessionId = session.SessionId,
                    SessionName = session.Name,
                    Window = window,
                    IsNewSession = true
                });

                // The window is returned as constructed. Nothing here calls Show.
                return window;
            }
        }

        /// <summary>
        /// Opens an existing session from a file
        /// </summary>
        /// <param name="filePath">Path to the session file</param>
        /// <returns>The session window, or null if failed; the existing window if already open</returns>
        public ActiveStrategiesWindow? OpenExistingSession(string filePath)
        {
            lock (_lockObject)
            {
                // Check if this file is already open
                if (_openSessionFiles.TryGetValue(filePath, out var existingSessionId))
                {
                    // Activate existing window
                    if (_openSessions.TryGetValue(existingSessionId, out var existingWindow))
                    {
                        // A minimized window is restored first, so the Activate call below brings
                        // it forward visibly.
                        if (existingWindow.WindowState == System.Windows.WindowState.Minimized)
                        {
                            existingWindow.WindowState = System.Windows.WindowState.Normal;
                        }
                        existingWindow.Activate();
                        
                        // The caller gets the already-open window rather than null. Only this
                        // message tells the user that no file was loaded.
                        System.Windows.MessageBox.Show($"Session '{existingWindow.Session.Name}' is already open.", 
                            "Session Already Open", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                        
                        return existingWindow;
                    }
                    else
                    {
                        // Clean up stale reference
                        _openSessionFiles.Remove(filePath);
                    }
                }

                // Exceptions from loading or from window construction are shown to the user and
                // turned into a null return.
                try
                {
                    // Load the session
                    var session = StrategySessionManager.Instance.LoadSession(filePath);
                    
                    // Check for session ID conflicts (shouldn't happen, but safety check)
                    if (_openSessions.ContainsKey(session.SessionId))
                    {
                        // The loaded session gets a fresh ID in memory. This must happen before
                        // registration because _openSessions is keyed by SessionId.
                        System.Windows.MessageBox.Show("A session with the same ID is already open. This may be a duplicate file.", 
                            "Duplicate Session", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                        
                        // Generate new ID to avoid conflict
                        session.SessionId = Guid.NewGuid();
                    }
                    
                    // Ensure unique name
                    if (_sessionNames.ContainsKey(session.Name))
                    {
                        // Renamed before registration for the same reason as in OpenNewSession.
                        session.Name = GetUniqueSessionName(session.Name);
                    }
                    
                    // Create the window
                    var window = new ActiveStrategiesWindow(session);
                    // File tracking comes after registration so the path maps to the final
                    // SessionId, which may have been regenerated above.
                    RegisterSessionWindow(window, session);
                    
                    // Track the file
                    _openSessionFiles[filePath] = session.SessionId;
                    
                    // Fire opened event
                    SessionOpened?.Invoke(this, new SessionWindowEventArgs
                    {
                        SessionId = session.SessionId,
                        SessionName = session.Name,
                        Window = window,
                        IsNewSession = false,
                        FilePath = filePath
                    });
                    
                    return window;
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show($"Failed to open session file:\n{ex.Message}", 
                        "Open Session Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Registers a session window and sets up tracking
        /// </summary>
        private void RegisterSessionWindow(ActiveStrategiesWindow window, StrategySession session)
        {
            // Set up window properties
            window.ShowInTaskbar = true; // Show each session in taskbar
            
            // Track the session
            _openSessions[session.SessionId] = window;
            // UnregisterSessionWindow removes this entry by session.Name. The name stored here
            // must still match the session's Name when the window closes.
            _sessionNames[session.Name] = session.SessionId;
            
            // Handle window closing
            window.Closed += OnSessionWindowClosed;
        }

        /// <summary>
        /// Handles session window closing
        /// </summary>
        private void OnSessionWindowClosed(object? sender, EventArgs e)
        {
            // WPF raises Closed after the window has closed, with the window itself as sender.
            if (sender is ActiveStrategiesWindow window)
            {
                UnregisterSessionWindow(window);
            }
        }

        /// <summary>
        /// Unregisters a session window and cleans up tracking
        /// </summary>
        private void UnregisterSessionWindow(ActiveStrategiesWindow window)
        {
            // CloseAllSessions already holds this lock when it calls Close. Closed then re-enters
            // here on the same thread, which the reentrant lock allows.
            lock (_lockObject)
            {
                var session = window.Session;
                // With no session there is nothing to remove, and no SessionClosed event is
                // raised.
                if (session == null) return;

                // Remove from tracking
                _openSessions.Remove(session.SessionId);
                _sessionNames.Remove(session.Name);
                
                // Remove from file tracking
                var fileEntry = _openSessionFiles.FirstOrDefault(kvp => kvp.Value == session.SessionId);
                // When no entry matches, FirstOrDefault returns default (null key, empty Guid).
                // Comparing against default detects unsaved sessions that have no file.
                if (!fileEntry.Equals(default(KeyValuePair<string, Guid>)))
                {
                    _openSessionFiles.Remove(fileEntry.Key);
                }
                
                // Remove event handlers
                window.Closed -= OnSessionWindowClosed;
                
                // Fire closed event
                SessionClosed?.Invoke(this, new SessionWindowEventArgs
                {
                    SessionId = session.SessionId,
                    SessionName = session.Name,
                    Window = window
                });
                
                // Check if this was the last session window
                if (_openSessions.Count == 0)
                {
                    // Checked after removal and after SessionClosed handlers have run. Only the
                    // transition to zero open windows stops the data timer.
                    OnLastSessionClosed();
                }
            }
        }

        /// <summary>
        /// Handles closing of the last session window
        /// </summary>
        private void OnLastSessionClosed()
        {
            // Stop strategy data timer when no sessions are open
            try
            {
                // Exceptions here are swallowed. Closing the last window therefore never fails
                // because of the timer.
                StrategyDataTimer.Instance.StopDataRefreshCycle();
            }
            catch (Exception)
            {
                // Service might already be disposed or not initialized - this is normal during shutdown
            }
        }

        /// <summary>
        /// Notifies that a session has been saved with a new file path
        /// </summary>
        public void NotifySessionSaved(Guid sessionId, string filePath)
        {
            // Called after a save. The session's old path, if any, is replaced, so Save As moves
            // the mapping instead of adding a second one.
            lock (_lockObject)
            {
                // IDs that are not open are ignored, and no SessionSaved event is raised for them.
                if (_openSessions.TryGetValue(sessionId, out var window))
                {
                    var session = window.Session;
                    
                    // Update file tracking
                    var oldFileEntry = _openSessionFiles.FirstOrDefault(kvp => kvp.Value == sessionId);
                    if (!oldFileEntry.Equals(default(KeyValuePair<string, Guid>)))
                    {
                        _openSessionFiles.Remove(oldFileEntry.Key);
                    }
                    
                    // If another session was mapped to this path, the entry now points to this
                    // session instead.
                    _openSessionFiles[filePath] = sessionId;
                    
                    // Fire saved event
                    SessionSaved?.Invoke(this, new SessionWindowEventArgs
                    {
                        SessionId = sessionId,
                        SessionName = session.Name,
                        Window = window,
                        FilePath = filePath
                    });
                }
            }
        }

        /// <summary>
        /// Gets a unique name for a session by appending a number if needed
        /// </summary>
        private string GetUniqueSessionName(string baseName)
        {
            // The suffix is always added to the original base name, not to the previous candidate.
            // "A" becomes "A (1)", then "A (2)".
            var name = baseName;
            var counter = 1;
            
            // The loop ends at the first free name. Open names are finite, so at most count+1
            // candidates are tried.
            while (_sessionNames.ContainsKey(name))
            {
                name = $"{baseName} ({counter})";
                counter++;
            }
            
            return name;
        }

        /// <summary>
        /// Gets information about all open sessions
        /// </summary>
        public List<SessionInfo> GetOpenSessions()
        {
            lock (_lockObject)
            {
                var result = new List<SessionInfo>();
                
                foreach (var kvp in _openSessions)
                {
                    var sessionId = kvp.Key;
                    var window = kvp.Value;
                    var session = window.Session;
                    
                    // Find the file path for this session
                    var filePath = _openSessionFiles.FirstOrDefault(f => f.Value == sessionId).Key;
                    
                    result.Add(new SessionInfo
                    {
                        SessionId = sessionId,
                        Name = session.Name,
                        FilePath = filePath ?? "",
                        IsNew = session.IsNew,
                        Created = session.Created,
                        LastModified = session.LastModified,
                        StrategyCount = session.Strategies.Count,
                        Window = window
                    });
                }
                
                // Sorted by Name with the default, culture-sensitive string comparer.
                return result.OrderBy(s => s.Name).ToList();
            }
        }

        /// <summary>
        /// Checks if a session file is already open
        /// </summary>
        public bool IsSessionFileOpen(string filePath)
        {
            lock (_lockObject)
            {
                // Exact ordinal key match against the path as stored.
                return _openSessionFiles.ContainsKey(filePath);
            }
        }

        /// <summary>
        /// Checks if a session with the given ID is already open
        /// </summary>
        public bool IsSessionOpen(Guid sessionId)
        {
            lock (_lockObject)
            {
                return _openSessions.ContainsKey(sessionId);
            }
        }

        /// <summary>
        /// Gets the window for a specific session
        /// </summary>
        public ActiveStrategiesWindow? GetSessionWindow(Guid sessionId)
        {
            lock (_lockObject)
            {
                return _openSessions.TryGetValue(sessionId, out var window) ? window : null;
            }
        }

        /// <summary>
        /// Closes all open session windows
        /// </summary>
        public void CloseAllSessions()
        {
            lock (_lockObject)
            {
                // Create a copy to avoid modifying collection during iteration
                var windows = _openSessions.Values.ToList();
                
                foreach (var window in windows)
                {
                    // A failure closing one window is ignored so the remaining windows still get
                    // closed.
                    try
                    {
                        window.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Gets statistics about session management
        /// </summary>
        public SessionManagerStats GetStatistics()
        {
            lock (_lockObject)
            {
                // NewSessionsCount plus SavedSessionsCount always equals TotalOpenSessions.
                // TotalOpenFiles counts path entries only.
                return new SessionManagerStats
                {
                    TotalOpenSessions = _openSessions.Count,
                    TotalOpenFiles = _openSessionFiles.Count,
                    NewSessionsCount = _openSessions.Values.Count(w => w.Session.IsNew),
                    SavedSessionsCount = _openSessions.Values.Count(w => !w.Session.IsNew),
                    TotalStrategies = _openSessions.Values.Sum(w => w.Session.Strategies.Count)
                };
            }
        }
    }

    /// <summary>
    /// Event arguments for session window events
    /// </summary>
    public class SessionWindowEventArgs : EventArgs
    {
        public Guid SessionId { get; set; }
        public string SessionName { get; set; }
        public ActiveStrategiesWindow? Window { get; set; }
        public string? FilePath { get; set; }
        public bool IsNewSession { get; set; }
    }

    /// <summary>
    /// Information about an open session
    /// </summary>
    public class SessionInfo
    {
        public Guid SessionId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public bool IsNew { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastModified { get; set; }
        public int StrategyCount { get; set; }
        public ActiveStrategiesWindow? Window { get; set; }

        /// <summary>
        /// Unsaved sessions get a suffix, for example "Alpha (Unsaved)".
        /// </summary>
        public string DisplayName => IsNew ? $"{Name} (Unsaved)" : Name;
        /// <summary>
        /// Guid.ToString() uses the 36-character "D" format. The first 8 characters are the first
        /// hyphen-free group, so Substring never runs short.
        /// </summary>
        public string ShortSessionId => SessionId.ToString().Substring(0, 8);
    }

    /// <summary>
    /// Statistics about session management
    /// </summary>
    public class SessionManagerStats
    {
        public int TotalOpenSessions { get; set; }
        public int TotalOpenFiles { get; set; }
        public int NewSessionsCount { get; set; }
        public int SavedSessionsCount { get; set; }
        public int TotalStrategies { get; set; }
    }
}
