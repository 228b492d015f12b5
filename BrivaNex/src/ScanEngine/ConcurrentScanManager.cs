using BrivaNex.Models;
using System.Data;

namespace BrivaNex.ScanEngine;

/// <summary>
/// Enhanced event arguments for session-specific events
/// </summary>
public class ScanSessionEventArgs : EventArgs
{
    public ScanSession Session { get; }
    
    public ScanSessionEventArgs(ScanSession session)
    {
        Session = session;
    }
}

/// <summary>
/// Enhanced event arguments for session progress updates
/// </summary>
public class ScanProgressEventArgs : EventArgs
{
    public ScanSession Session { get; }
    
    public ScanProgressEventArgs(ScanSession session)
    {
        Session = session;
    }
}

/// <summary>
/// Manages multiple concurrent scan sessions with resource allocation and progress tracking
/// </summary>
public class ConcurrentScanManager
{
    private readonly Dictionary<Guid, ScanSession> _activeSessions = new();
    /// <summary>
    /// Keeps finished sessions for GetSession until RemoveCompletedSession. _activeSessions drops
    /// them when their task ends.
    /// </summary>
    private readonly Dictionary<Guid, ScanSession> _allSessions = new();
    private readonly ScanResourceManager _resourceManager = new();
    private readonly ScanManager _scanManager = new(); // Built-in scan registry
    /// <summary>
    /// Static lock that guards singleton creation and both session dictionaries.
    /// </summary>
    private static readonly object _lock = new();
    private static ConcurrentScanManager? _instance;
    
