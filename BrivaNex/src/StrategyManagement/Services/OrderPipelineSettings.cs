using System;
using System.IO;
using Newtonsoft.Json;

namespace BrivaNex.StrategyManagement.Services;

/// <summary>
/// Settings for the order pipeline feature
/// </summary>
public class OrderPipelineSettings
{
    private static OrderPipelineSettings _instance;
    private static readonly object _lock = new();

    /// <summary>
    /// When true, writes order signals to JSON pipeline files for offline review
    /// </summary>
    public bool WriteSignalsEnabled { get; set; }

    /// <summary>
    /// Root path for the pipeline. If null, uses Documents\BrivaNex\OrderPipeline
    /// </summary>
    public string PipelineRootPath { get; set; }

    /// <summary>
    /// Maximum signals to keep in active file
    /// </summary>
    public int MaxActiveSignals { get; set; } = 50;

    public bool ArchivingEnabled { get; set; } = true;

    /// <summary>
    /// Archive files older than this many days
    /// </summary>
    public int ArchiveAfterDays { get; set; } = 7;

    /// <summary>
    /// Loaded once on first access, using double-checked locking. Later reads return the same
    /// instance for the life of the process.
    /// </summary>
    public static OrderPipelineSettings Instance
    {
        get
        {
            if (_instance == null)
            {
                lock (_lock)
                {
                    _instance ??= LoadSettings();
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// Creates the BrivaNex folder under roaming application data on every call, so Save also
    /// works on the first run.
    /// </summary>
    private static string GetSettingsPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var dir = Path.Combine(appData, "BrivaNex");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, "OrderPipelineSettings.json");
    }

    /// <summary>
    /// A missing file or any read or parse failure yields defaults: writing disabled, 50 signals,
    /// archiving on, 7 days.
    /// </summary>
    private static OrderPipelineSettings LoadSettings()
    {
        try
        {
            var path = GetSettingsPath();
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                return JsonConvert.DeserializeObject<OrderPipelineSettings>(json);
            }
        }
        catch { }
        return new OrderPipelineSettings();
    }

    /// <summary>
    /// Errors are swallowed, so callers get no sign that the file was not written.
    /// </summary>
    public void Save()
    {
        try
        {
            var path = GetSettingsPath();
            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(path, json);
        }
        catch { }
    }
}
