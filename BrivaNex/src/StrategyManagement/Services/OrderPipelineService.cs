/*
 * Keeps one JSON snapshot per session and strategy pair in an "active" folder, holding recent
 * signals, the open long position and closed trades, and writes dated copies under "history".
 * UpdateOrdersAsync drives everything, one call at a time: it takes the cached snapshot or builds
 * a new one, appends the signal, updates the position, trims the list, replaces the file,
 * archives, and then caches the snapshot. The in-memory cache is keyed by active file name and is
 * shared with ClearSession under a lock. Errors in directory setup, file writes and archiving are
 * caught and dropped.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using BrivaNex.StrategyManagement.Models;

namespace BrivaNex.StrategyManagement.Services;

/// <summary>
/// Service for writing order and position state to a file-based pipeline
/// Writes JSON files that can be reviewed offline without DB or runtime dependencies
/// </summary>
public class OrderPipelineService : IDisposable
{
    private readonly string _pipelineRootPath;
    private readonly string _activePath;
    private readonly string _historyPath;

    public string RootPath => _pipelineRootPath;
    private readonly object _fileLock = new();
    /// <summary>
    /// Keyed by the sanitized active file name, so pairs whose names sanitize to the same text
    /// share one entry and one file. Entries are added only after a successful pass of
    /// UpdateOrdersAsync.
    /// </summary>
    private readonly Dictionary<string, OrderPipelineData> _activeOrders = new();
    /// <summary>
    /// A count of one lets only one UpdateOrdersAsync run at a time, and unlike lock it can be held
    /// across the awaited file writes.
    /// </summary>
    private readonly SemaphoreSlim _writeSemaphore = new(1, 1);
    
    /// <summary>
    /// Read only at the start of UpdateOrdersAsync; ClearSession runs whatever this holds.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// A null rootPath falls back to Documents/BrivaNex/OrderPipeline. When disabled, no
    /// folders are created and UpdateOrdersAsync returns at once.
    /// </summary>
    public OrderPipelineService(string rootPath = null, bool isEnabled = true)
    {
        IsEnabled = isEnabled;
        _pipelineRootPath = rootPath ?? 
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 
                         "BrivaNex", "OrderPipeline");
        
        _activePath = Path.Combine(_pipelineRootPath, "active");
        _historyPath = Path.Combine(_pipelineRootPath, "history");
        
        if (IsEnabled)
        {
            InitializeDirectories();
        }
    }

    private void InitializeDirectories()
    {
        try
        {
            Directory.CreateDirectory(_activePath);
            Directory.CreateDirectory(_historyPath);
            
            // An existing config.json is never rewritten, so its CreatedAt keeps the first run's
            // time.
            var configPath = Path.Combine(_pipelineRootPath, "config.json");
            if (!File.Exists(configPath))
            {
                var config = new 
                {
                    Version = "1.0",
                    Description = "BrivaNex Order Pipeline",
                    ActivePath = "active",
                    HistoryPath = "history",
                    Format = "json",
                    UpdateMethod = "file_replace",
                    CreatedAt = DateTime.UtcNow
                };
                
                File.WriteAllText(configPath, JsonConvert.SerializeObject(config, Formatting.Indented));
            }
        }
        catch (Exception)
        {
            // Don't break trading system
        }
    }

    /// <summary>
    /// Update order pipeline for a strategy session with new signals
    /// </summary>
    public async Task UpdateOrdersAsync(StrategySession session, Strategy strategy, SignalResult signal)
    {
        if (!IsEnabled) return;

        // Awaited outside the try so that the finally block releases only a semaphore that was
        // actually acquired.
        await _writeSemaphore.WaitAsync();
        
        try
        {
            // A service built disabled and switched on later has no folders yet.
            InitializeDirectories();

            // For example, session "Day 1" and strategy "A/B" give "Day 1_A_B.json", because '/'
            // is an invalid file name character.
            var fileName = GetActiveFileName(session.Name, strategy.Name);
            var filePath = Path.Combine(_activePath, fileName);
            
            // Get or create pipeline data for this strategy
            var pipelineData = GetOrCreatePipelineData(session, strategy);
            
            // Create order/signal entry
            var order = new OrderInfo
            {
                Id = Guid.NewGuid(),
                Timestamp = signal.TimeStamp,
                Type = signal.Type.ToString(),
                Price = signal.Price,
                Quantity = GetQuantityFromStrategy(strategy),
                Message = signal.Message,
                Status = "pending"
            };
            
            // The signal is recorded before the position logic runs, so a Buy that is ignored
            // because a position is already open still shows up in Signals.
            pipelineData.Signals.Add(order);
            pipelineData.LastUpdate = DateTime.UtcNow;
            
            // Update position tracking
            UpdatePosition(pipelineData, signal, strategy);
            
            // Keep only last 50 signals
            var maxSignals = 50;
            // With 51 signals, the list is sorted newest first, the 50 newest are kept, and the
            // result is put back in ascending time order, so the oldest one is dropped.
            if (pipelineData.Signals.Count > maxSignals)
            {
                pipelineData.Signals = pipelineData.Signals
                    .OrderByDescending(s => s.Timestamp)
                    .Take(maxSignals)
                    .OrderBy(s => s.Timestamp)
                    .ToList();
            }
            
            // Write to file atomically
            await WriteToFileAsync(filePath, pipelineData);
            
            // Check if we need to archive
            await ArchiveIfNeededAsync(pipelineData, fileName);
            
            // Store in memory cache
            lock (_fileLock)
            {
                // A newly built snapshot first enters the cache here, so the next call for this
                // pair continues from it instead of starting over.
                _activeOrders[fileName] = pipelineData;
            }
        }
        finally
        {
            _writeSemaphore.Release();
        }
    }

    private int GetQuantityFromStrategy(Strategy strategy)
    {
        // An int is used as is. Any other value goes through its string form, so "25" gives 25,
        // while "2.5", null or a missing key falls through to 100.
        if (strategy.Parameters.TryGetValue("Quantity", out var qtyObj))
        {
            if (qtyObj is int qty) return qty;
            if (int.TryParse(qtyObj?.ToString(), out var parsedQty)) return parsedQty;
        }
        return 100; // Default
    }

    /// <summary>
    /// Only long positions are modeled. A Buy while a position is open is ignored, and a Sell with
    /// no open position changes nothing. A Sell that closes a long moves it, with its exit and
    /// realized PnL, to ClosedTrades.
    /// </summary>
    private void UpdatePosition(OrderPipelineData data, SignalResult signal, Strategy strategy)
    {
        // Open position on BUY
        if (signal.Type == SignalType.Buy)
        {
            // Only the first Buy opens a position, at that signal's price and time.
            if (data.Position == null)
            {
                data.Position = new PositionInfo
                {
                    Type = "Long",
                    Quantity = GetQuantityFromStrategy(strategy),
                    EntryPrice = signal.Price,
                    EntryTime = signal.TimeStamp
                };
            }
        }
        // Close position on SELL
        else if (signal.Type == SignalType.Sell && data.Position != null)
        {
            if (data.Position.Type == "Long")
            {
                data.Position.ExitPrice = signal.Price;
                data.Position.ExitTime = signal.TimeStamp;
                // For example, entry 10, exit 12 and quantity 100 give a realized PnL of 200.
                data.Position.RealizedPnL = (signal.Price - data.Position.EntryPrice) * data.Position.Quantity;
                data.ClosedTrades.Add(data.Position);
                // Clearing the position here means the current-price update below is skipped for
                // the closing signal.
                data.Position = null; // Close position
            }
        }
        
        // Update current price if position exists
        if (data.Position != null)
        {
            // Runs on every signal while a position is open. On the Buy that opens it, the price
            // equals the entry price, so the unrealized PnL is 0.
            data.Position.CurrentPrice = signal.Price;
            data.Position.UnrealizedPnL = (signal.Price - data.Position.EntryPrice) * data.Position.Quantity;
        }
    }

    /// <summary>
    /// Only the in-memory cache is consulted and nothing is read from disk, so after a restart the
    /// first update rebuilds the snapshot and overwrites the existing active file.
    /// </summary>
    private OrderPipelineData GetOrCreatePipelineData(StrategySession session, Strategy strategy)
    {
        var fileName = GetActiveFileName(session.Name, strategy.Name);
        
        lock (_fileLock)
        {
            if (_activeOrders.TryGetValue(fileName, out var existing))
            {
                return existing;
            }
        }
        
        // Create new
        return new OrderPipelineData
        {
            Session = new PipelineSessionInfo 
            { 
                Id = session.SessionId, 
                Name = session.Name 
            },
            Strategy = new PipelineStrategyInfo 
            { 
                Id = strategy.Id, 
                Name = strategy.Name,
                Symbol = strategy.GetSymbol(),
                Timeframe = strategy.GetTimeframeDisplay()
            },
            LastUpdate = DateTime.UtcNow,
            Signals = new List<OrderInfo>()
        };
    }

    private string GetActiveFileName(string sessionName, string strategyName)
    {
        var safeSession = SanitizeFileName(sessionName);
        var safeStrategy = SanitizeFileName(strategyName);
        return $"{safeSession}_{safeStrategy}.json";
    }

    private string SanitizeFileName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // RemoveEmptyEntries collapses a run of invalid characters into one underscore and drops
        // any at the ends, so "a//b/" becomes "a_b".
        return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
    }

    private async Task WriteToFileAsync(string filePath, OrderPipelineData data)
    {
        try
        {
            var json = JsonConvert.SerializeObject(data, Formatting.Indented);
            
            // Atomic write: write to temp, then move
            var tempFile = filePath + ".tmp";
            // The temp file sits beside the target, so the following Replace or Move stays inside
            // one folder and readers see either the old file or the new one.
            await File.WriteAllTextAsync(tempFile, json);
            
            if (File.Exists(filePath))
            {
                // Passing null as the backup path means no copy of the previous file is kept.
                File.Replace(tempFile, filePath, null);
            }
            else
            {
                // File.Replace needs an existing destination, so the first write for a pair uses a
                // plain move.
                File.Move(tempFile, filePath);
            }
        }
        catch (Exception)
        {
            // Don't throw - pipeline writing shouldn't break trading
        }
    }

    private async Task ArchiveIfNeededAsync(OrderPipelineData data, string fileName)
    {
        try
        {
            var now = DateTime.UtcNow.Date;
            // Folders follow the UTC date as year/month/day, for example history/2024/03/07, and
            // are created even when the condition below skips the write.
            var archiveDir = Path.Combine(_historyPath, now.Year.ToString(), 
                                          now.Month.ToString("00"), now.Day.ToString("00"));
            Directory.CreateDirectory(archiveDir);
            
            var archiveFile = Path.Combine(archiveDir, 
                $"{Path.GetFileNameWithoutExtension(fileName)}_{DateTime.UtcNow:HHmmss}.json");
            
            // Only archive if no position is open or at an hour boundary
            if (data.Position == null || DateTime.UtcNow.Minute == 0)
            {
                var json = JsonConvert.SerializeObject(data, Formatting.Indented);
                await File.WriteAllTextAsync(archiveFile, json);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Clear all pipeline files for a session (call when session closes)
    /// </summary>
    public void ClearSession(Guid sessionId)
    {
        lock (_fileLock)
        {
            // Matches only cached entries, so active files for sessions that were never updated in
            // this run are left on disk.
            var toRemove = _activeOrders.Where(kv => kv.Value.Session.Id == sessionId)
                                       .Select(kv => kv.Key)
                                       .ToList();
            
            foreach (var key in toRemove)
            {
                _activeOrders.Remove(key);
                
                // Also delete file if exists
                try
                {
                    // The cache key is the file name, so it also locates the active file.
                    var filePath = Path.Combine(_activePath, key);
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch { }
            }
        }
    }

    public void Dispose()
    {
        // Only the semaphore is released. The cache and the files stay as they are.
        _writeSemaphore?.Dispose();
    }
}

/// <summary>
/// Data structure for order pipeline JSON files
/// </summary>
public class OrderPipelineData
{
    public PipelineSessionInfo Session { get; set; }
    public PipelineStrategyInfo Strategy { get; set; }
    public DateTime LastUpdate { get; set; }
    /// <summary>
    /// Null while no position is open. After a close, the last position is in ClosedTrades.
    /// </summary>
    public PositionInfo Position { get; set; }
    /// <summary>
    /// The service keeps at most 50 entries here after each update.
    /// </summary>
    public List<OrderInfo> Signals { get; set; } = new List<OrderInfo>();
    /// <summary>
    /// Grows with every closed trade and is never trimmed by the service.
    /// </summary>
    public List<PositionInfo> ClosedTrades { get; set; } = new List<PositionInfo>();
}

public class PipelineSessionInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}

public class PipelineStrategyInfo
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string Symbol { get; set; }
    public string Timeframe { get; set; }
}

public class OrderInfo
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Type { get; set; }
    public decimal Price { get; set; }
    public int Quantity { get; set; }
    public string Message { get; set; }
    public string Status { get; set; }
}

public class PositionInfo
{
    /// <summary>
    /// The service only ever sets "Long".
    /// </summary>
    public string Type { get; set; }
    public int Quantity { get; set; }
    public decimal EntryPrice { get; set; }
    public DateTime EntryTime { get; set; }
    public decimal CurrentPrice { get; set; }
    /// <summary>
    /// Set, together with ExitTime and RealizedPnL, only when a Sell closes the position.
    /// </summary>
    public decimal? ExitPrice { get; set; }
    public DateTime? ExitTime { get; set; }
    /// <summary>
    /// For an open position, this is (CurrentPrice - EntryPrice) * Quantity.
    /// </summary>
    public decimal UnrealizedPnL { get; set; }
    public decimal? RealizedPnL { get; set; }
}