    /// <summary>
    /// Singleton instance for global access
    /// </summary>
    public static ConcurrentScanManager Instance
    {
        get
        {
            // Checked outside the lock to skip locking once the instance exists, and again inside
            // so two first callers create only one instance.
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= new ConcurrentScanManager();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Event fired when a scan session starts
    /// </summary>
    public event EventHandler<ScanSessionEventArgs>? SessionStarted;
    
    /// <summary>
    /// Event fired when a scan session completes successfully
    /// </summary>
    public event EventHandler<ScanSessionEventArgs>? SessionCompleted;
    
    /// <summary>
    /// Event fired when a scan session fails with an error
    /// </summary>
    public event EventHandler<ScanSessionEventArgs>? SessionFailed;
    
    /// <summary>
    /// Event fired when a scan session is cancelled
    /// </summary>
    public event EventHandler<ScanSessionEventArgs>? SessionCancelled;
    
    /// <summary>
    /// Event fired when scan progress is updated
    /// </summary>
    public event EventHandler<ScanProgressEventArgs>? SessionProgress;

    private ConcurrentScanManager()
    {
        // Register built-in scans automatically
        _scanManager.RegisterBuiltInScans();
    }

    /// <summary>
    /// Check if a new scan can be started based on resource limits
    /// </summary>
    /// <returns>True if scan can be started</returns>
    public bool CanStartScan()
    {
        return _resourceManager.CanStartScan();
    }
    
    /// <summary>
    /// Get current resource usage
    /// </summary>
    /// <returns>Current resource usage information</returns>
    public ResourceUsage GetResourceUsage()
    {
        return _resourceManager.GetResourceUsage();
    }
    
    /// <summary>
    /// Gets all active scan sessions
    /// </summary>
    public List<ScanSession> GetActiveSessions()
    {
        lock (_lock)
        {
            // The copy is taken under the lock, so callers can iterate while sessions are added or
            // removed.
            return _activeSessions.Values.ToList();
        }
    }
    
    /// <summary>
    /// Gets a scan session by ID
    /// </summary>
    /// <param name="sessionId">Session ID to find</param>
    /// <returns>Scan session if found, null otherwise</returns>
    public ScanSession? GetSession(Guid sessionId)
    {
        lock (_lock)
        {
            _allSessions.TryGetValue(sessionId, out var session);
            return session;
        }
    }
    
    /// <summary>
    /// Start a new scan session
    /// </summary>
    public async Task<ScanSession> StartScanAsync(
        string sessionName,
        IScan scan,
        WatchlistCollection watchlist,
        Dictionary<string, List<MarketData>> dataMap)
    {
        var session = new ScanSession(sessionName, scan, watchlist);
        
        // Try to allocate resources
        if (!_resourceManager.TryAllocateResources(session.Id))
        {
            // With no free slot the session comes back already Failed, unregistered and with no
            // event raised, so callers must check its status.
            session.UpdateStatus(ScanStatus.Failed);
            session.ErrorMessage = "Maximum concurrent scans reached. Please wait for a scan to complete.";
            return session;
        }
        
        lock (_lock)
        {
            _activeSessions[session.Id] = session;
            _allSessions[session.Id] = session;
        }
        
        session.UpdateStatus(ScanStatus.Running);
        session.StartTime = DateTime.Now;
        
        // Raised on the calling thread before the background task starts.
        SessionStarted?.Invoke(this, new ScanSessionEventArgs(session));
        
        // Start scan in background task
        session.ScanTask = Task.Run(async () =>
        {
            bool awaitingClusters = false;
            try
            {
                await ExecuteScanAsync(session, dataMap);
                
                // Check if scan was actually cancelled before marking as completed
                if (!session.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    // Special handling for ClusteredIft scans - they might need multiple executions
                    if (session.Scan.GetType().Name.Contains("ClusteredIft"))
                    {
                        // Matched by type name, so every ClusteredIft subclass takes this path. A
                        // pass made while clustering ran holds placeholder rows.
                        if (ClusteredIftScan.IsScanComplete())
                        {
                            // Clustering is done, execute one more time with complete cluster data
                            try
                            {
                                // A second full pass builds a new table from the assigned clusters
                                // and stores it in place of the placeholder results.
                                await ExecuteScanAsync(session, dataMap);
                            }
                            catch (Exception)
                            {
                                // Silently handle execution errors
                            }

                            session.UpdateStatus(ScanStatus.Completed);
                            session.EndTime = DateTime.Now;
                            SessionCompleted?.Invoke(this, new ScanSessionEventArgs(session));
                        }
                        else
                        {
                            // Clustering still in progress (collection or processing phase)
                            // Keep status as Running and schedule another check
                            session.UpdateStatus(ScanStatus.Running);

                            // Set up a recursive check for when clustering completes
                            ScheduleClusteredScanStatusCheck(session, dataMap);
                            awaitingClusters = true;
                        }
                    }
                    else
                    {
                        session.UpdateStatus(ScanStatus.Completed);
                        session.EndTime = DateTime.Now;
                        SessionCompleted?.Invoke(this, new ScanSessionEventArgs(session));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Thrown by the per-symbol delay in ExecuteScanAsync when the session token is
                // cancelled.
                MarkCancelled(session);
            }
            catch (Exception ex)
            {
                session.UpdateStatus(ScanStatus.Failed);
                session.EndTime = DateTime.Now;
                session.ErrorMessage = ex.Message;
                SessionFailed?.Invoke(this, new ScanSessionEventArgs(session));
            }
            finally
            {
                if (!awaitingClusters)
                    ReleaseSession(session);
            }
        });
        
        return session;
    }
    
    /// <summary>
    /// Execute the actual scan for a session
    /// </summary>
    private async Task ExecuteScanAsync(ScanSession session, Dictionary<string, List<MarketData>> dataMap)
    {
        var outputTable = new DataTable();
        bool columnsInitialized = false;
        int processedCount = 0;
        
        foreach (var item in session.Watchlist.Items)
        {
            // Checked before each symbol. A break here still stores the rows gathered so far.
            if (session.CancellationTokenSource.Token.IsCancellationRequested)
                break;
                
            string symbol = item.Symbol;
            string name = item.Name;
            
            try
            {
                if (!dataMap.TryGetValue(symbol, out var data) || data == null || data.Count == 0)
                {
                    // Add error row for missing data
                    if (!columnsInitialized)
                    {
                        // Whichever symbol comes first fixes the layout. Missing data gives only
                        // the declared output columns, without any "_Background" columns.
                        foreach (var colName in session.Scan.OutputColumns)
                        {
                            outputTable.Columns.Add(colName);
                        }
                        columnsInitialized = true;
                    }
                    
                    var row = outputTable.NewRow();
                    row["Symbol"] = symbol;
                    // Set only for scans that declare a "Name" column.
                    if (outputTable.Columns.Contains("Name")) row["Name"] = name;
                    
                    for (int j = 0; j < outputTable.Columns.Count; j++)
                    {
                        var colName = outputTable.Columns[j].ColumnName;
                        if (colName != "Symbol" && colName != "Name")
                        {
                            // String columns get "NA"; typed columns from an earlier scan result
                            // cannot hold it, so they are left empty.
                            row[j] = outputTable.Columns[j].DataType == typeof(string) ? (object)"NA" : DBNull.Value;
                        }
                    }
                    outputTable.Rows.Add(row);
                }
                else
                {
                    // Run the actual scan
                    var scanResult = session.Scan.Run(data, symbol, name);
                    
                    // ImportRow copies values by column name, so a later table's columns that are
                    // not in this layout are not copied.
                    if (!columnsInitialized)
                    {
                        // Copy columns from first result
                        foreach (DataColumn col in scanResult.Columns)
                        {
                            // Column types are copied so typed scan columns keep their type.
                            outputTable.Columns.Add(col.ColumnName, col.DataType);
                        }
                        columnsInitialized = true;
                    }
                    
                    // Copy rows from scan result
                    foreach (DataRow row in scanResult.Rows)
                    {
                        outputTable.ImportRow(row);
                    }
                }
                
                // Counted even when a scan returns no rows. A symbol whose scan throws is not
                // counted.
                processedCount++;
                session.UpdateProgress(processedCount);
                // Raised on the background thread once per symbol. The 10 ms delay that follows
                // uses the session token, so a cancel during it throws and is re-thrown as
                // cancellation.
                SessionProgress?.Invoke(this, new ScanProgressEventArgs(session));

                // Small delay to allow other symbols to be processed and to prevent overwhelming
                await Task.Delay(10, session.CancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Re-throw cancellation exceptions to propagate up
                throw;
            }
            catch (Exception)
            {
                // Silently handle individual symbol errors
            }
        }
        
        // Results are stored once, after the whole pass. A pass that throws on cancellation stores
        // nothing.
        session.UpdateResults(outputTable);
    }
    
    /// <summary>
    /// Cancel a specific scan session
    /// </summary>
    public void CancelScan(Guid sessionId)
    {
        lock (_lock)
        {
            if (_activeSessions.TryGetValue(sessionId, out var session))
            {
                // Only sessions still in the active list can be cancelled. An unknown id does
                // nothing.
                session.Cancel();
            }
        }
    }
    
    /// <summary>
    /// Cancel all active scan sessions
    /// </summary>
    public void CancelAllScans()
    {
        lock (_lock)
        {
            foreach (var session in _activeSessions.Values.ToList())
            {
                session.Cancel();
            }
        }
    }
    
    /// <summary>
    /// Gets the scan manager instance with built-in scans registered
    /// </summary>
    public ScanManager GetScanManager()
    {
        return _scanManager;
    }
    
    /// <summary>
    /// Clean up completed sessions to free memory
    /// </summary>
    public void RemoveCompletedSession(Guid sessionId)
    {
        lock (_lock)
        {
            // Removes the session from lookup only. It is not cancelled.
            _allSessions.Remove(sessionId);
        }
    }

    private void MarkCancelled(ScanSession session)
    {
        session.UpdateStatus(ScanStatus.Cancelled);
        session.EndTime = DateTime.Now;
        SessionCancelled?.Invoke(this, new ScanSessionEventArgs(session));
    }

    private void ReleaseSession(ScanSession session)
    {
        _resourceManager.ReleaseResources(session.Id);
        lock (_lock)
        {
            _activeSessions.Remove(session.Id);
        }
    }

    /// <summary>
    /// Schedule a status check for clustered scans until clustering completes
    /// </summary>
    private void ScheduleClusteredScanStatusCheck(BrivaNex.ScanEngine.ScanSession session, Dictionary<string, List<BrivaNex.Models.MarketData>> dataMap)
    {
        // Polls every 2 seconds, with no limit, until IsScanComplete is true or the session is
        // cancelled. Each check schedules the next one.
        Task.Delay(2000, session.CancellationTokenSource.Token).ContinueWith(async t =>
        {
            bool finished = true;
            try
            {
                if (t.IsCanceled || session.CancellationTokenSource.Token.IsCancellationRequested)
                {
                    MarkCancelled(session);
                    return;
                }

                if (ClusteredIftScan.IsScanComplete())
                {
                    // Clustering completed, execute one final scan to get complete results
                    try
                    {
                        // The final pass runs the whole watchlist again, now with cluster data.
                        await ExecuteScanAsync(session, dataMap);
                        session.CancellationTokenSource.Token.ThrowIfCancellationRequested();
                        session.UpdateStatus(ScanStatus.Completed);
                        session.EndTime = DateTime.Now;
                        SessionCompleted?.Invoke(this, new ScanSessionEventArgs(session));
                        return;
                    }
                    catch (OperationCanceledException)
                    {
                        MarkCancelled(session);
                        return;
                    }
                    catch (Exception)
                    {
                        // If final scan fails, still mark as complete since clustering is done
                        session.UpdateStatus(ScanStatus.Completed);
                        // A failing final pass still ends Completed, keeping whatever results were
                        // stored last.
                        session.EndTime = DateTime.Now;
                        SessionCompleted?.Invoke(this, new ScanSessionEventArgs(session));
                        return;
                    }
                }

                // Still clustering, schedule another check
                ScheduleClusteredScanStatusCheck(session, dataMap);
                finished = false;
            }
            catch (Exception)
            {
                // Silently handle status check errors
            }
            finally
            {
                if (finished)
                    ReleaseSession(session);
            }
        });
    }
}
