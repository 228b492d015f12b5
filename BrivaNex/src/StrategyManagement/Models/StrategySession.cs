/*
 * Holds a saved strategy session: window layout, session options and a list of
 * StrategyConfiguration records, all shaped for Newtonsoft JSON. StrategyConfiguration is the
 * persisted form of a runtime Strategy. FromStrategy pulls values out of the strategy's Parameters
 * dictionary into typed properties, and ToStrategy writes them back under the same keys.
 * MigrateToNewAPIConfiguration copies the older flat broker fields into the nested
 * APIConfiguration object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Backtest;
using BrivaNex.Models.Filters;
using Newtonsoft.Json;

namespace BrivaNex.StrategyManagement.Models
{
    public class StrategySession
    {
        public Guid SessionId { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "New Strategy Session";
        public string Description { get; set; } = "";
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime LastModified { get; set; } = DateTime.Now;
        public string FilePath { get; set; } = "";
        /// <summary>
        /// Newtonsoft skips this property, so any deserialized session, including the copy made by
        /// Clone, starts with IsNew true from the initializer. A loader must clear it for
        /// GetDisplayName to drop the "(Unsaved)" suffix.
        /// </summary>
        [JsonIgnore]
        public bool IsNew { get; set; } = true;
        
        // Window/UI state preservation
        public WindowSettings WindowSettings { get; set; } = new WindowSettings();
        
        // Strategy list with individual sessions
        public List<StrategyConfiguration> Strategies { get; set; } = new List<StrategyConfiguration>();
        
        // Strategy execution settings
        public SessionSettings Settings { get; set; } = new SessionSettings();

        /// <summary>
        /// Only LastModified changes here; IsNew and FilePath keep their values.
        /// </summary>
        public void MarkAsModified()
        {
            LastModified = DateTime.Now;
        }
        
        /// <summary>
        /// Create a copy of this session with a new name and ID
        /// </summary>
        public StrategySession Clone(string newName)
        {
            // Deep copy by JSON round trip, so the clone shares no objects with the source. Values
            // stored as object in the Parameters dictionaries come back as JSON primitives, for
            // example whole numbers as long rather than int.
            var cloned = Newtonsoft.Json.JsonConvert.DeserializeObject<StrategySession>(
                Newtonsoft.Json.JsonConvert.SerializeObject(this));
            
            // Only the session-level fields are reset. Each StrategyConfiguration in Strategies
            // keeps its own Id and the SessionId it had in the source session.
            cloned.SessionId = Guid.NewGuid();
            cloned.Name = newName;
            cloned.Created = DateTime.Now;
            cloned.LastModified = DateTime.Now;
            // An empty FilePath means the clone has not been written to any file yet.
            cloned.FilePath = ""; // New file for cloned session
            cloned.IsNew = true;
            
            return cloned;
        }
        
        /// <summary>
        /// Get display name with unsaved indicator
        /// </summary>
        public string GetDisplayName()
        {
            var displayName = Name;
            if (IsNew)
            {
                displayName += " (Unsaved)";
            }
            return displayName;
        }
        
        /// <summary>
        /// Get short session ID for display purposes
        /// </summary>
        public string GetShortSessionId()
        {
            // Takes the first eight characters of the default Guid format, which is the first hex
            // group before the hyphen. For example, "3f2504e0-4f89-..." gives "3f2504e0".
            return SessionId.ToString().Substring(0, 8);
        }
    }

    /// <summary>
    /// Default window position and size. ColumnWidths maps list column names to pixel widths, with
    /// a default entry for each of the ten columns.
    /// </summary>
    public class WindowSettings
    {
        public double Left { get; set; } = 100;
        public double Top { get; set; } = 100;
        public double Width { get; set; } = 1100;
        public double Height { get; set; } = 400;
        public System.Windows.WindowState WindowState { get; set; } = System.Windows.WindowState.Normal;
        
        // Column widths for the ListView
        public Dictionary<string, double> ColumnWidths { get; set; } = new Dictionary<string, double>
        {
            ["Name"] = 150,
            ["Symbol"] = 80,
            ["SymbolTimeframe"] = 120,
            ["Parameters"] = 150,
            ["Active"] = 60,
            ["OpenPosition"] = 110,
            ["NewOrder"] = 110,
            ["LastAction"] = 140,
            ["Notes"] = 130,
            ["Actions"] = 70
        };
    }

    /// <summary>
    /// Persisted form of one Strategy. Symbol, timeframe, data source and the other promoted values
    /// sit in typed properties, while Parameters keeps a full copy of the strategy's own
    /// dictionary.
    /// </summary>
    public class StrategyConfiguration
    {
        // Basic strategy properties
        public Guid Id { get; set; } = Guid.NewGuid();
        /// <summary>
        /// Links the record to its owning session. ToStrategy also writes it into
        /// Parameters["SessionId"] as a Guid.
        /// </summary>
        public Guid SessionId { get; set; }
        public string Name { get; set; }
        public string Symbol { get; set; }
        /// <summary>
        /// When set through FromStrategy, this comes from GetCompressionMinutes, which gives 30 if
        /// the key is missing or is not an integer.
        /// </summary>
        public int CompressionMinutes { get; set; }
        public string DataSource { get; set; } = "default";
        /// <summary>
        /// This can also hold "Symbol", "CompressionMinutes" and similar keys. ToStrategy
        /// overwrites those keys from the typed properties, so the typed values win.
        /// </summary>
        public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>();
        public bool IsActive { get; set; } = true;
        public DateTime Created { get; set; } = DateTime.Now;
        public DateTime LastModified { get; set; } = DateTime.Now;
        
        // NEW: Mandatory strategy key for alert execution
        public string StrategyKey { get; set; }
        
        // NEW: Indicator configuration
        public int LookbackBars { get; set; } = 1000;
        /// <summary>
        /// Four-digit strings such as "0900"; nothing here parses or checks them.
        /// </summary>
        public string StartTime { get; set; } = "0900";
        public string EndTime { get; set; } = "1530";
        
        // NEW: Signal history and trade tracking
        public List<SignalResult> Signals { get; set; } = new List<SignalResult>();
        public List<Trade> SavedTrades { get; set; } = new List<Trade>();
        public Trade CurrentPosition { get; set; }
        public DateTime? LastBacktestRun { get; set; }
        
        // NEW: Strategy type identification
        public string StrategyType { get; set; }
        
        // NEW: API Trading Configuration (new architecture)
        public BrivaNex.BrokerLink.Models.APITradingConfiguration APIConfiguration { get; set; } = new BrivaNex.BrokerLink.Models.APITradingConfiguration();
        
        // API Trading properties (deprecated - use APIConfiguration)
        [Obsolete("Use APIConfiguration.TargetBroker instead")]
        public string TargetBroker { get; set; } = "VelnoVex";
        /// <summary>
        /// These legacy flat fields are read by MigrateToNewAPIConfiguration, which copies them
        /// into APIConfiguration.
        /// </summary>
        [Obsolete("Use APIConfiguration.ApiToken instead")]
        public string APIToken { get; set; } = "";
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.Exchange instead")]
        public string Exchange { get; set; } = "NSE";
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.Segment instead")]
        public string Segment { get; set; } = "EQ";
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.InstrumentType instead")]
        public string ContractType { get; set; } = "STOCK";
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.Contract instead")]
        public string Contract { get; set; } = "";
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.Expiry instead")]
        public string Expiry { get; set; } = "";
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.OptionType instead")]
        public string OptionType { get; set; } = "";
        /// <summary>
        /// Kept as a string; migration parses it as an int and uses 0 when it is not numeric.
        /// </summary>
        [Obsolete("Use APIConfiguration.BuySignal.InstrumentConfig.ATMOffset instead")]
        public string ATM { get; set; } = "0";
        [Obsolete("Use APIConfiguration.DefaultQuantity instead")]
        public int Quantity { get; set; } = 1;
        
        // NEW: API Trading enabled (simplified - IsActive controls execution)
        public bool APITradingEnabled { get; set; } = false;
        
        // NEW: Entry filter conditions
        public StrategyFilters LongFilters { get; set; }
        public StrategyFilters ShortFilters { get; set; }

        /// <summary>
        /// Reads symbol, compression and data source through the Strategy getters, so their
        /// defaults apply. StrategyKey and StrategyType become "" when the key is absent, but null
        /// when the key is present with a null value.
        /// </summary>
        public static StrategyConfiguration FromStrategy(Strategy strategy, Guid sessionId)
        {
            var config = new StrategyConfiguration
            {
                Id = strategy.Id,
                SessionId = sessionId,
                Name = strategy.Name,
                Symbol = strategy.GetSymbol(),
                CompressionMinutes = strategy.GetCompressionMinutes(),
                DataSource = strategy.GetDataSource(),
                Parameters = new Dictionary<string, object>(strategy.Parameters),
                IsActive = strategy.IsActive,
                StrategyKey = strategy.Parameters.TryGetValue("StrategyKey", out var key) ? key?.ToString() : "",
                StrategyType = strategy.Parameters.TryGetValue("StrategyType", out var type) ? type?.ToString() : "",
                Created = DateTime.Now,
                LastModified = DateTime.Now
            };
            
            // Extract NEW properties from strategy parameters
            if (strategy.Parameters.TryGetValue("LookbackBars", out var lookback))
            {
                // Parsing the ToString text accepts an int, a long or a numeric string. Anything
                // else leaves the default of 1000.
                if (int.TryParse(lookback?.ToString(), out var lookbackInt))
                {
                    config.LookbackBars = lookbackInt;
                }
            }
            
            // A missing key and a null value both fall back to the default time.
            config.StartTime = strategy.Parameters.TryGetValue("StartTime", out var startTime) ? startTime?.ToString() ?? "0900" : "0900";
            config.EndTime = strategy.Parameters.TryGetValue("EndTime", out var endTime) ? endTime?.ToString() ?? "1530" : "1530";
            
            // Copy signals, trades, and position data
            config.Signals = new List<SignalResult>(strategy.Signals);
            // These are new lists, but they hold the same Trade and SignalResult objects, so a
            // change to an element is seen by both the strategy and the configuration.
            config.SavedTrades = new List<Trade>(strategy.SavedTrades);
            // A shared reference; the position object is not copied.
            config.CurrentPosition = strategy.CurrentPosition;
            config.LastBacktestRun = strategy.LastBacktestRun;
            
            // Copy entry filter conditions
            config.LongFilters = strategy.LongFilters?.Clone();
            // Cloned so that later edits to either side's filters do not reach the other.
            config.ShortFilters = strategy.ShortFilters?.Clone();

            return config;
        }

        /// <summary>
        /// Strategy.Id is get-only with its own Guid initializer, so the new Strategy gets a fresh
        /// Id, not this configuration's Id. A later FromStrategy call will therefore produce a
        /// configuration with a different Id.
        /// </summary>
        public Strategy ToStrategy()
        {
            var strategy = new Strategy(Name)
            {
                IsActive = IsActive,
                Parameters = new Dictionary<string, object>(Parameters)
            };
            
            // Set symbol info through parameters
            strategy.SetSymbolInfo(Symbol, CompressionMinutes, DataSource);
            // Written even when null, so the key always exists afterward and FromStrategy reads it
            // back as null rather than "".
            strategy.Parameters["StrategyKey"] = StrategyKey;
            strategy.Parameters["StrategyType"] = StrategyType;
            
            // Add NEW properties to strategy parameters
            strategy.Parameters["LookbackBars"] = LookbackBars;
            strategy.Parameters["StartTime"] = StartTime;
            strategy.Parameters["EndTime"] = EndTime;
            // Stored as a Guid object, not as a string.
            strategy.Parameters["SessionId"] = SessionId;
            
            // Copy serialized signals, trades, and position data to the new strategy object
            strategy.Signals = new List<SignalResult>(Signals);
            strategy.SavedTrades = new List<Trade>(SavedTrades);
            strategy.CurrentPosition = CurrentPosition;
            // As in FromStrategy, the lists are new but the elements and CurrentPosition are
            // shared with this configuration.
            strategy.LastBacktestRun = LastBacktestRun;
            
            // Load entry filter conditions from configuration
            strategy.LongFilters = LongFilters?.Clone();
            // The strategy receives clones, but the EntryFiltersDialog cache below is given this
            // configuration's own filter objects. That happens only when both filters are non-null
            // and StrategyKey is non-empty.
            strategy.ShortFilters = ShortFilters?.Clone();
            
            // Also update the EntryFiltersDialog cache for immediate availability
            if (LongFilters != null && ShortFilters != null && !string.IsNullOrEmpty(StrategyKey))
            {
                // Access the EntryFiltersDialog cache to ensure filters are immediately available
                BrivaNex.Views.EntryFiltersDialog.SetSavedFilters(StrategyKey, LongFilters, ShortFilters);
            }
            
            return strategy;
        }
        
        /// <summary>
        /// Migrates legacy configuration data to new API Configuration structure
        /// </summary>
        public void MigrateToNewAPIConfiguration()
        {
            // Only migrate if new configuration is empty
            if (!string.IsNullOrWhiteSpace(APIConfiguration.BuySignal.InstrumentConfig.Symbol) || 
                string.IsNullOrWhiteSpace(Exchange))
                return;
            
            // Migrate in BuySignal ActionConfiguration
            string instrumentTypeMigration;
            // Reached only when the new BuySignal symbol is blank and the legacy Exchange is not,
            // so running the method twice changes nothing once a symbol exists. Any ContractType
            // other than the three listed, including null, maps to "EQUITY".
            switch (ContractType)
            {
                case "STOCK":
                    instrumentTypeMigration = "EQUITY";
                    break;
                case "FUTURE":
                    instrumentTypeMigration = "FUTURES";
                    break;
                case "OPTION":
                    instrumentTypeMigration = "OPTIONS";
                    break;
                default:
                    instrumentTypeMigration = "EQUITY";
                    break;
            }

            // The ?? fallbacks apply only to null values. An empty legacy value stays empty; for
            // example, Contract's default "" is kept rather than becoming "NEAR".
            var legacyInstrumentConfig = new BrivaNex.BrokerLink.Models.InstrumentConfiguration
            {
                InstrumentType = instrumentTypeMigration,
                Exchange = Exchange ?? "NSE",
                Segment = Segment ?? "EQ",
                Symbol = Symbol ?? "",
                Contract = Contract ?? "NEAR",
                Expiry = Expiry ?? "WEEKLY",
                OptionType = OptionType ?? "CE",
                ATMOffset = int.TryParse(ATM, out var atmOffset) ? atmOffset : 0
            };

            // Apply the same configuration to all signal actions
            APIConfiguration.BuySignal.InstrumentConfig = legacyInstrumentConfig.Clone();
            // Each signal action gets its own clone, so editing one action's instrument later does
            // not change the others.
            APIConfiguration.SellSignal.InstrumentConfig = legacyInstrumentConfig.Clone();
            APIConfiguration.BuyExitSignal.InstrumentConfig = legacyInstrumentConfig.Clone();
            APIConfiguration.SellExitSignal.InstrumentConfig = legacyInstrumentConfig.Clone();
            
            // Migrate call type overrides (for legacy quantity override fields)
            APIConfiguration.BuySignal.CallTypeOverride = "BUY";
            APIConfiguration.SellSignal.CallTypeOverride = "SELL";
            // An exit order takes the side opposite to its entry: closing a buy sells, and closing
            // a sell buys.
            APIConfiguration.BuyExitSignal.CallTypeOverride = "SELL";
            APIConfiguration.SellExitSignal.CallTypeOverride = "BUY";
        
            
            // Migrate API settings
            APIConfiguration.ApiToken = APIToken ?? "";
            // A zero or negative legacy quantity, for example -5, becomes 1.
            APIConfiguration.DefaultQuantity = Quantity > 0 ? Quantity : 1;
            APIConfiguration.TargetBroker = TargetBroker ?? "VelnoVex";
        }
    }
    
    /// <summary>
    /// Session-wide options that are saved with the session. PortfolioQuantities uses Guid keys,
    /// which Newtonsoft writes as strings in the JSON object.
    /// </summary>
    public class SessionSettings
    {
        public bool AutoSaveEnabled { get; set; } = true;
        public int AutoSaveIntervalSeconds { get; set; } = 30;
        public bool OrderPipelineEnabled { get; set; } = false;
        public bool MinimizeToTray { get; set; } = false;
        public bool StartDataFeedOnLoad { get; set; } = true;
        public string Theme { get; set; } = "Default";
        public Dictionary<string, object> CustomSettings { get; set; } = new Dictionary<string, object>();
        public Dictionary<Guid, int> PortfolioQuantities { get; set; } = new Dictionary<Guid, int>();
    }
}
