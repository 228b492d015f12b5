using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using Skender.Stock.Indicators;
using BrivaNex.Common;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;
using BrivaNex.Views;
using BrivaNex.Backtest.Views;
using BrivaNex.Backtest;
using BrivaNex.Models;
using BrivaNex.Services;
using BrivaNex.Services.WebDataProvider;
using static BrivaNex.StrategyManagement.Services.SymbolDataManager;
using BrivaNex.Models.Filters;
using SignalAction = BrivaNex.BrokerLink.Models.SignalAction;

namespace BrivaNex.StrategyManagement.Views
{
    public partial class ActiveStrategiesWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Window for one strategy session. It owns that session's runtime registrations, routes
        /// their signals to the order pipeline and the broker bridge, and keeps the rows current
        /// from the shared data feeds. Everything it registers is keyed by Session.SessionId and
        /// removed in PerformSessionCleanup.
        /// </summary>
        private StrategySession _session;
        private DispatcherTimer _autoSaveTimer;
        private DispatcherTimer _uiRefreshTimer; // UI refresh timer for status updates
        private DispatcherTimer _efficientPollingTimer; // Efficient polling for charting optimization
        private bool _hasUnsavedChanges = false;
        private bool _isClosing = false;
        private bool _resourcesCleaned = false;
        private OrderPipelineService _orderPipeline;
        private WindowState _previousWindowState = WindowState.Normal;
        private bool _isDeactivating = false;

        public StrategySession Session
        {
            get => _session;
            private set
            {
                _session = value;
                OnPropertyChanged(nameof(Session));
                UpdateWindowTitle();
            }
        }

        private ObservableCollection<StrategyViewModel> _strategies = new();
        public ObservableCollection<StrategyViewModel> Strategies
        {
            get => _strategies;
            set
            {
                _strategies = value;
                OnPropertyChanged(nameof(Strategies));
            }
        }
        
        /// <summary>
        /// Backtest windows opened from View Results, closed together with this window.
        /// </summary>
        private List<BacktestManager> _openBacktestWindows = new List<BacktestManager>();
        /// <summary>
        /// MinValue lets the first auto-save pass the 10-second spacing check.
        /// </summary>
        private DateTime _lastAutoSave = DateTime.MinValue;
        private readonly object _autoSaveLock = new object();
        private List<string> _availableBrokers = new List<string>();
        public List<string> AvailableBrokers
        {
            get => _availableBrokers;
            set
            {
                _availableBrokers = value;
                OnPropertyChanged(nameof(AvailableBrokers));
            }
        }

        // Track last bar times per strategy for intelligent blinking
        private System.Collections.Generic.Dictionary<Guid, DateTime> _lastBarTimes = new();

        // Track last polled 1-minute bar time per symbol
        private static Dictionary<string, DateTime?> _lastWebDataUpdate = new Dictionary<string, DateTime?>();
        /// <summary>
        /// Static like _lastWebDataUpdate, so it guards that dictionary across every window.
        /// </summary>
        private static readonly object _pollingLock = new object();

        /// <summary>
        /// A null session creates a new one. Order matters: DataContext before the session so
        /// bindings resolve on this window, the pipeline before any signal can arrive, and the
        /// broker list before rows bind their ComboBoxes.
        /// </summary>
        public ActiveStrategiesWindow(StrategySession session = null)
        {
            InitializeComponent();
            // Not owned, shown in the taskbar and not activated on Show, so the window is not
            // minimized or closed with another window and does not take focus when it opens.
            Owner = null;
            ShowInTaskbar = true;
            ShowActivated = false;

            // Ensure Delete key works when focus is directly on the list (not inside children).
            strategiesListView.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Delete)
                {
                    // Passes null sender and args; RemoveStrategy_Click uses neither.
                    RemoveStrategy_Click(null, null);
                    e.Handled = true;
                }
            };

            DataContext = this;

            // Set or create session
            Session = session ?? StrategySessionManager.Instance.CreateNewSession();

            // Initialize OrderPipelineService
            var settings = OrderPipelineSettings.Instance;
            // The pipeline starts in the state saved with the session; ToggleOrderPipeline writes
            // it back.
            _orderPipeline = new OrderPipelineService(settings.PipelineRootPath, Session.Settings.OrderPipelineEnabled);

            InitializeAvailableBrokers();
            // Not awaited: the constructor continues as soon as the first feed load awaits, so
            // window settings, the signal subscription and auto-save are set up while strategies
            // may still be loading and Strategies may still be empty. The method catches its own
            // exceptions.
            LoadStrategiesFromSession();
            ApplyWindowSettings();
            
            // Subscribe directly to strategy processor signals
            StrategyProcessor.Instance.SignalGenerated += OnStrategySignalGenerated_Direct;
            
            // Setup auto-save for existing sessions
            if (!Session.IsNew)
            {
                // A new session starts auto-save only after Save As gives it a file path.
                SetupAutoSave();
            }

            StateChanged += ActiveStrategiesWindow_StateChanged;
            Deactivated += ActiveStrategiesWindow_Deactivated;
        }

        private void ActiveStrategiesWindow_StateChanged(object sender, EventArgs e)
        {
            // Undoes a minimize that arrives while the deactivation flag is set, restoring the
            // last Normal or Maximized state; _previousWindowState never holds Minimized.
            if (WindowState == WindowState.Minimized && _isDeactivating)
            {
                // Prevent minimize due to deactivation and restore previous state
                WindowState = _previousWindowState;
                _isDeactivating = false;
                return;
            }
            
            // Store the current state as previous for next time
            if (WindowState == WindowState.Normal || WindowState == WindowState.Maximized)
            {
                _previousWindowState = WindowState;
            }
        }

        /// <summary>
        /// Work queued at Background priority runs after pending normal-priority work, so state
        /// changes queued around the deactivation still see the flag set.
        /// </summary>
        private void ActiveStrategiesWindow_Deactivated(object sender, EventArgs e)
        {
            // Mark that we're deactivating to prevent minimization
            _isDeactivating = true;
            
            // Reset the flag once pending state changes have been processed
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
            {
                _isDeactivating = false;
            }), DispatcherPriority.Background);
        }

        // Legacy constructor for backwards compatibility
        public ActiveStrategiesWindow() : this(null)
        {
        }

        /// <summary>
        /// Async void event handler. Signals carrying another session's id are ignored; a signal
        /// without a SessionId is handled by every open window. The pipeline update and broker
        /// routing each swallow their own failures, so neither stops the other or the row refresh.
        /// </summary>
        private async void OnStrategySignalGenerated_Direct(object sender, StrategySignalEventArgs e)
        {
            // Skip if this signal is for a different session
            if (e.SessionId.HasValue && e.SessionId.Value != Session.SessionId)
                return;

            // OrderPipeline integration for sessions with pipeline enabled
            if (_orderPipeline != null && _orderPipeline.IsEnabled)
            {
                // Awaited before broker routing, so routing starts only after the pipeline update
                // finishes.
                try
                {
                    // Get strategy and signal data
                    var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(e.StrategyId);

                    if (strategy != null && e.Signal != null)
                    {
                        await _orderPipeline.UpdateOrdersAsync(Session, strategy, e.Signal);
                    }
                }
                catch (Exception)
                {
                    // Don't crash on pipeline errors - fail silently
                }
            }

            try
            {
                await RouteSignalToBroker(e);
            }
            catch (Exception)
            {
                // Don't crash the strategy processor if broker fails
            }

            // Update UI on UI thread
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Posted to the dispatcher so rows and the ListView are touched only on the UI
                // thread. The signalled row is recalculated; every other row only refreshes its
                // display.
                var strategyViewModel = Strategies.FirstOrDefault(s => s.Id == e.StrategyId);
                
                foreach (var strategy in Strategies)
                {
                    if (strategy.Id == e.StrategyId && strategyViewModel != null)
                    {
                        // Refresh status - this will detect if it's a new signal and reset ageing timer
                        strategy.RefreshStatus();
                    }
                    else
                    {
                        strategy.RefreshProperties();
                    }
                }
                
                // Refresh UI
                strategiesListView.Items.Refresh();
            }));
        }

        /// <summary>
        /// Turns one strategy signal into one or two broker signals. A signal counts as an exit
        /// when its Message contains "Exit" in any case, whatever its Type; a null Signal or
        /// Message counts as an entry. Only rows with a bound Configuration and APITradingEnabled
        /// are routed, and nothing is sent without a SignalBridge. Every failure is swallowed so
        /// the signal handler keeps running.
        /// </summary>
        private async Task RouteSignalToBroker(StrategySignalEventArgs e)
        {
            try
            {
                var strategyViewModel = Strategies.FirstOrDefault(s => s.Id == e.StrategyId);
                // Rows without a Configuration, such as those made by LoadActiveStrategies, are
                // never routed.
                if (strategyViewModel?.Configuration == null) return;

                var config = strategyViewModel.Configuration;

                // Only route if API is enabled for this strategy
                if (!config.APITradingEnabled) return;

                // Get current position from strategy
                var currentPosition = GetCurrentPosition(e.StrategyId);

                // Check if Signal Bridge is available
                var signalBridge = ServiceLocator.GetService<BrivaNex.BrokerLink.Services.SignalBridge>();
                if (signalBridge == null) return;

                // Check if this is an exit signal
                bool isExitSignal = e.Signal?.Message?.Contains("Exit", StringComparison.OrdinalIgnoreCase) == true;

                // For EXIT signals, send only EXIT (no REVERSE):
                // the strategy sends one signal for each EXIT LONG, EXIT SHORT, BUY LONG or SELL SHORT,
                // so a second reversal signal is not needed for exits
                bool needsTwoSignals = false;
                // Both defaults are read only when needsTwoSignals is true, and both branches that
                // set it overwrite them.
                SignalAction action = SignalAction.BuyLong;
                SignalAction secondAction = SignalAction.BuyLong;

                // Reversal applies only to an entry against the open side: Long plus Sell, or
                // Short plus Buy. Exit messages skip it even when the position is on the other
                // side.
                if (!isExitSignal)
                {
                    // Check if we're in a position that needs reversal
                    if (currentPosition == "Long" && e.Signal?.Type == SignalType.Sell)
                    {
                        needsTwoSignals = true;
                        action = SignalAction.ExitLong;
                        secondAction = SignalAction.SellShort;
                    }
                    else if (currentPosition == "Short" && e.Signal?.Type == SignalType.Buy)
                    {
                        needsTwoSignals = true;
                        action = SignalAction.ExitShort;
                        secondAction = SignalAction.BuyLong;
                    }
                }


                // Convert strategy signal to broker signal
                SignalAction brokerAction;

                // Example outcomes from Flat: Buy gives BuyLong, "Exit Long" gives ExitLong, and
                // TakeProfit without "Exit" in its message gives ExitAll through
                // ConvertSignalTypeToAction. A Buy while already Long goes out as another BuyLong.
                if (needsTwoSignals)
                {
                    // Use first action we decide
                    brokerAction = action;
                }
                else if (isExitSignal)
                {
                    // For exit signals, send only the exit action (no secondAction)
                    var message = e.Signal?.Message ?? "";
                    // Matching needs the space: "Exit Long" gives ExitLong and "Exit Short" gives
                    // ExitShort, while "ExitLong" or a bare "Exit" falls through to ExitAll.
                    if (message.Contains("Exit Long", StringComparison.OrdinalIgnoreCase))
                        brokerAction = SignalAction.ExitLong;
                    else if (message.Contains("Exit Short", StringComparison.OrdinalIgnoreCase))
                        brokerAction = SignalAction.ExitShort;
                    else
                        brokerAction = SignalAction.ExitAll;
                }
                else
                {
                    // For normal entry signals, derive action from the strategy signal + current position
                    brokerAction = ConvertSignalTypeToAction(e.Signal?.Type ?? SignalType.Buy, e.StrategyId);
                }

                // Expected new position
                if(!needsTwoSignals)
                {
                    var expectedPosition = GetExpectedPosition(currentPosition, brokerAction);
                }
              
                // A reversal goes out as two broker signals with the same symbol, price, quantity
                // and timestamp: first the exit, then the opposite entry. Example: Long with a
                // Sell at 250 and Quantity 10 sends ExitLong 10 at 250, then SellShort 10 at 250.
                // The 100 ms pause and the awaits only order the two calls on this side.
                if (needsTwoSignals)
                {
                    // Send exit signal first to explicitly exit current position
                    var signalArgs1 = new BrivaNex.BrokerLink.Models.StrategySignalEventArgs
                    {
                        Symbol = e.Symbol,
                        StrategyName = config.Name,
                        SessionId = e.SessionId?.ToString(),
                        Action = action,              // Exit action (EXIT_LONG or EXIT_SHORT)
                        Price = e.Signal?.Price ?? 0,
                        Quantity = config.APIConfiguration.DefaultQuantity,
                        Timestamp = e.Signal?.TimeStamp ?? DateTime.Now,
                        BarNumber = 0,
                        OrderType = BrivaNex.BrokerLink.Models.OrderType.Market,
                        Exchange = config.Exchange,
                        Segment = config.Segment,
                        ContractType = config.ContractType,
                        Contract = config.Contract,
                        Expiry = config.Expiry,
                        OptionType = config.OptionType,
                        ATM = config.ATM
                    };

                    // If this call throws, the outer catch ends the method, so the opposite entry
                    // is never sent and only the exit may have reached the broker.
                    await signalBridge.OnStrategySignalAsync(e.StrategyId, signalArgs1);

                    // Small delay to ensure exit order is processed before reversal order
                    await Task.Delay(100);

                    // Then send new position signal
                    var signalArgs2 = new BrivaNex.BrokerLink.Models.StrategySignalEventArgs
                    {
                        Symbol = e.Symbol,
                        StrategyName = config.Name,
                        SessionId = e.SessionId?.ToString(),
                        Action = secondAction,        // New position (SELL_SHORT or BUY_LONG)
                        Price = e.Signal?.Price ?? 0,
                        Quantity = config.APIConfiguration.DefaultQuantity,
                        Timestamp = e.Signal?.TimeStamp ?? DateTime.Now,
                        BarNumber = 0,
                        OrderType = BrivaNex.BrokerLink.Models.OrderType.Market,
                        Exchange = config.Exchange,
                        Segment = config.Segment,
                        ContractType = config.ContractType,
                        Contract = config.Contract,
                        Expiry = config.Expiry,
                        OptionType = config.OptionType,
                        ATM = config.ATM
                    };

                    await signalBridge.OnStrategySignalAsync(e.StrategyId, signalArgs2);
                }
                else
                {
                    // Always a market order with the configured quantity and contract fields.
                    // Price falls back to 0 and Timestamp to DateTime.Now when the signal is null,
                    // and BarNumber is always 0.
                    var signalArgs = new BrivaNex.BrokerLink.Models.StrategySignalEventArgs
                    {
                        Symbol = e.Symbol,
                        StrategyName = config.Name,
                        SessionId = e.SessionId?.ToString(),
                        Action = brokerAction,
                        Price = e.Signal?.Price ?? 0,
                        Quantity = config.APIConfiguration.DefaultQuantity,
                        Timestamp = e.Signal?.TimeStamp ?? DateTime.Now,
                        BarNumber = 0,
                        OrderType = BrivaNex.BrokerLink.Models.OrderType.Market,
                        Exchange = config.Exchange,
                        Segment = config.Segment,
                        ContractType = config.ContractType,
                        Contract = config.Contract,
                        Expiry = config.Expiry,
                        OptionType = config.OptionType,
                        ATM = config.ATM
                    };

                    await signalBridge.OnStrategySignalAsync(e.StrategyId, signalArgs);
                }
            }
            catch (Exception)
            {
                // Don't crash on broker routing errors
            }
        }

        /// <summary>
        /// Maps a signal type to one broker action using a fresh position read. Buy while Short
        /// gives only ExitShort and Sell while Long gives only ExitLong, with no new entry after
        /// it. Buy or Sell otherwise open a position, StopLoss and TakeProfit close everything, and
        /// any other type becomes BuyLong.
        /// </summary>
        private BrivaNex.BrokerLink.Models.SignalAction ConvertSignalTypeToAction(SignalType signalType, Guid strategyId)
        {
            // Get current position from strategy processor cache
            var currentPosition = GetCurrentPosition(strategyId);

            switch (signalType)
            {
                case SignalType.Buy:
                    // If we're short and get BUY signal, we need to exit short first
                    if (currentPosition == "Short")
                        return BrivaNex.BrokerLink.Models.SignalAction.ExitShort;
                    return BrivaNex.BrokerLink.Models.SignalAction.BuyLong;
                    
                case SignalType.Sell:
                    // If we're long and get SELL signal, we need to exit long first
                    if (currentPosition == "Long")
                        return BrivaNex.BrokerLink.Models.SignalAction.ExitLong;
                    return BrivaNex.BrokerLink.Models.SignalAction.SellShort;
                    
                case SignalType.StopLoss:
                case SignalType.TakeProfit:
                    // These are exits
                    return BrivaNex.BrokerLink.Models.SignalAction.ExitAll;
                    
                default:
                    // Default to buy
                    return BrivaNex.BrokerLink.Models.SignalAction.BuyLong;
            }
        }

        /// <summary>
        /// Returns "Long", "Short" or "Flat", never null; every failed lookup and every exception
        /// gives "Flat". Three sources are tried in order: the strategy's CurrentPosition when its
        /// last backtest is under 5 seconds old, the row's cached status within that same window,
        /// and otherwise a fresh status run over up to 1000 bars of the strategy's feed, which
        /// needs at least 50 bars.
        /// </summary>
        private string GetCurrentPosition(Guid strategyId)
        {
            try
            {
                var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyId);
                if (strategy == null)
                {
                    return "Flat"; // Default to flat if strategy not found
                }

                // If we have a recent backtest result with a position, use that position
                var timeSinceLastBacktest = DateTime.Now - strategy.LastBacktestTimestamp;
                if (timeSinceLastBacktest.TotalSeconds < 5 && strategy.CurrentPosition != null) // If backtest ran in last 5 seconds
                {
                    if (strategy.CurrentPosition.PositionType == PositionType.Long)
                        return "Long";
                    if (strategy.CurrentPosition.PositionType == PositionType.Short)
                        return "Short";
                    return "Flat";
                }

                // If we have cached status from strategy window display, try to use that first
                var strategyViewModel = Strategies.FirstOrDefault(s => s._strategy.Id == strategyId);
                // Reached only when the backtest is under 5 seconds old and CurrentPosition is
                // null, because the branch above returns in every other case within that window. A
                // null cached Position throws on StartsWith and ends as "Flat" through the catch.
                if (strategyViewModel?._cachedStatus != null && timeSinceLastBacktest.TotalSeconds < 5)
                {
                    var cachedPosition = strategyViewModel._cachedStatus.Position;
                    // Case-insensitive prefix match: "Long (2 lots)" and "long" both map to Long;
                    // anything that starts with neither Long nor Short is Flat.
                    if (cachedPosition.StartsWith("Long", StringComparison.OrdinalIgnoreCase))
                        return "Long";
                    if (cachedPosition.StartsWith("Short", StringComparison.OrdinalIgnoreCase))
                        return "Short";
                    return "Flat";
                }

                // Fallback: Calculate current status from actual backtest
                if (!strategy.Parameters.TryGetValue("StrategyKey", out var strategyKeyObj) || !(strategyKeyObj is string strategyKey))
                {
                    return "Flat"; // Default to flat if can't determine
                }

                var strategyDef = BrivaNex.Backtest.StrategyRegistry.AllStrategies
                    .FirstOrDefault(s => s.StrategyKey == strategyKey);

                if (strategyDef == null)
                {
                    return "Flat"; // Default to flat if strategy definition not found
                }

                var compressedData = SymbolDataManager.Instance.GetHistoricalData(
                    strategy.GetSymbol(),
                    strategy.GetCompressionMinutes(),
                    1000);

                // Fewer than 50 bars, an empty or null feed included, reads as Flat without
                // running the status calculation.
                if (compressedData == null || compressedData.Count < 50)
                {
                    return "Flat"; // Not enough data
                }

                // Extract parameters
                var baseParams = new Dictionary<string, object>();
                // Only strategy inputs reach the status run; the keys for symbol, timeframe, data
                // source, lookback and session hours are metadata and stay out.
                // RecalculateStrategiesForSymbol uses the same list, and ProcessViewResults also
                // drops SessionId.
                foreach (var param in strategy.Parameters)
                {
                    if (param.Key != "StrategyKey" && param.Key != "StrategyType" &&
                        param.Key != "Symbol" && param.Key != "CompressionMinutes" &&
                        param.Key != "DataSource" && param.Key != "LookbackBars" &&
                        param.Key != "StartTime" && param.Key != "EndTime")
                    {
                        baseParams[param.Key] = param.Value;
                    }
                }

                var status = BrivaNex.Backtest.StrategyManagerHelper.GetStrategyStatus(
                    strategy.GetSymbol(),
                    compressedData,
                    strategyDef,
                    baseParams,
                    strategy.LongFilters,
                    strategy.ShortFilters);

                // Convert position string to simple position
                var position = "Flat";
                if (status.Position.StartsWith("Long", StringComparison.OrdinalIgnoreCase))
                    position = "Long";
                else if (status.Position.StartsWith("Short", StringComparison.OrdinalIgnoreCase))
                    position = "Short";

                return position;
            }
            catch (Exception)
            {
                return "Flat"; // Default to flat on error
            }
        }

        /// <summary>
        /// Position after an action: BuyLong gives Long and SellShort gives Short from any state,
        /// ExitAll gives Flat, and a one-sided exit changes only its own side, so ExitShort while
        /// Long stays Long. Unknown actions keep the current position.
        /// </summary>
        private string GetExpectedPosition(string currentPosition, BrivaNex.BrokerLink.Models.SignalAction action)
        {
            // Calculate what the expected new position will be after this signal
            switch (action)
            {
                case BrivaNex.BrokerLink.Models.SignalAction.BuyLong:
                    return "Long"; // Buy always results in Long position

                case BrivaNex.BrokerLink.Models.SignalAction.SellShort:
                    return "Short"; // Sell always results in Short position

                case BrivaNex.BrokerLink.Models.SignalAction.ExitLong:
                    // Exit Long only affects Long positions
                    return currentPosition == "Long" ? "Flat" : currentPosition;

                case BrivaNex.BrokerLink.Models.SignalAction.ExitShort:
                    // Exit Short only affects Short positions
                    return currentPosition == "Short" ? "Flat" : currentPosition;

                case BrivaNex.BrokerLink.Models.SignalAction.ExitAll:
                    return "Flat"; // Exit All always results in Flat

                default:
                    return currentPosition; // Unknown action, no change
            }
        }

        #region Broker Integration

        /// <summary>
        /// The name added below is the one EnsureBrokerRegistered can create on demand, so it stays
        /// selectable even when the router did not load it. A null router throws on the call below
        /// and ends in the fallback list.
        /// </summary>
        private void InitializeAvailableBrokers()
        {
            try
            {
                // Get available brokers from signal router (already populated by ServiceLocator)
                var signalRouter = ServiceLocator.GetService<BrivaNex.BrokerLink.Interfaces.ISignalRouter>();
                var routerBrokers = signalRouter.GetAvailableBrokers();

                // Ensure VelnoVex is in the list even if runtime load fails early
                if (!routerBrokers.Contains("VelnoVex"))
                {
                    routerBrokers.Add("VelnoVex");
                }

                AvailableBrokers = routerBrokers;
            }
            catch (Exception)
            {
                // Fallback to default brokers if signal router not available
                AvailableBrokers = new List<string>
                {
                    "ConsoleLogger",
                    "FileWriter",
                    "VelnoVex"
                };
            }
        }

        private void RegisterStrategyWithBroker(StrategyConfiguration config)
        {
            try
            {
                var signalBridge = ServiceLocator.GetService<BrivaNex.BrokerLink.Services.SignalBridge>();
                if (signalBridge == null) return;

                // Register strategy with Signal Bridge (broker info is now in configuration)
                signalBridge.RegisterStrategy(config);
            }
            catch (Exception)
            {
                // Don't crash on broker registration errors
            }
        }
        
        private void UnregisterStrategyFromBroker(Guid strategyId)
        {
            try
            {
                var signalBridge = ServiceLocator.GetService<BrivaNex.BrokerLink.Services.SignalBridge>();
                signalBridge?.UnregisterStrategy(strategyId);
            }
            catch (Exception)
            {
                // Don't crash on unregistration errors
            }
        }

        /// <summary>
        /// Fires on every selection change, including when the row binding first sets SelectedItem.
        /// The choice is compared with the router's active broker, not the row's previous one, and
        /// when they match the method returns before writing it to Configuration. SetActiveAdapter
        /// acts on the one router every row reaches through ServiceLocator.
        /// </summary>
        private void BrokerSelection_Changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var combo = sender as ComboBox;
                var strategyViewModel = combo?.DataContext as StrategyViewModel;

                if (strategyViewModel == null)
                {
                    return;
                }

                var selectedBroker = combo.SelectedItem as string;

                if (string.IsNullOrEmpty(selectedBroker))
                {
                    return;
                }

                var signalRouter = ServiceLocator.GetService<BrivaNex.BrokerLink.Interfaces.ISignalRouter>();
                if (signalRouter == null)
                {
                    return;
                }

                // Check if selection actually changed (avoid triggering heavy operations on DataGrid init)
                var currentBroker = signalRouter.GetActiveBrokerName();

                if (currentBroker == selectedBroker)
                {
                    return;
                }

                if (strategyViewModel.Configuration != null)
                {
                    strategyViewModel.Configuration.APIConfiguration.TargetBroker = selectedBroker;
                }

                EnsureBrokerRegistered(signalRouter, selectedBroker);
                signalRouter.SetActiveAdapter(selectedBroker);

                // Mark session as modified
                _hasUnsavedChanges = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error changing broker: {ex.Message}\n\nSee debug output for details.", "Broker Selection Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Creates an adapter only for the one name checked below; any other name without an
        /// adapter returns quietly, and both callers then call SetActiveAdapter for it anyway. A
        /// failed creation shows a warning and rethrows: BrokerSelection_Changed then shows its own
        /// error, while LoadStrategiesFromSession swallows it.
        /// </summary>
        private void EnsureBrokerRegistered(BrivaNex.BrokerLink.Interfaces.ISignalRouter router, string brokerName)
        {
            if (router == null || string.IsNullOrEmpty(brokerName))
                return;

            // Check if adapter already exists
            var existingAdapter = router.GetAdapter(brokerName);
            if (existingAdapter != null)
            {
                return;
            }

            // Only initialize VelnoVex adapter here
            if (brokerName == "VelnoVex")
            {
                try
                {
                    var velnoVexAdapter = new BrivaNex.BrokerLink.Adapters.VelnoVexAdapter();
                    router.RegisterAdapter(velnoVexAdapter);
                }
                catch (Exception ex)
                {
                    // Show user-friendly error and rethrow
                    MessageBox.Show(
                        $"Failed to load VelnoVex adapter. Please ensure RandomSignal.dll is in the application directory.\n\nError: {ex.Message}",
                        "Broker Registration",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    throw;
                }
            }
        }
        
        private void ShowProcessorStats_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sessionStats = StrategyProcessor.Instance.GetProcessingStats(Session.SessionId);
                var allStats = StrategyProcessor.Instance.GetStatsBySession();
                
                var message = $"Strategy Processor Stats for Session {Session.GetShortSessionId()}:\n\n";
                message += $"Total Strategies: {sessionStats.TotalStrategies}\n";
                message += $"Active Strategies: {sessionStats.ActiveStrategies}\n";
                message += $"Last Processing Times: {sessionStats.LastProcessingTimes.Count}\n\n";
                
                // Other sessions are listed only when more than one session has processor stats.
                if (allStats.Count > 1)
                {
                    message += $"All Sessions:\n";
                    foreach (var sessionData in allStats)
                    {
                        // Guid.ToString() gives 36 characters, so taking the first 8 never throws.
                        var sessionKey = sessionData.Key.ToString().Substring(0, 8);
                        var stats = sessionData.Value;
                        message += $"  Session {sessionKey}: {stats.TotalStrategies} total, {stats.ActiveStrategies} active\n";
                    }
                }
                
                MessageBox.Show(message, "Processor Statistics", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error getting processor stats: {ex.Message}", "Stats Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private void RefreshStrategies_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                
                foreach (var strategy in Strategies)
                {
                    strategy.RefreshStatus();
                }
                
                MessageBox.Show("Strategy status refreshed.", "Refresh Complete", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error refreshing strategies: {ex.Message}", "Refresh Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #endregion

        #region Core Logic (preserved from original)
        /// <summary>
        /// For each saved configuration: build the runtime strategy, register it under this
        /// session, copy its saved state, subscribe and load its feed, prime the processor,
        /// register with the data bridge, then make its row. A configuration that fails shows a
        /// message and is skipped while the rest continue. Strategies is replaced once after the
        /// loop; broker registration, initial status, the active broker and data updates follow.
        /// </summary>
        private async Task LoadStrategiesFromSession()
        {
            try
            {
                // Create fresh ViewModels for this session only
                var viewModels = new ObservableCollection<StrategyViewModel>();
                
                foreach (var strategyConfig in Session.Strategies)
                    {
                        try
                        {
                            // Convert configuration to runtime strategy
                            var strategy = strategyConfig.ToStrategy();
                            
                            // Register with session
                            var registeredStrategy = RuntimeStrategyRegistry.Instance.RegisterStrategy(
                                strategy.Name,
                                strategy.GetSymbol(),
                                strategy.GetCompressionMinutes(),
                                strategy.GetDataSource(),
                                Session.SessionId
                            );
                            
                            // Copy over the parameters, signals, trades, and position state
                            registeredStrategy.Parameters = new Dictionary<string, object>(strategy.Parameters);
                            // Fresh collections, so the registered strategy shares no list or
                            // dictionary with the temporary one from ToStrategy.
                            registeredStrategy.Signals = new List<SignalResult>(strategy.Signals);
                            registeredStrategy.SavedTrades = new List<BrivaNex.Backtest.Trade>(strategy.SavedTrades);
                            registeredStrategy.CurrentPosition = strategy.CurrentPosition;
                            registeredStrategy.LastBacktestRun = strategy.LastBacktestRun;
                            
                            // Subscribe to data updates for this strategy (now includes session ID)
                            SymbolDataManager.Instance.SubscribeStrategy(
                                registeredStrategy.Id, 
                                strategy.GetSymbol(), 
                                strategy.GetCompressionMinutes(), 
                                Session.SessionId);
                            
                            // Load initial historical data into the feed
                            await LoadInitialDataIntoFeed(strategy.GetSymbol(), strategy.GetCompressionMinutes());
                            
                            // Initialize strategy state in processor with current position
                            StrategyProcessor.Instance.InitializeStrategy(registeredStrategy.Id, Session.SessionId);
                            // The processor entry exists before the saved position is applied; a
                            // strategy saved without a position starts without one.
                            if (strategy.CurrentPosition != null)
                            {
                                StrategyProcessor.Instance.SetCurrentPosition(registeredStrategy.Id, strategy.CurrentPosition);
                            }
                            
                            // Register with StrategyDataBridge for efficient data propagation
                            StrategyDataBridge.Instance.RegisterStrategySymbol(
                                strategy.GetSymbol(), 
                                strategy.GetCompressionMinutes(), 
                                strategyConfig.LookbackBars,
                                strategy.GetDataSource(),
                                Session.SessionId);
                            
                            // Create ViewModel with session context
                            var viewModel = new StrategyViewModel(registeredStrategy, Session.SessionId);
                            viewModel.Configuration = strategyConfig; // Set configuration reference
                            viewModel.IsAPIEnabled = strategyConfig.APITradingEnabled;
                            // Rows without a saved broker show "ConsoleLogger", the same default
                            // ConfigureAPI_Click applies.
                            viewModel.TargetBroker = strategyConfig.APIConfiguration.TargetBroker ?? "ConsoleLogger";
                            
                            // Update configuration ID to match the runtime strategy ID; the
                            // portfolio quantity saved under the old ID moves with it
                            if (Session.Settings.PortfolioQuantities != null && Session.Settings.PortfolioQuantities.Remove(strategyConfig.Id, out int quantity))
                                Session.Settings.PortfolioQuantities[registeredStrategy.Id] = quantity;
                            strategyConfig.Id = registeredStrategy.Id;
                            
                            // strategyConfig.Id now equals the runtime id; ConfigureAPI_Click's
                            // fallback lookup matches configurations to rows by it.
                            viewModels.Add(viewModel);
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error loading strategies from session: {ex.Message}");
                        }
                    }

                    // Assign the viewModels to the Strategies property
                    Strategies = viewModels;

                    // Register loaded strategies with broker router
                    foreach (var config in Session.Strategies)
                    {
                        RegisterStrategyWithBroker(config);
                    }

                    // REFRESH: Calculate initial status for all strategies using historical data
                    foreach (var strategyVM in viewModels)
                    {
                        // Initial status comes from the data loaded above, before StartDataUpdates
                        // starts the refresh events.
                        strategyVM.RefreshStatus();
                    }

                    // SET: Apply first API-enabled strategy's broker to SignalRouter (set once on load)
                    var apiEnabledStrategy = Session.Strategies.FirstOrDefault(s => s.APITradingEnabled);
                    // Only the first API-enabled strategy's broker becomes the router's active one
                    // at load, read from APIConfiguration.TargetBroker. Failures are ignored so
                    // loading finishes.
                    if (apiEnabledStrategy != null &&
                        !string.IsNullOrWhiteSpace(apiEnabledStrategy.APIConfiguration.TargetBroker))
                    {
                        try
                        {
                            var router = ServiceLocator.GetService<BrivaNex.BrokerLink.Interfaces.ISignalRouter>();
                            if (router != null)
                            {
                                EnsureBrokerRegistered(router, apiEnabledStrategy.APIConfiguration.TargetBroker);
                                router.SetActiveAdapter(apiEnabledStrategy.APIConfiguration.TargetBroker);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                
                // Start data updates
                StartDataUpdates();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading strategies from session: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds Session.Strategies from the rows. Only rows whose runtime strategy is found
        /// under this session are written; any other row is left out of the saved session. Runtime
        /// values overwrite the bound configuration, and the session is always marked modified,
        /// even when nothing changed.
        /// </summary>
        private void SaveStrategiesToSession()
        {
            Session.Strategies.Clear();

            foreach (var viewModel in Strategies)
            {
                var runtimeStrategy = RuntimeStrategyRegistry.Instance.GetStrategy(viewModel.Id, Session.SessionId);
                if (runtimeStrategy != null)
                {
                    // Use existing configuration if available, otherwise create new one
                    StrategyConfiguration config;
                    if (viewModel.Configuration != null)
                    {
                        // Update existing configuration with current values
                        config = viewModel.Configuration;
                        config.Name = runtimeStrategy.Name;
                        config.Symbol = runtimeStrategy.GetSymbol();
                        config.CompressionMinutes = runtimeStrategy.GetCompressionMinutes();
                        config.DataSource = runtimeStrategy.GetDataSource();
                        config.IsActive = runtimeStrategy.IsActive;
                        config.Parameters = new Dictionary<string, object>(runtimeStrategy.Parameters);
                        // An absent key gives "", a key holding null gives null.
                        config.StrategyKey = runtimeStrategy.Parameters.TryGetValue("StrategyKey", out var key) ? key?.ToString() : "";
                        config.StrategyType = runtimeStrategy.Parameters.TryGetValue("StrategyType", out var type) ? type?.ToString() : "";
                        config.LastModified = DateTime.Now;
                        // Overwritten only when the parameter parses as an int; otherwise the
                        // configuration keeps its earlier value, 1000 for strategies added in this
                        // window.
                        if (runtimeStrategy.Parameters.TryGetValue("LookbackBars", out var lb) && int.TryParse(lb?.ToString(), out var lookback))
                            config.LookbackBars = lookback;
                        // Absent or null session times become "0900" and "1530".
                        config.StartTime = (runtimeStrategy.Parameters.TryGetValue("StartTime", out var st) ? st?.ToString() : null) ?? "0900";
                        config.EndTime = (runtimeStrategy.Parameters.TryGetValue("EndTime", out var et) ? et?.ToString() : null) ?? "1530";
                    }
                    else
                    {
                        // Create new configuration from runtime strategy
                        config = StrategyConfiguration.FromStrategy(runtimeStrategy, Session.SessionId);
                    }
                    Session.Strategies.Add(config);
                }
                else if (RuntimeStrategyRegistry.Instance.GetStrategy(viewModel.Id) != null)
                {
                    // Strategy exists but belongs to a different session
                    var actualSessionId = RuntimeStrategyRegistry.Instance.GetStrategySessionId(viewModel.Id);
                }
            }

            Session.MarkAsModified();
            _hasUnsavedChanges = true;
        }

        #endregion

        #region Session Management UI

        /// <summary>
        /// Removes this session's data bridge, processor and registry entries;
        /// PerformSessionCleanup covers the same services and more.
        /// </summary>
        private void CleanupSessionStrategies()
        {
            try
            {
                // Clean up data bridge registrations
                StrategyDataBridge.Instance.UnregisterAllSymbolsForSession(Session.SessionId);
                
                // Clean up strategy processor
                StrategyProcessor.Instance.RemoveAllStrategiesForSession(Session.SessionId);
                
                // Clean up runtime registry
                RuntimeStrategyRegistry.Instance.RemoveAllStrategiesForSession(Session.SessionId);
                
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Restores the placement saved with the session; SaveWindowSettings writes the same five
        /// values back before every save.
        /// </summary>
        private void ApplyWindowSettings()
        {
            var settings = Session.WindowSettings;
            
            // Apply window position and size
            Left = settings.Left;
            Top = settings.Top;
            Width = settings.Width;
            Height = settings.Height;
            WindowState = settings.WindowState;
            
        }

        private void SaveWindowSettings()
        {
            var settings = Session.WindowSettings;
            
            // Save current window position and size
            settings.Left = Left;
            settings.Top = Top;
            settings.Width = Width;
            settings.Height = Height;
            settings.WindowState = WindowState;
            
        }

        /// <summary>
        /// A new session shows "(Unsaved)" whatever the flag; an existing one shows "*" only while
        /// _hasUnsavedChanges is set. Several handlers set the flag directly, so the title catches
        /// up at the next call here.
        /// </summary>
        private void UpdateWindowTitle()
        {
            var title = "Active Strategies";
            
            if (Session != null)
            {
                title += $" - {Session.Name}";
                title += $" [{Session.GetShortSessionId()}]";
                
                // Show indicator if session has unsaved changes or is new
                if (Session.IsNew)
                {
                    title += " (Unsaved)";
                }
                else if (_hasUnsavedChanges)
                {
                    title += " *";
                }
            }
            
            Title = title;
        }

        /// <summary>
        /// Needs AutoSaveEnabled, an existing session and a file path; otherwise no timer runs and
        /// the session saves only on request or close. A negative AutoSaveIntervalSeconds makes the
        /// DispatcherTimer.Interval setter throw. Called again after Save As, it replaces any
        /// earlier timer.
        /// </summary>
        private void SetupAutoSave()
        {
            if (!Session.Settings.AutoSaveEnabled) 
            {
                return;
            }
            
            // Don't start auto-save timer for new sessions without a file path
            if (Session.IsNew || string.IsNullOrEmpty(Session.FilePath))
            {
                return;
            }
            
            // Creating, stopping and replacing _autoSaveTimer all happen under _autoSaveLock,
            // shared with AutoSave_Tick, OnClosing and PrepareForApplicationShutdown.
            lock (_autoSaveLock)
            {
                // Dispose old timer
                _autoSaveTimer?.Stop();
                _autoSaveTimer = null;
                
                _autoSaveTimer = new DispatcherTimer();
                _autoSaveTimer.Interval = TimeSpan.FromSeconds(Session.Settings.AutoSaveIntervalSeconds);
                _autoSaveTimer.Tick += AutoSave_Tick;
                _autoSaveTimer.Start();
                
            }
        }

        /// <summary>
        /// Saves only while the window is open and changes are pending, and at most once every 10
        /// seconds whatever the interval. Example: a 5-second interval with steady edits saves
        /// about every 10 seconds. _lastAutoSave starts at DateTime.MinValue, so the first pending
        /// tick saves.
        /// </summary>
        private void AutoSave_Tick(object sender, EventArgs e)
        {
            if (_isClosing || !_hasUnsavedChanges) return;
            
            // Prevent auto-save conflicts
            lock (_autoSaveLock)
            {
                if ((DateTime.Now - _lastAutoSave).TotalSeconds < 10) return; // Don't auto-save too frequently
                
                try
                {
                    SaveStrategiesToSession();
                    SaveWindowSettings();
                    
                    // Auto-save without user prompt
                    StrategySessionManager.Instance.SaveSession(Session);
                    // SaveStrategiesToSession has just set the flag; it is cleared only after
                    // SaveSession returns, so a save that throws leaves it set and the next tick
                    // retries.
                    _hasUnsavedChanges = false;
                    _lastAutoSave = DateTime.Now;
                    UpdateWindowTitle();
                    
                    // Notify SessionWindowManager that session was saved (for File > Save command updates)
                    SessionWindowManager.Instance.NotifySessionSaved(Session.SessionId, Session.FilePath);
                }
                catch (Exception ex)
                {
                }
            }
        }
        #endregion

        #region Session UI Event Handlers

        /// <summary>
        /// An existing session is saved and its file checked; a new session only opens Save As,
        /// which reports on its own when closed.
        /// </summary>
        private void SaveSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!Session.IsNew)
                {
                    SaveSession();

                    // Checks existence only, so a file left by an earlier save also passes.
                    if (!string.IsNullOrEmpty(Session.FilePath) && System.IO.File.Exists(Session.FilePath))
                    {
                        MessageBox.Show($"Session saved successfully!\nFile: {System.IO.Path.GetFileName(Session.FilePath)}", "Save Complete",
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Session save completed, but file verification failed.", "Save Warning",
                                      MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    SaveSession();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error saving session: {ex.Message}", "Save Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies rows and window placement into the session first, so both a direct save and Save
        /// As write current state. For a new session it returns as soon as the dialog is shown,
        /// with _hasUnsavedChanges still set.
        /// </summary>
        private void SaveSession()
        {
            // Save current strategies to session
            SaveStrategiesToSession();
            SaveWindowSettings();

            if (Session.IsNew)
            {
                // For new sessions, show Save As dialog (non-blocking)
                ShowSaveAsDialog();
                return; // Exit early, dialog callback will handle the rest
            }

            // Save existing session (synchronous as expected by caller)
            StrategySessionManager.Instance.SaveSession(Session);
            _hasUnsavedChanges = false;
            UpdateWindowTitle();
            
            // Notify SessionWindowManager that session was saved (for File > Save command updates)
            SessionWindowManager.Instance.NotifySessionSaved(Session.SessionId, Session.FilePath);
        }

        /// <summary>
        /// The dialog is modeless, and WPF refuses DialogResult on a window not shown with
        /// ShowDialog, so CustomDialogResult carries the outcome. No owner and ShowActivated false
        /// keep it independent of this window and stop it taking focus.
        /// </summary>
        private void ShowSaveAsDialog()
        {
            // Create non-blocking save dialog
            var saveDialog = new SaveSessionDialog(Session.Name);
            
            // Show dialog without blocking parent window
            saveDialog.Owner = null; // No parent ownership
            saveDialog.ShowInTaskbar = true; // Allow independent interaction
            saveDialog.ShowActivated = false; // Don't steal focus
            saveDialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            
            // Show as modeless dialog
            saveDialog.Show();
            
            // Handle dialog closing via event
            saveDialog.Closed += (s, args) =>
            {
                // Cancelling leaves the session new and unsaved, with _hasUnsavedChanges still
                // set.
                if (saveDialog.CustomDialogResult == true)
                {
                    ProcessSaveSessionDialog(saveDialog.SessionName);
                }
                // If dialog was canceled, do nothing
            };
        }
        
        /// <summary>
        /// Runs from the dialog's Closed handler. Auto-save starts here because SetupAutoSave
        /// refuses a session without a file path, which this session gains through SaveSessionAs.
        /// </summary>
        private void ProcessSaveSessionDialog(string sessionName)
        {
            try
            {
                // Save with new name and location
                StrategySessionManager.Instance.SaveSessionAs(Session, sessionName);
                _hasUnsavedChanges = false;
                UpdateWindowTitle();
                
                // Notify SessionWindowManager that session was saved (for File > Save command updates)
                SessionWindowManager.Instance.NotifySessionSaved(Session.SessionId, Session.FilePath);
                
                // Now that session has a file path, start auto-save timer
                SetupAutoSave();

                // Verify the save worked
                if (!string.IsNullOrEmpty(Session.FilePath) && System.IO.File.Exists(Session.FilePath))
                {
                    MessageBox.Show($"Session saved successfully!\nFile: {System.IO.Path.GetFileName(Session.FilePath)}", "Save Complete",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Session save completed, but file verification failed.", "Save Warning",
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save session: {ex.Message}", "Save Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void NewSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var newWindow = SessionWindowManager.Instance.OpenNewSession();
                newWindow.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating new session: {ex.Message}", "New Session Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OpenSession_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openDialog = new OpenFileDialog
                {
                    Title = "Open Strategy Session",
                    Filter = "Strategy Session Files (*.json)|*.json|All Files (*.*)|*.*",
                    InitialDirectory = StrategySessionManager.SessionsFolder
                };

                if (openDialog.ShowDialog() == true)
                {
                    // Check if this session file is already open
                    if (SessionWindowManager.Instance.IsSessionFileOpen(openDialog.FileName))
                    {
                        MessageBox.Show("This session file is already open.", "Session Already Open",
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var openWindow = SessionWindowManager.Instance.OpenExistingSession(openDialog.FileName);
                    openWindow?.Show();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening session: {ex.Message}", "Open Session Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowOpenSessions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var openSessions = SessionWindowManager.Instance.GetOpenSessions();
                var stats = SessionWindowManager.Instance.GetStatistics();
                
                var message = $"Open Sessions ({openSessions.Count}):\n\n";
                foreach (var session in openSessions)
                {
                    message += $" {session.DisplayName} [{session.ShortSessionId}]\n";
                    message += $"  Strategies: {session.StrategyCount}\n";
                    if (!string.IsNullOrEmpty(session.FilePath))
                    {
                        message += $"  File: {System.IO.Path.GetFileName(session.FilePath)}\n";
                    }
                    message += $"  Created: {session.Created:yyyy-MM-dd HH:mm}\n\n";
                }
                
                message += "Statistics:\n";
                message += $"Total Sessions: {stats.TotalOpenSessions}\n";
                message += $"New Sessions: {stats.NewSessionsCount}\n";
                message += $"Saved Sessions: {stats.SavedSessionsCount}\n";
                message += $"Total Strategies: {stats.TotalStrategies}";
                
                MessageBox.Show(message, "Open Sessions", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error getting session information: {ex.Message}", "Session Info Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion

        #region Modified strategy management methods

        private void MarkSessionModified()
        {
            _hasUnsavedChanges = true;
            UpdateWindowTitle();
        }
        
        private void MarkSessionModifiedNew()
        {
            // Ignores calls once closing has begun, so handlers finishing during close do not
            // re-mark the session.
            if (_isClosing) return;
            _hasUnsavedChanges = true;
            UpdateWindowTitle();
        }

        #endregion

        #region Resource Cleanup
        
        /// <summary>
        /// Tears down everything this window registered for its session, and the body runs to
        /// completion at most once: _resourcesCleaned is set only after every step, so an exception
        /// partway leaves it false and a later call starts over. Timers and the signal subscription
        /// go first so no tick or signal lands on services being removed. Backtest windows are
        /// closed from a copy because each Closed handler removes itself from _openBacktestWindows.
        /// </summary>
        private void PerformSessionCleanup()
        {
            if (_resourcesCleaned) return;
            
            try
            {
                // Stop all timer subscriptions and cleanup services
                StopDataUpdates();
                StrategyProcessor.Instance.SignalGenerated -= OnStrategySignalGenerated_Direct;

                // Cleanup OrderPipelineService resources
                if (_orderPipeline != null)
                {
                    // Session orders are cleared while the pipeline is still usable, then it is
                    // disposed and nulled; ToggleOrderPipeline and IsOrderPipelineEnabled treat
                    // null as off.
                    _orderPipeline.ClearSession(Session.SessionId);
                    _orderPipeline.Dispose();
                    _orderPipeline = null;
                }
                
                // Cleanup global services for this session
                SymbolDataManager.Instance.UnsubscribeAllStrategiesForSession(Session.SessionId);
                StrategyDataBridge.Instance.UnregisterAllSymbolsForSession(Session.SessionId);
                StrategyDataTimer.Instance.UnregisterAllSymbolsForSession(Session.SessionId);
                StrategyProcessor.Instance.RemoveAllStrategiesForSession(Session.SessionId);
                RuntimeStrategyRegistry.Instance.RemoveAllStrategiesForSession(Session.SessionId);
                
                // Close any backtest windows
                foreach (var window in _openBacktestWindows.ToList())
                {
                    try
                    {
                        window.Close();
                    }
                    catch (Exception ex)
                    {
                    }
                }
                
                _resourcesCleaned = true;
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Rebuilds Strategies from this session's registry entries, reusing existing view models
        /// by id so their Configuration and state carry over. Rows whose strategy left the registry
        /// are dropped. A new view model gets no Configuration, so RouteSignalToBroker skips it and
        /// SaveStrategiesToSession builds its configuration from the runtime strategy.
        /// </summary>
        private void LoadActiveStrategies()
        {
            // Only load strategies from this session
            var strategies = RuntimeStrategyRegistry.Instance.GetAllStrategies(Session.SessionId);
            
            // Update existing ViewModels instead of recreating them
            var existingViewModels = new Dictionary<Guid, StrategyViewModel>();
            foreach (var vm in Strategies)
            {
                existingViewModels[vm.Id] = vm;
            }
            
            var newViewModels = new ObservableCollection<StrategyViewModel>();
            foreach (var strategy in strategies)
            {
                if (existingViewModels.TryGetValue(strategy.Id, out var existingVM))
                {
                    // Update existing ViewModel with new strategy data
                    existingVM.UpdateStrategy(strategy);
                    newViewModels.Add(existingVM);
                }
                else
                {
                    // Create new ViewModel for new strategy
                    var newVM = new StrategyViewModel(strategy, Session.SessionId);
                    newViewModels.Add(newVM);
                }
            }
            Strategies = newViewModels;
        }

        private async void AddStrategy_Click_Prev(object sender, RoutedEventArgs e)
        {
            try
            {
                // First select symbol and data source
                var symbolInfo = StrategySymbolSelector.SelectSymbolForStrategy(this, "");
                if (symbolInfo == null) return;

                // Then select strategy
                var strategySelector = new StrategyCardSelector();
                if (strategySelector.ShowDialog() != true) return;

                var backtestDef = strategySelector.SelectedStrategy;

                // Get parameters - use SimpleStrategyInputWindow for cleaner numeric inputs
                var inputWindow = new SimpleStrategyInputWindow(backtestDef);
                inputWindow.Owner = this;
                if (inputWindow.ShowDialog() == true)
                {
                    try
                    {
                        // Create new strategy in this session
                        var strategyConfig = new StrategyConfiguration
                        {
                            SessionId = Session.SessionId,
                            Name = backtestDef.DisplayName,
                            Symbol = symbolInfo.Symbol,
                            CompressionMinutes = symbolInfo.CompressionMinutes,
                            DataSource = symbolInfo.DataSource,
                            Parameters = new Dictionary<string, object>(inputWindow.Parameters),
                            StrategyKey = backtestDef.StrategyKey,
                            StrategyType = backtestDef.StrategyType,
                            IsActive = true,
                            LookbackBars = 1000
                        };
                        
                        // Convert to runtime strategy and register
                        var strategy = strategyConfig.ToStrategy();
                        var registeredStrategy = RuntimeStrategyRegistry.Instance.RegisterStrategy(
                            strategy.Name,
                            strategy.GetSymbol(),
                            strategy.GetCompressionMinutes(),
                            strategy.GetDataSource(),
                            Session.SessionId
                        );
                        
                        // Copy over parameters and initialize state
                        registeredStrategy.Parameters = new Dictionary<string, object>(strategy.Parameters);
                        
                        // Initialize strategy state in processor with current position
                        StrategyProcessor.Instance.InitializeStrategy(registeredStrategy.Id, Session.SessionId);
                        if (registeredStrategy.CurrentPosition != null)
                        {
                            StrategyProcessor.Instance.SetCurrentPosition(registeredStrategy.Id, registeredStrategy.CurrentPosition);
                        }

                        // Subscribe and load data
                        SymbolDataManager.Instance.SubscribeStrategy(
                            registeredStrategy.Id,
                            registeredStrategy.GetSymbol(),
                            registeredStrategy.GetCompressionMinutes(),
                            Session.SessionId);
                        
                        await LoadInitialDataIntoFeed(registeredStrategy.GetSymbol(), registeredStrategy.GetCompressionMinutes());
                        
                        // Register with StrategyDataBridge for efficient data propagation
                        StrategyDataBridge.Instance.RegisterStrategySymbol(
                            registeredStrategy.GetSymbol(), 
                            registeredStrategy.GetCompressionMinutes(), 
                            strategyConfig.LookbackBars,
                            registeredStrategy.GetDataSource(),
                            Session.SessionId);

                        // Create ViewModel with session context
                        var newViewModel = new StrategyViewModel(registeredStrategy, Session.SessionId);
                        newViewModel.Configuration = strategyConfig; // Set configuration reference
                        
                        // Update configuration ID to match the runtime strategy ID
                        strategyConfig.Id = registeredStrategy.Id;
                        
                        // Register with broker router
                        RegisterStrategyWithBroker(strategyConfig);
                        
                        Strategies.Add(newViewModel);

                        if (Strategies.Count == 1)
                        {
                            StartDataUpdates();
                        }
                        newViewModel.RefreshStatus();
                        
                        // Schedule a background refresh to catch LTP when it becomes available
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            newViewModel.RefreshStatus();
                            newViewModel.RefreshProperties();
                        }), System.Windows.Threading.DispatcherPriority.Background);
                        
                        // Also schedule a refresh after a short delay to catch initial data
                        var feedDictionary = SymbolDataManager.Instance.GetStrategySubscription(registeredStrategy.Id);
                        if (feedDictionary != null) // Check if subscription exists
                        {
                            var timer = new System.Windows.Threading.DispatcherTimer();
                            timer.Interval = TimeSpan.FromSeconds(1);
                            timer.Tick += (s, args) =>
                            {
                                timer.Stop();
                                newViewModel.RefreshStatus();
                                newViewModel.RefreshProperties();
                                
                                // If still no LTP, try one more time
                                if (newViewModel.LastTradedPrice == "N/A")
                                {
                                    var retryTimer = new System.Windows.Threading.DispatcherTimer();
                                    retryTimer.Interval = TimeSpan.FromSeconds(3);
                                    retryTimer.Tick += (s2, e2) =>
                                    {
                                        retryTimer.Stop();
                                        newViewModel.RefreshStatus();
                                        newViewModel.RefreshProperties();
                                    };
                                    retryTimer.Start();
                                }
                            };
                            timer.Start();
                        }

                        MarkSessionModified();

                        MessageBox.Show($"Strategy '{registeredStrategy.Name}' added for {symbolInfo.DisplayName}\nLookback bars: {strategyConfig.LookbackBars}",
                                        "Strategy Added", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error creating strategy: {ex.Message}", "Error",
                                        MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error in Add Strategy: {ex.Message}", "Add Strategy Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
            
            // Mark session as modified when adding strategy
            MarkSessionModifiedNew();
        }




        #endregion

        #region Strategy Management (Modified for Sessions)


        /// <summary>
        /// Four modeless steps chained through callbacks: symbol selector, strategy card selector,
        /// parameter window, then ProcessStrategySelection. Closing any step without a positive
        /// CustomDialogResult ends the chain silently. The try covers only opening the first step;
        /// ProcessStrategySelection catches its own errors.
        /// </summary>
        private void AddStrategy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // First select symbol and data source (non-blocking)
                StrategySymbolSelector.SelectSymbolForStrategy(this, symbolInfo =>
                {
                    if (symbolInfo == null) return;
                    
                    // Then select strategy (non-blocking)
                    var strategySelector = new StrategyCardSelector();
                    strategySelector.Owner = null; // No parent ownership
                    strategySelector.ShowInTaskbar = true; // Allow independent interaction
                    strategySelector.ShowActivated = false; // Don't steal focus
                    strategySelector.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    strategySelector.Show();
                    
                    strategySelector.Closed += (s, args) =>
                    {
                        if (strategySelector.CustomDialogResult == true)
                        {
                            var backtestDef = strategySelector.SelectedStrategy;

                            // Get parameters (non-blocking)
                            // Use SimpleStrategyInputWindow for cleaner numeric inputs
                            var inputWindow = new SimpleStrategyInputWindow(backtestDef);
                            inputWindow.Owner = null; // No parent ownership
                            inputWindow.ShowInTaskbar = true; // Allow independent interaction
                            inputWindow.ShowActivated = false; // Don't steal focus
                            inputWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                            inputWindow.Show();

                            // An async void lambda: the strategy is created after the parameter
                            // window has closed, and errors are handled inside
                            // ProcessStrategySelection.
                            inputWindow.Closed += async (s2, args2) =>
                            {
                                if (inputWindow.CustomDialogResult == true)
                                {
                                    await ProcessStrategySelection(symbolInfo, backtestDef, inputWindow.Parameters);
                                }
                            };
                        }
                    };
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error adding strategy: {ex.Message}", "Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        /// <summary>
        /// Creates a strategy for this session with LookbackBars fixed at 1000 and IsActive true,
        /// registers it in the same order as a loaded one, adds its row, then registers it with the
        /// broker. Saved entry filters for its strategy key are applied first.
        /// </summary>
        private async Task ProcessStrategySelection(StrategySymbolInfo symbolInfo, StrategyDefinition backtestDef, Dictionary<string, object> parameters)
        {
            try
            {
                // Create new strategy configuration in this session
                var strategyConfig = new StrategyConfiguration
                {
                    SessionId = Session.SessionId,
                    Name = backtestDef.DisplayName,
                    Symbol = symbolInfo.Symbol,
                    CompressionMinutes = symbolInfo.CompressionMinutes,
                    DataSource = symbolInfo.DataSource,
                    Parameters = new Dictionary<string, object>(parameters),
                    StrategyKey = backtestDef.StrategyKey,
                    StrategyType = backtestDef.StrategyType,
                    IsActive = true,
                    LookbackBars = 1000
                };

                // Load saved filters for this strategy
                var savedFilters = BrivaNex.Views.EntryFiltersDialog.GetSavedFilters(backtestDef.StrategyKey);
                // Item1 holds the long filters and Item2 the short ones; with none saved the
                // configuration keeps its defaults.
                if (savedFilters.HasValue)
                {
                    strategyConfig.LongFilters = savedFilters.Value.Item1;
                    strategyConfig.ShortFilters = savedFilters.Value.Item2;
                }

                // Convert to runtime strategy and register
                var strategy = strategyConfig.ToStrategy();
                var registeredStrategy = RuntimeStrategyRegistry.Instance.RegisterStrategy(
                    strategy.Name,
                    strategy.GetSymbol(),
                    strategy.GetCompressionMinutes(),
                    strategy.GetDataSource(),
                    Session.SessionId
                );
                
                // Copy over parameters and initialize state
                registeredStrategy.Parameters = new Dictionary<string, object>(strategy.Parameters);
                
                // Initialize strategy state in processor with current position
                StrategyProcessor.Instance.InitializeStrategy(registeredStrategy.Id, Session.SessionId);
                if (registeredStrategy.CurrentPosition != null)
                {
                    StrategyProcessor.Instance.SetCurrentPosition(registeredStrategy.Id, registeredStrategy.CurrentPosition);
                }

                // Subscribe and load data - both include session context
                SymbolDataManager.Instance.SubscribeStrategy(
                    registeredStrategy.Id, 
                    registeredStrategy.GetSymbol(), 
                    registeredStrategy.GetCompressionMinutes(), 
                    Session.SessionId);
                
                await LoadInitialDataIntoFeed(registeredStrategy.GetSymbol(), registeredStrategy.GetCompressionMinutes());
                
                // Register with StrategyDataBridge for efficient data propagation
                StrategyDataBridge.Instance.RegisterStrategySymbol(
                    registeredStrategy.GetSymbol(), 
                    registeredStrategy.GetCompressionMinutes(), 
                    strategyConfig.LookbackBars,
                    registeredStrategy.GetDataSource(),
                    Session.SessionId);

                // Create ViewModel with session context
                var newViewModel = new StrategyViewModel(registeredStrategy, Session.SessionId);
                newViewModel.Configuration = strategyConfig; // Set configuration reference
                
                // Update configuration ID to match the runtime strategy ID
                strategyConfig.Id = registeredStrategy.Id;
                
                // The row goes in before broker registration; RouteSignalToBroker finds the
                // configuration through this row.
                Strategies.Add(newViewModel);
                
                // Register with broker router
                RegisterStrategyWithBroker(strategyConfig);

                // A session that opened empty ran StartDataUpdates with only the UI timer, so the
                // first added strategy is what subscribes to the shared data timer.
                if (Strategies.Count == 1)
                {
                    StartDataUpdates();
                }
                newViewModel.RefreshStatus();
                
                // Schedule a background refresh to catch LTP when it becomes available
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    newViewModel.RefreshStatus();
                    newViewModel.RefreshProperties();
                }), System.Windows.Threading.DispatcherPriority.Background);
                
                // Also schedule a refresh after a short delay to catch initial data
                var feedDictionary = SymbolDataManager.Instance.GetStrategySubscription(registeredStrategy.Id);
                // Refreshes run at once, at Background priority, 1 second later and, if
                // LastTradedPrice still reads "N/A", 3 seconds after that, 4 seconds in all.
                // Without a subscription no timed refresh is set up.
                if (feedDictionary != null) // Check if subscription exists
                {
                    var timer = new System.Windows.Threading.DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(1);
                    timer.Tick += (s, e) =>
                    {
                        timer.Stop();
                        newViewModel.RefreshStatus();
                        newViewModel.RefreshProperties();
                        
                        // If still no LTP, try one more time
                        if (newViewModel.LastTradedPrice == "N/A")
                        {
                            var retryTimer = new System.Windows.Threading.DispatcherTimer();
                            retryTimer.Interval = TimeSpan.FromSeconds(3);
                            retryTimer.Tick += (s2, e2) =>
                            {
                                retryTimer.Stop();
                                newViewModel.RefreshStatus();
                                newViewModel.RefreshProperties();
                            };
                            retryTimer.Start();
                        }
                    };
                    timer.Start();
                }
                                   
                MarkSessionModified();
                
                MessageBox.Show($"Strategy '{registeredStrategy.Name}' added for {symbolInfo.DisplayName}\nLookback bars: {strategyConfig.LookbackBars}", 
                                "Strategy Added", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error creating strategy: {ex.Message}", "Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the StrategyDataTimer refresh cycle, subscribes to its events
        /// and starts the UI refresh timer.
        /// </summary>
        private void StartDataUpdates()
        {
            try
            {
                // With no strategies only the UI timer starts; the data timer events are
                // subscribed when the first strategy is added. The shared StrategyDataTimer
                // started below is never stopped by this window.
                if (Strategies.Count == 0)
                {
                    StartUIRefreshTimer();
                    return;
                }

                var uniqueSymbols = Strategies.Select(s => s.Symbol).Distinct().ToList();

                // Diagnostic: Check timer state before starting
                StrategyDataTimer.Instance.DiagnosticCheckTimerState();

                // Start the data refresh cycle
                StrategyDataTimer.Instance.StartDataRefreshCycle();

                // Diagnostic: Check timer state after starting
                StrategyDataTimer.Instance.DiagnosticCheckTimerState();

                // Subscribe to timer events for UI updates. Each handler is removed first, so a
                // second start keeps one set and StopDataUpdates removes them all.
                StrategyDataTimer.Instance.DataRefreshStarted -= OnDataRefreshStarted;
                StrategyDataTimer.Instance.DataRefreshCompleted -= OnDataRefreshCompleted;
                StrategyDataTimer.Instance.TimerStatusChanged -= OnTimerStatusChanged;
                StrategyDataTimer.Instance.DataRefreshStarted += OnDataRefreshStarted;
                StrategyDataTimer.Instance.DataRefreshCompleted += OnDataRefreshCompleted;
                StrategyDataTimer.Instance.TimerStatusChanged += OnTimerStatusChanged;

                // Always start UI refresh timer (not dependent on data updates)
                StartUIRefreshTimer();
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Check if there are any open ChartWindows for our monitored symbols
        /// </summary>
        private bool HasActiveChartsForSymbols()
        {
            try
            {
                // Get all monitored symbols
                var monitoredSymbols = Strategies
                    .Select(s => s.Symbol)
                    .Distinct()
                    .ToList();

                if (monitoredSymbols.Count == 0)
                {
                    return false;
                }

                // Check if any ChartWindow is open for these symbols
                foreach (Window window in Application.Current.Windows)
                {
                    if (window is ChartWindow chartWindow)
                    {
                        var windowSymbol = chartWindow.CurrentSymbol;
                        // The symbol match is exact and case-sensitive; any exception in this
                        // method reads as no open chart.
                        if (!string.IsNullOrEmpty(windowSymbol) && 
                            monitoredSymbols.Contains(windowSymbol))
                        {
                            return true;
                        }
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }
        
        /// <summary>
        /// Start efficient symbol-specific polling to reduce overall system load
        /// </summary>
        private void StartEfficientSymbolPolling()
        {
            // Stops any earlier polling timer first, so repeated calls keep one running.
            try
            {
                // Stop any existing polling
                _efficientPollingTimer?.Stop();
                
                // Create new polling timer - only for monitoring symbols
                _efficientPollingTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(10) // Poll every 10 seconds for speed
                };
                
                // DispatcherTimer does not wait for an async handler, so a poll that takes longer
                // than 10 seconds overlaps the next tick.
                _efficientPollingTimer.Tick += async (sender, args) =>
                {
                    try
                    {
                        await EfficientPollCheck();
                    }
                    catch (Exception ex)
                    {
                    }
                };
                
                _efficientPollingTimer.Start();
                
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Efficient polling check - runs at 5-minute marks before :30s and polls each strategy symbol
        /// </summary>
        private async Task EfficientPollCheck()
        {
            try
            {
              
                // Check if we're at a good time to poll (5-minute intervals before :30s)
                var poll_now = DateTime.Now;
                var minutesInCycle = 5;
                // Polling acts only in the first 30 seconds of minutes divisible by 5, e.g.
                // 10:05:00 to 10:05:29. With the 10-second timer about three ticks land in each
                // such window, so each symbol is fetched about three times per mark; the bar-time
                // check in PollSymbol keeps the repeats from adding the same bar.
                var isAt5MinMark = (poll_now.Minute % minutesInCycle == 0);
                var isBeforePoll = poll_now.Second < 30; // Before :30
                if (!isAt5MinMark || !isBeforePoll)
                {
                    return;
                }
                
                // Get unique symbols from active strategies
                var uniqueSymbols = Strategies
                    .Select(s => s.Symbol)
                    .Distinct()
                    .ToList();
                
                // Compressions are gathered across all strategies, so every polled symbol updates
                // a feed for each compression in use, not only its own. Strategies absent from the
                // registry give 0 and are dropped.
                var usedCompressions = Strategies
                    .Select(s => RuntimeStrategyRegistry.Instance.GetStrategy(s.Id)?.GetCompressionMinutes() ?? 0)
                    .Where(c => c > 0)
                    .Distinct()
                    .ToList();
                
                // Poll each symbol for new data and update relevant compressions
                foreach (var symbol in uniqueSymbols)
                {
                    await PollSymbol(symbol, usedCompressions);
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Poll a specific symbol for new data and update relevant compressions
        /// </summary>
        private async Task PollSymbol(string symbol, List<int> usedCompressions)
        {
            // Fetches the latest 50 bars and adds only the newest one to the base feed,
            // compression 0. It is added only when its time is later than the last one recorded
            // for the symbol: an equal time is skipped even if its prices changed, and when
            // several new bars arrived between polls only the last is added here.
            try
            {
                // Web5m API provides 1-minute data
                var webData = await Web5mMasterDataService.Instance.GetLatestBarsAsync(symbol, 50, "5");

                if (webData != null && webData.Count > 0)
                {
                    // Convert to MarketData format (1-minute data)
                    var freshData1Min = Web5mDataConverter.ConvertToMarketData(webData, symbol);
                    
                    if (freshData1Min != null && freshData1Min.Count > 0)
                    {
                        // Get the latest 1-minute bar
                        var latest1MinBar = freshData1Min.OrderBy(b => b.DateTime).LastOrDefault();
                        if (latest1MinBar != null)
                        {
                            // _lastWebDataUpdate is static, so the record is shared by every
                            // window of this type in the process: once one window adds a bar,
                            // another window polling the same symbol skips it. The "_0" suffix
                            // ties the entry to the base feed.
                            var symbolKey = symbol + "_0"; // Track 1-min data using _0 suffix
                            DateTime? lastTime;
                            lock (_pollingLock)
                            {
                                lastTime = _lastWebDataUpdate.ContainsKey(symbolKey) ? _lastWebDataUpdate[symbolKey] : null;
                            }
                            
                             // Check if this is new 1-minute data
                            if (!lastTime.HasValue || latest1MinBar.DateTime > lastTime.Value)
                            {
                                // Add the 1-minute bar to SymbolDataManager
                                SymbolDataManager.Instance.AddMarketData(symbol, 0, latest1MinBar);
                                
                                // Update cache
                                lock (_pollingLock)
                                {
                                    _lastWebDataUpdate[symbolKey] = latest1MinBar.DateTime;
                                }
                                
                                // Now update compression feeds (5-minute, 30-minute, etc.)
                                foreach (var compression in usedCompressions)
                                {
                                    // Get recent 1-minute data to compress
                                    var minuteData = SymbolDataManager.Instance.GetHistoricalData(symbol, 0, 50);
                                    
                                    if (minuteData != null && minuteData.Count > 0)
                                    {
                                        // Use DataCompressor to compress 1-minute data to target compression
                                        var dataCompressor = new BrivaNex.Helpers.DataCompressor();
                                        // Each compressed bar is rebuilt from the last 50 base
                                        // bars, between the dates of the oldest and newest of them
                                        // and within the ChartDisplayConfig session hours; only
                                        // the latest resulting bar is pushed to the compressed
                                        // feed.
                                        var startDate = minuteData.Min(d => d.DateTime).Date;
                                        var endDate = minuteData.Max(d => d.DateTime).Date;
                                        var startTime = ChartDisplayConfig.StartTime;
                                        var endTime = ChartDisplayConfig.LastTime;
                                        
                                        var compressedData = dataCompressor.CompressData(minuteData, startDate, endDate, 
                                            startTime, endTime, compression);
                                        
                                        if (compressedData != null && compressedData.Count > 0)
                                        {
                                            // Add latest compressed bar to SymbolDataManager
                                            var latestCompressedBar = compressedData.OrderBy(b => b.DateTime).LastOrDefault();
                                            if (latestCompressedBar != null)
                                            {
                                                SymbolDataManager.Instance.AddMarketData(symbol, compression, latestCompressedBar);
                                            }
                                        }
                                    }
                                }
                                
                                // Trigger strategy recalculation for all strategies using this symbol
                                await RecalculateStrategiesForSymbol(symbol);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Stop efficient polling
        /// </summary>
        private void StopEfficientPolling()
        {
            _efficientPollingTimer?.Stop();
            _efficientPollingTimer = null;
        }

        /// <summary>
        /// Sorts by time and keeps the first bar of each timestamp. OrderBy is stable, so among
        /// equal times the one earlier in the input wins: [09:15 A, 09:20, 09:15 B] becomes [09:15
        /// A, 09:20]. Null or empty input is returned as given; otherwise the result is a new list.
        /// </summary>
        internal static List<MarketData> DeduplicateAndSortData(List<MarketData> data, string context, string symbol, int compression)
        {
            if (data == null || data.Count == 0)
                return data;

            var originalCount = data.Count;

            var result = data
                .OrderBy(d => d.DateTime)
                .GroupBy(d => d.DateTime)
                .Select(g => g.First())
                .ToList();

            var dedupedCount = result.Count;

            return result;
        }

        /// <summary>
        /// Reruns the backtest for every row on the symbol with up to 1000 bars of its own
        /// compression, needing at least 50. Rows are handled one at a time and each RefreshStatus
        /// is awaited on the UI thread. Signals are replaced only when the run produced trades, so
        /// a run with none keeps the previous signals.
        /// </summary>
        private async Task RecalculateStrategiesForSymbol(string symbol)
        {
            try
            {
                    var strategiesForSymbol = Strategies
                        .Where(s => s.Symbol == symbol)
                        .ToList();
                    
                    if (!strategiesForSymbol.Any()) 
                    {
                        return;
                    }
                    
                
                    foreach (var strategyViewModel in strategiesForSymbol)
                    {
                        try
                        {
                            // Get strategy details
                            var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyViewModel.Id, Session.SessionId);
                            if (strategy == null) continue;
                            
                            // Get strategy definition
                            if (!strategy.Parameters.TryGetValue("StrategyKey", out var keyObj) || !(keyObj is string strategyKey)) continue;
                            var strategyDef = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.StrategyKey == strategyKey);
                            if (strategyDef == null) continue;
                            
                            // Get compressed data from runtime feed (current/updated data)
                            var compressionMinutes = strategy.GetCompressionMinutes();
                            var compressedData = SymbolDataManager.Instance.GetHistoricalData(symbol, compressionMinutes, 1000);
                            if (compressedData == null || compressedData.Count < 50)
                            {
                                continue;
                            }

                            // Gives the engine one bar per timestamp in time order.
                            compressedData = DeduplicateAndSortData(compressedData, "RecalculateStrategies", symbol, compressionMinutes);
                            
                            // Use backtest engine to recalculate signals
                            var baseParams = new Dictionary<string, object>();
                            foreach (var param in strategy.Parameters)
                            {
                                if (param.Key != "StrategyKey" && param.Key != "StrategyType" && 
                                    param.Key != "Symbol" && param.Key != "CompressionMinutes" && 
                                    param.Key != "DataSource" && param.Key != "LookbackBars" &&
                                    param.Key != "StartTime" && param.Key != "EndTime")
                                {
                                    baseParams[param.Key] = param.Value;
                                }
                            }
                            
                            var backtestStrategy = StrategyFactory.CreateStrategy(strategyDef, baseParams);
                            if (backtestStrategy == null)
                            {
                                continue;
                            }
                            
                            var engine = new BacktestEngine(backtestStrategy, compressedData, false);
                            engine.Run();
                            
                            var trades = engine.Trades;
                            
                            if (trades != null && trades.Count > 0)
                            {
                                var signals = StrategyBridge.ConvertBacktestTradesToSignals(trades);
                                strategy.Signals = signals;
                            }
                            
                            // Update UI on UI thread
                            await Dispatcher.InvokeAsync(() =>
                            {
                                strategyViewModel.RefreshStatus();
                            });
                        }
                        catch (Exception ex)
                        {
                        }
                    }
            }
            catch (Exception ex)
            {
            }
        }

        private void StartUIRefreshTimer()
        {
            // Replacing stops the old timer first, so repeated calls keep a single one ticking.
            try
            {
                
                // Stop any existing UI refresh timer
                _uiRefreshTimer?.Stop();
                
                // Create new UI refresh timer - refresh every 3 seconds for better UI status updates
                _uiRefreshTimer = new DispatcherTimer();
                _uiRefreshTimer.Interval = TimeSpan.FromSeconds(3); // More frequent updates for better UI responsiveness
                _uiRefreshTimer.Tick += UIRefreshTimer_Tick;
                _uiRefreshTimer.Start();
                
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Only display properties refresh here; status is recalculated by OnDataRefreshCompleted,
        /// signal events and the refresh buttons.
        /// </summary>
        private void UIRefreshTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Refresh current bar info in UI without triggering data feeds
                foreach (var strategy in Strategies)
                {
                    // Get current bar for timestamp info (but don't trigger data feeds)
                    var strategyInfo = RuntimeStrategyRegistry.Instance.GetStrategy(strategy.Id);
                    var compressionForStatus = strategyInfo?.GetCompressionMinutes() ?? 0;
                    var currentBar = SymbolDataManager.Instance.GetCurrentBar(strategy.Symbol, compressionForStatus);
                    if (currentBar != null)
                    {
                        // Only refresh display properties (timestamp, LTP) without recalculating status
                        // Status only changes on new bars, not UI refresh timer ticks
                        strategy.RefreshProperties();
                    }
                    else
                    {
                        // Still refresh display properties to show "No Data" status
                        strategy.RefreshProperties();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Fills the base feed (compression 0) with up to 6000 bars from the web service and, for
        /// compression above 0, a compressed feed built from them. Does nothing when the requested
        /// feed already has a current bar, since SymbolDataManager is shared by every strategy and
        /// session. On failure the feeds stay as they were.
        /// </summary>
        private async Task LoadInitialDataIntoFeed(string symbol, int compressionMinutes)
        {
            try
            {
                // Check if we already have data for this symbol
                var existingBar = SymbolDataManager.Instance.GetCurrentBar(symbol, compressionMinutes);
                if (existingBar != null)
                {
                    return;
                }

                // Always get 1-minute data from Web API - no source selection
                var webData = await Web5mMasterDataService.Instance.GetLatestBarsAsync(symbol, 6000, "5"); // Initial 6000 bars
                if (webData != null && webData.Count > 0)
                {
                    // Convert to MarketData format (1-minute data)
                    var freshData1Min = Web5mDataConverter.ConvertToMarketData(webData, symbol);
                    if (freshData1Min != null && freshData1Min.Count > 0)
                    {
                        // Always feed 1-minute data first (most granular)
                        SymbolDataManager.Instance.AddMarketDataBulk(symbol, 0, freshData1Min);

                        // Get the latest bar for timestamp tracking
                        var latestBar1Min = freshData1Min.OrderBy(b => b.DateTime).LastOrDefault();
                        
                        // Then create compressed feed for requested compression
                        if (compressionMinutes > 0)
                        {
                            // Compression uses the full date span of the fetched bars and the
                            // ChartDisplayConfig session hours.
                            try
                            {
                                var dataCompressor = new BrivaNex.Helpers.DataCompressor();
                                var startDate = freshData1Min.Min(d => d.DateTime).Date;
                                var endDate = freshData1Min.Max(d => d.DateTime).Date;
                                var startTime = ChartDisplayConfig.StartTime;
                                var lastTime = ChartDisplayConfig.LastTime;

                                // Compress 1-minute data to requested compression
                                var compressedData = dataCompressor.CompressData(freshData1Min, startDate, endDate, startTime, lastTime, compressionMinutes);
                                
                                if (compressedData != null && compressedData.Count > 0)
                                {
                                    // Replace the compressed feed with properly compressed data
                                    SymbolDataManager.Instance.AddMarketDataBulk(symbol, compressionMinutes, compressedData);
                                    
                                    var latestBarCompressed = compressedData.OrderBy(b => b.DateTime).LastOrDefault();
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Leaves the shared StrategyDataTimer running for other windows. Removing handlers that
        /// were never added has no effect, so this also works after StartDataUpdates returned
        /// early.
        /// </summary>
        private void StopDataUpdates()
        {
            try
            {
                // Unsubscribe from timer events
                StrategyDataTimer.Instance.DataRefreshStarted -= OnDataRefreshStarted;
                StrategyDataTimer.Instance.DataRefreshCompleted -= OnDataRefreshCompleted;
                StrategyDataTimer.Instance.TimerStatusChanged -= OnTimerStatusChanged;
                
                
                // Stop Strategy Window's own UI refresh timer
                if (_uiRefreshTimer != null)
                {
                    _uiRefreshTimer.Stop();
                    _uiRefreshTimer.Tick -= UIRefreshTimer_Tick;
                    _uiRefreshTimer = null;
                }
                
                // Stop efficient polling
                StopEfficientPolling();
                
                // Keep centralized timer running for other consumers
            }
            catch (Exception ex)
            {
            }
        }
        
        /// <summary>
        /// Handle data refresh started event
        /// </summary>
        private void OnDataRefreshStarted(object sender, DataRefreshEventArgs e)
        {
            // Minimal UI updates during refresh
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Could show a "Updating..." indicator here if needed
            }));
        }
        
        /// <summary>
        /// Handle data refresh completed event
        /// </summary>
        private void OnDataRefreshCompleted(object sender, DataRefreshEventArgs e)
        {
            // Updates the rows on the UI thread. A row whose strategy is not in the registry looks
            // up its bar at compression 30. A row is recalculated only when its current bar is
            // newer than the one last seen for that strategy, and the first bar seen counts as
            // new. Bars older than 10 minutes leave the row untouched here; the 3-second UI timer
            // still refreshes its display.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Timing info for the completed refresh
                var refreshDuration = e.CompletedTime.HasValue ? 
                    e.CompletedTime.Value.Subtract(e.RefreshTime).TotalSeconds : 0;
                
                // Update all strategies after data refresh
                foreach (var strategy in Strategies)
                {
                    var currentBar1m = SymbolDataManager.Instance.GetCurrentBar(strategy.Symbol, RuntimeStrategyRegistry.Instance.GetStrategy(strategy.Id)?.GetCompressionMinutes() ?? 30);
                    if (currentBar1m != null)
                    {
                        
                        // Only consider bars from the last 10 minutes
                        if ((DateTime.Now - currentBar1m.DateTime).TotalMinutes <= 10)
                        {
                            // Example: last seen 10:15; a refresh still at 10:15 only refreshes
                            // properties, a bar at 10:20 recalculates status and records 10:20.
                            // _lastBarTimes is keyed by strategy id, and entries stay after a
                            // strategy is removed.
                            bool isNewBar = false;
                            if (_lastBarTimes.TryGetValue(strategy.Id, out var lastTime))
                            {
                                if (currentBar1m.DateTime > lastTime)
                                {
                                    // New bar available
                                    isNewBar = true;
                                    _lastBarTimes[strategy.Id] = currentBar1m.DateTime;
                                }
                            }
                            else
                            {
                                // First time tracking this bar
                                _lastBarTimes[strategy.Id] = currentBar1m.DateTime;
                                isNewBar = true;
                            }
                            
                            if (isNewBar)
                            {
                                // New bar arrived - recalculate strategy status (Position, Target, etc.)
                                strategy.RefreshStatus();
                            }
                            else
                            {
                                // No new bar - just refresh properties to update LTP without recalculating status
                                strategy.RefreshProperties();
                            }
                        }
                    }
                }
            }));
        }
        
        /// <summary>
        /// Handle timer status changes
        /// </summary>
        private void OnTimerStatusChanged(object sender, string status)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Could add a status indicator in the UI here if needed
            }));
        }

        #endregion

        #region Toolbar Events
        
        /// <summary>
        /// Refresh button click handler
        /// </summary>
        private void ManualRefresh_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                
                // Trigger manual data refresh
                StrategyDataTimer.Instance.TriggerManualRefresh();
                
                // Force refresh all strategies (explicit call is fine for Force Refresh)
                foreach (var strategy in Strategies)
                {
                    strategy.RefreshStatus();
                }
                
                MessageBox.Show("Manual data refresh triggered.", "Refresh Complete", 
                              MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during manual refresh: {ex.Message}", "Refresh Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        #endregion
        #region Strategy Actions

        private void ViewResults_Click(object sender, RoutedEventArgs e)
        {
            var selectedStrategy = strategiesListView.SelectedItem as StrategyViewModel;
            if (selectedStrategy == null)
            {
                MessageBox.Show("Please select a strategy to view results.", "No Strategy Selected", 
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var selectedIndex = strategiesListView.SelectedIndex;
            var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(selectedStrategy.Id, Session.SessionId);
            if (strategy == null) return;

            try
            {
                // Get the strategy definition
                if (!strategy.Parameters.TryGetValue("StrategyKey", out var keyObjViewResults) || !(keyObjViewResults is string strategyKey))
                {
                    MessageBox.Show("Cannot view results: Strategy key not found", "Error", 
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var strategyDef = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.StrategyKey == strategyKey);
                if (strategyDef == null)
                {
                    MessageBox.Show("Cannot view results: Strategy definition not found", "Error", 
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Get current compressed data (for reuse when the selection matches)
                var currentCompressedData = SymbolDataManager.Instance.GetHistoricalData(
                    strategy.GetSymbol(), 
                    strategy.GetCompressionMinutes(), 
                    1000);

                // Let the user pick symbol, source and range (non-blocking)
                BrivaNex.Models.SymbolSelector.ShowDialogModeless(selection =>
                {
                    if (!selection.Success) return;

                    ProcessViewResults(selectedStrategy, selectedIndex, strategy, strategyDef, currentCompressedData, selection);
                }, strategy.GetSymbol(), strategy.GetDataSource(), strategy.GetCompressionMinutes());
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error running backtest: {ex.Message}", "Backtest Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        
        private async void ProcessViewResults(StrategyViewModel selectedStrategy, int selectedIndex, Strategy strategy, StrategyDefinition strategyDef, List<MarketData> currentCompressedData, SymbolSelectionResult selection)
        {
            try
            {
                var selectedSymbol = selection.SymbolName;
                var selectedSource = selection.Source.ToLower();
                var userWantsCompression = selection.ApplyCompression;
                // Without the compression option the bars keep the source's own interval, e.g. a
                // "web30m" source gives 30 and an end-of-day source -1.
                var selectedCompression = userWantsCompression ? selection.CompressionInterval : GetSourceCompressionMinutes(selectedSource);

                // Check if the selection matches the data already loaded for this strategy
                bool isSameSymbol = selectedSymbol.Equals(strategy.GetSymbol(), StringComparison.OrdinalIgnoreCase);
                bool isSameSource = selectedSource.Equals(strategy.GetDataSource(), StringComparison.OrdinalIgnoreCase);
                bool isSameCompression = selectedCompression == strategy.GetCompressionMinutes();
                bool isSameAsLoaded = isSameSymbol && isSameSource && isSameCompression;

                // Also check if bar count matches loaded data (only for BarCount mode)
                bool requestedExactLoadedBars = false;
                if (selection.LoadingMode == SymbolSelectorWindow.LoadingMode.LastNBars)
                {
                    // A null loaded list gives a null Count, which never equals the requested
                    // count.
                    requestedExactLoadedBars = selection.RequestedBarCount == currentCompressedData?.Count;
                }

                // Reload if user wants a different data range than loaded
                bool needsFreshLoad = selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange ||
                                    !requestedExactLoadedBars;

                List<MarketData> preloadedBars = null;
                bool compressionApplied = false;

                // Loaded data is reused only when symbol, source and compression all match the
                // strategy, the selector is in BarCount mode and the requested count equals the
                // loaded count. Example: with 1000 bars loaded, asking for 1000 reuses them, while
                // asking for 500 or any DateRange loads fresh data.
                if (isSameAsLoaded && currentCompressedData != null && currentCompressedData.Count > 0 && !needsFreshLoad)
                {
                    // Reuse full loaded dataset directly from SymbolDataManager
                    preloadedBars = new List<MarketData>(currentCompressedData);
                    compressionApplied = true; // Data already compressed properly
                }
                else
                {
                    var rawFilePath = DataSourceManager.GetFilePath(selectedSymbol, selectedSource);
                    bool isWebData = WebEODDataConverter.IsWebEODPath(rawFilePath)
                        || Web30mDataConverter.IsWeb30mPath(rawFilePath) || Web5mDataConverter.IsWeb5mPath(rawFilePath);
                    // Web sources have no file on disk, so the existence check applies to file
                    // sources only.
                    if (!isWebData && !System.IO.File.Exists(rawFilePath))
                    {
                        MessageBox.Show($"Data file not found for {selectedSymbol} with source {selectedSource}", "No Data File",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Fetch fresh data from the Web API when a usable range or bar count is given
                    bool fetchFromWeb = isWebData &&
                        ((selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange && selection.StartDate.HasValue && selection.EndDate.HasValue) ||
                         selection.LoadingMode == SymbolSelectorWindow.LoadingMode.LastNBars);

                    if (fetchFromWeb)
                    {
                        try
                        {
                            List<StockDataInfo> webData = null;
                            DateTime apiStartDate;
                            DateTime apiEndDate;

                            if (selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange)
                            {
                                // Use actual date range from selector
                                apiStartDate = selection.StartDate.Value;
                                apiEndDate = selection.EndDate.Value;

                                // Call appropriate API based on source
                                if (Web5mDataConverter.IsWeb5mPath(rawFilePath))
                                {
                                    webData = await Web5mMasterDataService.Instance.GetStockDataAsync(selectedSymbol, apiStartDate, apiEndDate, "5");
                                }
                                else if (Web30mDataConverter.IsWeb30mPath(rawFilePath))
                                {
                                    webData = await Web30mMasterDataService.Instance.GetStockDataAsync(selectedSymbol, apiStartDate, apiEndDate, "30");
                                }
                                else if (WebEODDataConverter.IsWebEODPath(rawFilePath))
                                {
                                    webData = await WebEODMasterDataService.Instance.GetStockDataAsync(selectedSymbol, apiStartDate, apiEndDate, "EOD");
                                }
                            }
                            else
                            {
                                // Bar count: get latest bars
                                int requestedBarCount = selection.RequestedBarCount;
                                if (Web5mDataConverter.IsWeb5mPath(rawFilePath))
                                {
                                    webData = await Web5mMasterDataService.Instance.GetLatestBarsAsync(selectedSymbol, requestedBarCount, "5");
                                }
                                else if (Web30mDataConverter.IsWeb30mPath(rawFilePath))
                                {
                                    webData = await Web30mMasterDataService.Instance.GetLatestBarsAsync(selectedSymbol, requestedBarCount, "30");
                                }
                                else if (WebEODDataConverter.IsWebEODPath(rawFilePath))
                                {
                                    webData = await WebEODMasterDataService.Instance.GetLatestBarsAsync(selectedSymbol, requestedBarCount, "EOD");
                                }

                                // For BarCount requests these dates are provisional; they are
                                // replaced below with the dates of the bars actually received.
                                apiStartDate = DateTime.Now.AddYears(-5);
                                apiEndDate = DateTime.Now;
                            }

                            if (webData != null && webData.Count > 0)
                            {
                                // Convert API data to MarketData format
                                var freshData = new List<MarketData>();
                                int skippedCount = 0;
                                foreach (var stockData in webData)
                                {
                                    // DateTime.TryParse uses the current culture. Timestamps it
                                    // cannot parse are skipped, and the load fails only when none
                                    // of them parse.
                                    if (DateTime.TryParse(stockData.Timestamp, out DateTime barDateTime))
                                    {
                                        freshData.Add(new MarketData
                                        {
                                            DateTime = barDateTime,
                                            Open = stockData.Open,
                                            High = stockData.High,
                                            Low = stockData.Low,
                                            Close = stockData.Close,
                                            Volume = stockData.Volume
                                        });
                                    }
                                    else
                                    {
                                        skippedCount++;
                                    }
                                }

                                if (freshData.Count == 0)
                                {
                                    MessageBox.Show($"Failed to convert any data from Web API. All {webData.Count} timestamps failed to parse.",
                                        "Conversion Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                    return;
                                }

                                // Use the dates actually fetched for bar count requests
                                if (selection.LoadingMode == SymbolSelectorWindow.LoadingMode.LastNBars && freshData.Count > 0)
                                {
                                    // freshData keeps the order the API returned, so these are the
                                    // first and last bars as delivered; the range spans every bar
                                    // only when they come oldest first.
                                    apiStartDate = freshData[0].DateTime.Date;
                                    apiEndDate = freshData[freshData.Count - 1].DateTime.Date;
                                }

                                // Apply compression to fresh data if needed
                                if (userWantsCompression && selectedCompression != GetSourceCompressionMinutes(selectedSource))
                                {
                                    // Compression runs only when the user asked for it and the
                                    // target differs from the source interval; asking for 5 on a
                                    // 5-minute source leaves the bars as delivered.
                                    try
                                    {
                                        // Session hours fall back to "0900" and "1530" when
                                        // ChartDisplayConfig has none, the same defaults
                                        // SaveStrategiesToSession writes.
                                        var sessionStartTime = ChartDisplayConfig.StartTime ?? "0900";
                                        var sessionEndTime = ChartDisplayConfig.LastTime ?? "1530";
                                        var dataCompressor = new BrivaNex.Helpers.DataCompressor();
                                        freshData = dataCompressor.CompressData(freshData, apiStartDate, apiEndDate,
                                            sessionStartTime, sessionEndTime, selectedCompression);

                                        if (freshData.Count == 0)
                                        {
                                            MessageBox.Show("Compression resulted in 0 bars. Check market hours and date range settings.",
                                                          "Compression Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                                            return;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show($"Error during compression: {ex.Message}\n\nCheck debug output for details.",
                                                      "Compression Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                        return;
                                    }
                                }

                                compressionApplied = true;
                                preloadedBars = freshData;
                            }
                            else
                            {
                                // No data returned from API
                                var dateRangeInfo = selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange ?
                                    $"date range {apiStartDate:yyyy-MM-dd} to {apiEndDate:yyyy-MM-dd}" :
                                    $"last {selection.RequestedBarCount} bars";
                                MessageBox.Show($"No data available from Web API for {selectedSymbol} ({dateRangeInfo})",
                                              "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show($"Error fetching data from Web API: {ex.Message}",
                                          "API Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                    }
                    else
                    {
                        // File path - load from file
                        if (userWantsCompression && selectedCompression != GetSourceCompressionMinutes(selectedSource))
                        {
                            // User wants compression - use compression-aware loading
                            int minBarsNeeded = selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange ? 50000 : selection.RequestedBarCount;
                            // DateRange mode has no bar count of its own, so 50000 bars is the
                            // request size; the count is then converted to the number of source
                            // bars to read before compression.
                            int sourceBarsNeeded = StrategyDataBridge.Instance.CalculateSourceBarsNeeded(minBarsNeeded, selectedSource, selectedCompression);
                            preloadedBars = StrategyDataBridge.Instance.LoadLatestBarsFromFile(rawFilePath, selectedCompression, sourceBarsNeeded, selectedSource);
                            compressionApplied = true; // LoadLatestBarsFromFile already applies compression
                        }
                        else
                        {
                            // No compression needed - regular loading
                            int loadCount = selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange ? 50000 : selection.RequestedBarCount;
                            preloadedBars = BrivaNex.Models.MarketDataLoader.ReadMarketData(rawFilePath, loadCount);
                            // In this branch compression was either not requested (true) or
                            // requested at the source's own interval (false); e.g. compression
                            // ticked at 5 on a 5-minute source marks the bars as not compressed.
                            compressionApplied = !userWantsCompression;
                        }
                    }
                }

                if (preloadedBars == null || preloadedBars.Count == 0)
                {
                    MessageBox.Show($"No historical data available for {selectedSymbol} from {selectedSource}",
                                  "No Data", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Final deduplication safety check
                preloadedBars = DeduplicateAndSortData(preloadedBars, "ProcessViewResults", selectedSymbol, selectedCompression);

                // Open backtest window with parameters preserved
                var backtestManager = new BacktestManager();

                // The backtest receives strategy inputs only; metadata keys, SessionId included,
                // are left out.
                var resultParams = new Dictionary<string, object>();
                foreach (var param in strategy.Parameters)
                {
                    if (param.Key != "StrategyKey" && param.Key != "StrategyType" &&
                        param.Key != "Symbol" && param.Key != "CompressionMinutes" &&
                        param.Key != "DataSource" && param.Key != "SessionId" &&
                        param.Key != "LookbackBars" && param.Key != "StartTime" && param.Key != "EndTime")
                    {
                        resultParams[param.Key] = param.Value;
                    }
                }

                backtestManager.SelectedStrategy = strategyDef;
                backtestManager.SetParameterValues(resultParams);
                backtestManager.UpdateStrategyDisplayWithParameters(resultParams);

                // Set the user's selection results
                backtestManager.SelectedSymbol = selectedSymbol;
                backtestManager.SelectedSource = selectedSource;
                backtestManager.CompressionApplied = compressionApplied;
                backtestManager.CompressionInterval = selectedCompression;

                backtestManager.SetPreloadedBars(preloadedBars);

                // Configure with BarCount or DateRange based on mode
                if (selection.LoadingMode == SymbolSelectorWindow.LoadingMode.DateRange)
                {
                    backtestManager.ConfigureForDateRange(
                        selection.StartDate ?? DateTime.Now.AddMonths(-6),
                        selection.EndDate ?? DateTime.Now
                    );
                }
                else
                {
                    backtestManager.ConfigureForBarCount(selection.RequestedBarCount);
                }

                // Store original strategy information
                backtestManager.SetOriginalStrategyInfo(selectedStrategy.Id, new Dictionary<string, object>(strategy.Parameters));
                
                // Subscribe to parameter updates
                backtestManager.ParametersChanged += (s, updatedParams) =>
                {
                    // Raised when the backtest window reports new parameters. Any changed value,
                    // or any key the running strategy lacks, makes the user choose. Values are
                    // compared with object.Equals on boxed values, so 14 as an int and 14.0 as a
                    // double count as a change.
                    try
                    {
                        var originalStrategy = RuntimeStrategyRegistry.Instance.GetStrategy(selectedStrategy.Id, Session.SessionId);
                        if (originalStrategy == null) return;

                        // Check if there are significant changes in trading parameters
                        var oldParams = new Dictionary<string, object>(originalStrategy.Parameters);
                        bool hasSignificantChanges = false;

                        foreach (var newParam in updatedParams)
                        {
                            if (oldParams.TryGetValue(newParam.Key, out var oldValue))
                            {
                                if (!Equals(oldValue, newParam.Value))
                                {
                                    hasSignificantChanges = true;
                                    break;
                                }
                            }
                            else
                            {
                                hasSignificantChanges = true;
                                break;
                            }
                        }

                        if (hasSignificantChanges)
                        {
                            var result = MessageBox.Show(
                                "Do you want to update the original strategy with these new parameter values?",
                                "Update Strategy Parameters",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question);

                            if (result == MessageBoxResult.Yes)
                            {
                                // First, copy all current parameters
                                var updatedParameters = new Dictionary<string, object>();
                                
                                // Copy all existing parameters from the original strategy
                                foreach (var param in originalStrategy.Parameters.Keys)
                                {
                                    // Metadata keys always keep the running strategy's values,
                                    // other keys take the backtest value when it has one, and
                                    // backtest-only keys are added after. Example: original
                                    // {StrategyKey, Period=14, Mult=2} and update {Period=20,
                                    // Band=1} give {StrategyKey, Period=20, Mult=2, Band=1}.
                                    if (param == "Symbol" || param == "CompressionMinutes" || param == "DataSource" ||
                                        param == "StrategyKey" || param == "StrategyType" || param == "LookbackBars" ||
                                        param == "StartTime" || param == "EndTime" || param == "SessionId")
                                    {
                                        updatedParameters[param] = originalStrategy.Parameters[param];
                                    }
                                    else if (updatedParams.TryGetValue(param, out var updatedValue))
                                    {
                                        // Update with new value from backtest manager
                                        updatedParameters[param] = updatedValue;
                                    }
                                    else
                                    {
                                        // Keep original value if not updated
                                        updatedParameters[param] = originalStrategy.Parameters[param];
                                    }
                                }

                                // Then, add any new parameters from the backtest manager
                                foreach (var param in updatedParams)
                                {
                                    if (!updatedParameters.ContainsKey(param.Key))
                                    {
                                        updatedParameters[param.Key] = param.Value;
                                    }
                                }

                                // Update the strategy using the registry
                                RuntimeStrategyRegistry.Instance.UpdateStrategyParameters(selectedStrategy.Id, updatedParameters);

                                // Refresh the strategy view with current parameters
                                LoadActiveStrategies();
                                // selectedIndex was taken when View Results was clicked, so
                                // selection is restored by position; LoadActiveStrategies follows
                                // registry order, and if rows changed since the click a different
                                // row can end up selected.
                                if (selectedIndex >= 0 && selectedIndex < strategiesListView.Items.Count)
                                {
                                    strategiesListView.SelectedIndex = selectedIndex;
                                    strategiesListView.ScrollIntoView(strategiesListView.SelectedItem);
                                }
                                
                                MessageBox.Show("Strategy parameters have been updated.", "Parameters Updated",
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show($"Error updating strategy parameters: {ex.Message}", "Parameter Update Error",
                            MessageBoxButton.OK, MessageBoxImage.Error);
                        
                        // Refresh the strategy view to ensure UI is in sync
                        LoadActiveStrategies();
                    }
                };
                
                // Add close handler
                _openBacktestWindows.Add(backtestManager);
                // The Closed handler removes the window from _openBacktestWindows, which is why
                // PerformSessionCleanup closes them from a copy of the list.
                backtestManager.Closed += (s, args) => {
                    _openBacktestWindows.Remove(backtestManager);
                };

                backtestManager.Show();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error running backtest: {ex.Message}", "Backtest Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The substring checks run before the switch, so order decides: "5min" and "5m (Web)" give
        /// 5, "web30m" and "30min" give 30, "webeod" gives -1, and "1min" gives 1 through the
        /// switch. Unmatched text defaults to 5. -1 marks end-of-day data. A null source throws.
        /// </summary>
        private int GetSourceCompressionMinutes(string dataSource)
        {
            // Extract source compression from data source string
            // Handles formats: "1min", "5min", "30min", "5m", "30m", "web5m", "5m (Web)", etc.
            string sourceLower = dataSource.ToLower();
            if (sourceLower.Contains("web5m") || sourceLower.Contains("5m")) return 5;
            if (sourceLower.Contains("web30m") || sourceLower.Contains("30m")) return 30;
            if (sourceLower.Contains("webeod") || sourceLower.Contains("eod")) return Compression.Daily;
            return sourceLower switch
            {
                "1min" => 1,
                "5min" => 5,
                "30min" => 30,
                "eod" => Compression.Daily, // EOD data
                _ => 5
            };
        }

        /// <summary>
        /// Known minute counts get short labels and 1440 becomes "1d"; any other count is shown in
        /// minutes, e.g. 45 gives "45m".
        /// </summary>
        private string GetTimeframeDisplay(int minutes)
        {
            return minutes switch
            {
                1 => "1m",
                5 => "5m", 
                15 => "15m",
                30 => "30m",
                60 => "60m",
                120 => "120m",
                240 => "240m",
                1440 => "1d",
                _ => $"{minutes}m"
            };
        }

        private void ShowDataManagerStatus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Get session-specific status
                var status = SymbolDataManager.Instance.GetStatus(Session.SessionId);
                var feedRefInfo = SymbolDataManager.Instance.GetFeedReferenceStats();
                
                var message = $"Data Manager Status for Session {Session.GetShortSessionId()}:\n\n";
                message += $"Total Feeds: {status.TotalFeeds}\n";
                message += $"Active Feeds: {status.ActiveFeeds}\n";
                message += $"Total Subscriptions: {status.TotalSubscriptions}\n";
                message += $"Active Subscriptions: {status.ActiveSubscriptions}\n\n";
                
                message += $"Feed Details:\n";
                foreach (var feed in status.FeedDetails)
                {
                    message += $"  {feed.Symbol} ({feed.CompressionMinutes}m): {feed.BarCount} bars, {feed.SessionReferenceCount} sessions\n";
                }
                
                if (feedRefInfo.Any())
                {
                    message += $"\nReference Counting:\n";
                    foreach (var refInfo in feedRefInfo.Values)
                    {
                        message += $"  {refInfo.FeedKey}: {refInfo.SessionCount} sessions, {refInfo.SubscriptionCount} subscriptions\n";
                    }
                }
                
                MessageBox.Show(message, "Data Manager Status", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error getting status: {ex.Message}", "Status Error", 
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Also reached from the Delete key with null arguments. The confirmation defaults to No.
        /// </summary>
        private void RemoveStrategy_Click(object sender, RoutedEventArgs e)
        {
            var selectedStrategy = strategiesListView.SelectedItem as StrategyViewModel;
            if (selectedStrategy == null)
            {
                MessageBox.Show("Please select a strategy to remove.", "No Strategy Selected", 
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                $"Are you sure you want to remove the strategy '{selectedStrategy.Name}' for {selectedStrategy.ChartName}?\n\n" +
                "This action cannot be undone.",
                "Confirm Strategy Removal",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);

            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // Remove from Runtime Registry with session context
                    var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(selectedStrategy.Id, Session.SessionId);
                    
                    // Unregister from StrategyDataBridge before removing from registry
                    if (strategy != null)
                    {
                        // The bridge entry is keyed by symbol, compression and data source read
                        // from the strategy, so it goes while the registry entry still exists.
                        StrategyDataBridge.Instance.UnregisterStrategySymbol(
                            strategy.GetSymbol(), 
                            strategy.GetCompressionMinutes(), 
                            strategy.GetDataSource(), 
                            Session.SessionId);
                    }
                    
                    // Processor state, the row and the broker registration go only when the
                    // registry removal succeeds, which needs the strategy to belong to this
                    // session.
                    if (RuntimeStrategyRegistry.Instance.RemoveStrategy(selectedStrategy.Id, Session.SessionId))
                    {
                        // Remove strategy state from processor with same session context
                        StrategyProcessor.Instance.RemoveStrategy(selectedStrategy.Id, Session.SessionId);

                        // Remove from session
                        Strategies.Remove(selectedStrategy);

                        // Unregister strategy from broker router
                        UnregisterStrategyFromBroker(selectedStrategy.Id);

                        // Mark session as modified
                        MarkSessionModified();

                        MessageBox.Show($"Strategy '{selectedStrategy.Name}' has been removed.", "Strategy Removed", 
                                      MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        MessageBox.Show("Failed to remove strategy. It may not belong to this session.", "Removal Failed", 
                                      MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error removing strategy: {ex.Message}", "Removal Error", 
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                }
                
                // Mark session as modified when strategy is removed
                MarkSessionModifiedNew();
            }
        }

        /// <summary>
        /// CheckBox toggles IsChecked, and the TwoWay binding pushes it to the view model, before
        /// Click is raised, so IsActive already holds the new value here.
        /// </summary>
        private void ToggleActive_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                var strategyViewModel = checkBox.DataContext as StrategyViewModel;
                if (strategyViewModel != null)
                {
                    var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(strategyViewModel.Id);
                    if (strategy != null)
                    {
                        strategy.IsActive = strategyViewModel.IsActive;
                    }
                }
            }
        }

        /// <summary>
        /// Same ordering as ToggleActive_Click. Only a bound Configuration carries the change into
        /// the saved session, and RouteSignalToBroker reads APITradingEnabled from it, so a row
        /// without one never routes.
        /// </summary>
        private void ToggleAPI_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox checkBox)
            {
                var strategyViewModel = checkBox.DataContext as StrategyViewModel;
                if (strategyViewModel != null)
                {

                    // Update configuration for persistence (use bound configuration if available)
                    if (strategyViewModel.Configuration != null)
                    {
                        // Update existing configuration (this preserves the binding)
                        strategyViewModel.Configuration.APITradingEnabled = strategyViewModel.IsAPIEnabled;
                        strategyViewModel.Configuration.APIConfiguration.TargetBroker = strategyViewModel.TargetBroker;
                        
                        // Mark session as modified
                        _hasUnsavedChanges = true;
                    }
                }
            }
        }

        /// <summary>
        /// The Tag holds the row's view model. The dialog receives the configuration object, and
        /// after OK the row reads APITradingEnabled and TargetBroker back from it. The fallback
        /// lookup relies on configuration ids having been set to the runtime ids on load or add.
        /// </summary>
        private void ConfigureAPI_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is StrategyViewModel strategyViewModel)
            {
                // Use bound configuration instead of loading from session
                var config = strategyViewModel.Configuration;
                if (config == null)
                {
                    // Fallback to session lookup if no configuration is bound
                    config = Session.Strategies.FirstOrDefault(s => s.Id == strategyViewModel.Id);
                }
                
                if (config != null)
                {
                    var dialog = new APITradingConfigDialog(config)
                    {
                        Owner = this
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        // Update the configuration which is already bound to the UI
                        strategyViewModel.IsAPIEnabled = config.APITradingEnabled;
                        strategyViewModel.TargetBroker = config.APIConfiguration.TargetBroker ?? "ConsoleLogger";
                        
                        // Ensure configuration is properly set
                        strategyViewModel.Configuration = config;
                        
                        // Mark session as modified
                        _hasUnsavedChanges = true;
                        
                        // Update display
                        strategyViewModel.RefreshProperties();
                    }
                }
                else
                {
                    MessageBox.Show("Unable to find strategy configuration.", "Error", 
                                  MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
        }

        #endregion

        #region Window Events

        /// <summary>
        /// Order: stop auto-save, settle unsaved changes with the user, then tear down the
        /// session's services. Every cancelled path clears _isClosing and returns before cleanup. A
        /// new session answered No closes without saving; an existing session is saved without
        /// asking, and only a failed save prompts.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            try
            {
                // Set first so AutoSave_Tick and MarkSessionModifiedNew ignore changes made while
                // the prompts are open.
                _isClosing = true;
                
                // Stop auto-save safely
                lock (_autoSaveLock)
                {
                    _autoSaveTimer?.Stop();
                    _autoSaveTimer = null;
                }
                
                // Handle unsaved changes - allow closing even if user doesn't want to save
                if (_hasUnsavedChanges)
                {
                    if (Session.IsNew)
                    {
                        var result = MessageBox.Show(
                            $"The session '{Session.Name}' has unsaved strategies.\n\nDo you want to save before closing?",
                            "Save Session?",
                            MessageBoxButton.YesNoCancel,
                            MessageBoxImage.Question);

                        if (result == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // For a new session SaveSession only opens the modeless Save As
                                // dialog and returns; nothing is written until that dialog closes,
                                // so the IsNew check below runs before any save and the close is
                                // cancelled while the user picks a name.
                                SaveSession();
                                // Check if save was successful (user might have cancelled the save dialog)
                                if (Session.IsNew)
                                {
                                    e.Cancel = true;
                                    _isClosing = false;
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                // If save fails, ask user if they want to continue closing anyway
                                if (MessageBox.Show($"Error saving session:\n{ex.Message}\n\nClose without saving?", 
                                    "Save Error", 
                                    MessageBoxButton.YesNo, 
                                    MessageBoxImage.Warning) == MessageBoxResult.No)
                                {
                                    e.Cancel = true;
                                    _isClosing = false;
                                    return;
                                }
                            }
                        }
                        else if (result == MessageBoxResult.Cancel)
                        {
                            e.Cancel = true;
                            _isClosing = false;
                            return;
                        }
                        // For "No" option (new session), allow closing without saving
                    }
                    else
                    {
                        // Existing session with unsaved changes - try to save but don't block closing
                        try
                        {
                            SaveSession();
                        }
                        catch (Exception ex)
                        {
                            // If save fails, ask if they still want to close
                            if (MessageBox.Show($"Error saving session before closing:\n{ex.Message}\n\nClose anyway?", 
                                "Save Error", 
                                MessageBoxButton.YesNo, 
                                MessageBoxImage.Warning) == MessageBoxResult.No)
                            {
                                e.Cancel = true;
                                _isClosing = false;
                                return;
                            }
                        }
                    }
                }
                
                // Perform cleanup - this will happen in all cases now
                PerformSessionCleanup();
            }
            catch (Exception ex)
            {
                // Continue with closing even if there was an error
            }
            finally
            {
                // Runs on every path, cancelled ones included, so Closing subscribers see the
                // final e.Cancel.
                base.OnClosing(e);
                // No need to call SessionWindowManager.CloseSession(Session.SessionId) here
                // because we're already closing the window, which will trigger the Closed event
                // which will call CloseSession
            }
        }
        
        /// <summary>
        /// Method to properly prepare this window for application shutdown
        /// </summary>
        public void PrepareForApplicationShutdown()
        {
            // Never prompts, unlike OnClosing. Cleanup runs only once even if OnClosing follows,
            // because of _resourcesCleaned.
            try
            {
                // Set closing flag to prevent further operations
                _isClosing = true;
                
                // Stop auto-save
                lock (_autoSaveLock)
                {
                    _autoSaveTimer?.Stop();
                    _autoSaveTimer = null;
                }
                
                // Save any unsaved changes one final time
                // Skip empty untitled sessions — they have no meaningful data and
                // saving would create a stale file that incorrectly reopens on next launch.
                if (_hasUnsavedChanges && !Session.IsNew)
                {
                    SaveSession();
                }

                // Perform final cleanup
                PerformSessionCleanup();
                
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Does nothing once cleanup has nulled the pipeline. The flag is stored in
        /// Session.Settings, which the constructor reads when the session is opened again.
        /// </summary>
        public void ToggleOrderPipeline(bool enable)
        {
            if (_orderPipeline != null)
            {
                _orderPipeline.IsEnabled = enable;
                Session.Settings.OrderPipelineEnabled = enable;
                MarkSessionModified();
            }
        }

        /// <summary>
        /// The checkbox binding is OneWay and IsOrderPipelineEnabled raises no change notification,
        /// so this handler is the only path from the checkbox to the pipeline.
        /// </summary>
        private void OrderPipelineCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb)
            {
                ToggleOrderPipeline(cb.IsChecked ?? false);
            }
        }

        public bool IsOrderPipelineEnabled => _orderPipeline?.IsEnabled ?? false;

        private void PortfolioPerformance_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The window gets a copy of the row list, so later adds and removals do not reach
                // it; ShowDialog blocks this window until it closes.
                var portfolioWindow = new PortfolioPerformanceWindow(Session, Strategies.ToList());
                portfolioWindow.Owner = this;
                portfolioWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error opening Portfolio Performance:\n{ex.Message}", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void EditNotes_Click(object sender, RoutedEventArgs e)
        {
            var selectedStrategy = strategiesListView.SelectedItem as StrategyViewModel;
            if (selectedStrategy == null)
            {
                MessageBox.Show("Please select a strategy to edit notes.", "No Strategy Selected",
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var notesDialog = new NotesDialog(selectedStrategy.Notes);
            notesDialog.Owner = this;
            
            if (notesDialog.ShowDialog() == true)
            {
                selectedStrategy.UpdateNotes(notesDialog.Notes);
            }
        }

        /// <summary>
        /// Edits are merged into the running strategy's Parameters in place: keys the dialog
        /// returns overwrite, all others stay. The saved configuration picks them up at the next
        /// SaveStrategiesToSession.
        /// </summary>
        private void EditStrategy_Click(object sender, RoutedEventArgs e)
        {
            var selectedStrategy = strategiesListView.SelectedItem as StrategyViewModel;
            if (selectedStrategy == null)
            {
                MessageBox.Show("Please select a strategy to edit.", "No Strategy Selected",
                              MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // Get the strategy configuration
                var strategy = RuntimeStrategyRegistry.Instance.GetStrategy(selectedStrategy.Id);
                if (strategy == null)
                {
                    MessageBox.Show("Strategy not found in runtime registry.", "Strategy Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Find strategy definition by key
                if (!strategy.Parameters.TryGetValue("StrategyKey", out var keyObj))
                {
                    MessageBox.Show("Strategy definition not found. Cannot edit parameters.", "Strategy Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                
                var strategyKey = keyObj?.ToString();

                var strategyDef = StrategyRegistry.AllStrategies.FirstOrDefault(s => s.StrategyKey == strategyKey);
                if (strategyDef == null)
                {
                    MessageBox.Show("Strategy definition not found in registry.", "Strategy Error",
                                  MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Show parameter input dialog with current parameters
                // Always use SimpleStrategyInputWindow for cleaner numeric inputs
                var inputWindow = new SimpleStrategyInputWindow(strategyDef, strategy.Parameters);
                inputWindow.Owner = this;
                if (inputWindow.ShowDialog() == true)
                {
                    // Update strategy parameters
                    foreach (var param in inputWindow.Parameters)
                    {
                        strategy.Parameters[param.Key] = param.Value;
                    }

                    // Mark session as modified
                    MarkSessionModified();

                    // Refresh UI
                    selectedStrategy.RefreshStatus();

                    MessageBox.Show("Strategy parameters updated successfully.", "Success",
                                  MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error editing strategy: {ex.Message}", "Edit Error",
                              MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #endregion
        
        #region INotifyPropertyChanged Implementation

            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        #endregion
    }
}
