/*
 * Lets the user switch API trading on or off for one strategy configuration, pick a broker, enter
 * a token and a default quantity, and set instrument details for four signal kinds: buy, sell, buy
 * exit and sell exit. The constructor migrates the configuration, fills the broker list from the
 * signal router, and then copies the configuration into the controls. Save copies the controls
 * back, validates and closes with DialogResult true. The four signal tabs share one control layout
 * that is found by name from a prefix, so the load, save and visibility methods all derive the
 * same prefix from a signal-type string. Four test buttons each make sure a broker adapter is
 * registered and connected, then send one market order built from the configuration as it stands
 * in memory. The StrategyConfiguration passed in is edited in place, so the caller sees every
 * change through its own reference.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Services;
using BrivaNex.StrategyManagement.Models;
using BrivaNex.StrategyManagement.Services;

namespace BrivaNex.StrategyManagement.Views
{
    public partial class APITradingConfigDialog : Window
    {
        /// <summary>
        /// The caller's own configuration object, not a copy. Every write lands in it directly,
        /// including the API checkbox toggles that happen before Save.
        /// </summary>
        private StrategyConfiguration _config;
        private APITradingBridge _apiBridge;

        /// <summary>
        /// The order of steps matters here. InitializeComponent must create the named controls
        /// first. Migration must run before LoadConfiguration reads APIConfiguration. The broker
        /// list must be filled before LoadConfiguration tries to select the saved target broker in
        /// it.
        /// </summary>
        public APITradingConfigDialog(StrategyConfiguration config)
        {
            InitializeComponent();
            _config = config;
            _apiBridge = new APITradingBridge();
            
            // Migrate to the current API configuration format
            _config.MigrateToNewAPIConfiguration();
            
            // Load available brokers from the signal router
            LoadAvailableBrokers();
            
            LoadConfiguration();
        }

        /// <summary>
        /// Fills BrokerCombo with the broker names the router reports and makes sure the fixed
        /// fallback broker name is always in the list. The fallback is also preselected, so it wins
        /// over other brokers until LoadConfiguration applies the saved target.
        /// </summary>
        private void LoadAvailableBrokers()
        {
            // Get broker router to find available adapters
            var brokerRouter = ServiceLocator.GetService<ISignalRouter>();
            // When no router is registered, the combo gets only the single fallback entry and
            // nothing else is queried.
            if (brokerRouter == null)
            {
                System.Diagnostics.Debug.WriteLine("[APITradingConfigDialog] Warning: Broker router service not available");
                // Still add VelnoVex as fallback
                BrokerCombo.Items.Add("VelnoVex");
                BrokerCombo.SelectedIndex = 0;
                return;
            }

            // Get registered brokers from router
            var availableBrokers = brokerRouter.GetAvailableBrokers();
            
            // Clearing first means the list shows exactly what the router returns plus the
            // fallback, with no duplicates of entries that may already be in the combo.
            BrokerCombo.Items.Clear();
            // Items are plain strings. SaveGlobalSettings later reads the choice back through
            // SelectedItem.ToString().
            foreach (var broker in availableBrokers)
            {
                BrokerCombo.Items.Add(broker);
            }

            // Ensure VelnoVex is in the list (critical fallback)
            if (!availableBrokers.Contains("VelnoVex"))
            {
                // Example: if the router reports "A" and "B", the list becomes A, B and then the
                // fallback name, and the fallback is selected below. If the router already lists
                // the fallback, it is not added a second time.
                BrokerCombo.Items.Add("VelnoVex");
            }

            // Select VelnoVex by default
            if (BrokerCombo.Items.Contains("VelnoVex"))
            {
                // The fallback is normally present at this point, so the index-0 branch below only
                // matters if the list somehow lacks it.
                BrokerCombo.SelectedItem = "VelnoVex";
            }
            else if (BrokerCombo.Items.Count > 0)
            {
                BrokerCombo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Copies the global settings and the four signal configurations from _config into the
        /// controls, then applies the enabled or disabled state. The constructor calls it once,
        /// after migration and after the broker list is built.
        /// </summary>
        private void LoadConfiguration()
        {
            // Setting IsChecked can raise EnableAPI_Checked or EnableAPI_Unchecked, which write
            // the same value straight back into _config.
            EnableAPICheckBox.IsChecked = _config.APITradingEnabled;
            
            // A null target falls back to the default broker name. Selection only succeeds if that
            // string is one of the items LoadAvailableBrokers added.
            var target = _config.APIConfiguration.TargetBroker ?? "VelnoVex";
            BrokerCombo.SelectedItem = target;
            
            // A null token shows as an empty password box, so Save will later store "" rather than
            // null.
            APITokenBox.Password = _config.APIConfiguration.ApiToken ?? "";
            QuantityBox.Text = _config.APIConfiguration.DefaultQuantity.ToString();

            // Each call loads one signal object into the tab whose controls share the matching
            // name prefix.
            LoadSignalConfiguration("BUY", _config.APIConfiguration.BuySignal);
            LoadSignalConfiguration("SELL", _config.APIConfiguration.SellSignal);
            LoadSignalConfiguration("BUYEXIT", _config.APIConfiguration.BuyExitSignal);
            LoadSignalConfiguration("SELLEXIT", _config.APIConfiguration.SellExitSignal);

            // Runs last so the enabled state follows the checkbox value that was just loaded.
            UpdateUIState();
        }

        /// <summary>
        /// Pushes one SignalConfiguration into the controls of one tab. Each control is looked up
        /// by prefix plus a fixed suffix and skipped if it is not found. Every empty value falls
        /// back to a default string before selection. The config argument and its InstrumentConfig
        /// are dereferenced without checks, so a null here throws inside the constructor.
        /// </summary>
        private void LoadSignalConfiguration(string signalType, SignalConfiguration config)
        {
            // Maps the upper-case signal type to the control-name prefix. For example "BUYEXIT"
            // becomes "BuyExit", so the symbol box is "BuyExitSymbolBox". An unknown type gives
            // "", which produces bare names such as "SymbolBox".
            var prefix = signalType switch
            {
                "BUY" => "Buy",
                "SELL" => "Sell",
                "BUYEXIT" => "BuyExit",
                "SELLEXIT" => "SellExit",
                _ => ""
            };

            var instrConfig = config.InstrumentConfig;

            var callTypeCombo = GetControl<ComboBox>(prefix + "CallTypeCombo");
            if (callTypeCombo != null)
            {
                // A null override becomes "", which only selects something if a combo item has
                // empty content. Otherwise the combo keeps its current selection.
                SelectComboBoxItem(callTypeCombo, config.CallTypeOverride ?? "");
            }

            var instrTypeCombo = GetControl<ComboBox>(prefix + "InstrumentTypeCombo");
            if (instrTypeCombo != null)
            {
                // Selecting an instrument type here raises the matching *InstrumentType_Changed
                // handler, which updates panel visibility even before the explicit call at the end
                // of this method.
                SelectComboBoxItem(instrTypeCombo, instrConfig.InstrumentType ?? "EQUITY");
            }

            var exchangeCombo = GetControl<ComboBox>(prefix + "ExchangeCombo");
            if (exchangeCombo != null)
            {
                SelectComboBoxItem(exchangeCombo, instrConfig.Exchange ?? "NSE");
            }

            var segmentCombo = GetControl<ComboBox>(prefix + "SegmentCombo");
            if (segmentCombo != null)
            {
                SelectComboBoxItem(segmentCombo, instrConfig.Segment ?? "EQ");
            }

            var symbolBox = GetControl<TextBox>(prefix + "SymbolBox");
            if (symbolBox != null)
            {
                // The per-signal symbol wins. Without one, the strategy-level symbol is shown, and
                // without that, an empty box.
                symbolBox.Text = instrConfig.Symbol ?? _config.Symbol ?? "";
            }

            var contractCombo = GetControl<ComboBox>(prefix + "ContractCombo");
            if (contractCombo != null)
            {
                SelectComboBoxItem(contractCombo, instrConfig.Contract ?? "NEAR");
            }

            var expiryCombo = GetControl<ComboBox>(prefix + "ExpiryCombo");
            if (expiryCombo != null)
            {
                SelectComboBoxItem(expiryCombo, instrConfig.Expiry ?? "WEEKLY");
            }

            var optionTypeCombo = GetControl<ComboBox>(prefix + "OptionTypeCombo");
            if (optionTypeCombo != null)
            {
                SelectComboBoxItem(optionTypeCombo, instrConfig.OptionType ?? "CE");
            }

            var atmCombo = GetControl<ComboBox>(prefix + "ATMCombo");
            if (atmCombo != null)
            {
                // The integer offset is matched against combo text. For example 0 matches an item
                // reading "0" and -1 matches "-1". A value with no matching item leaves the
                // selection unchanged.
                SelectComboBoxItem(atmCombo, instrConfig.ATMOffset.ToString());
            }

            // Uses the stored type, not the combo text. A null type goes to the default branch,
            // which hides both panels, and that is also what the "EQUITY" fallback shown in the
            // combo would give.
            UpdateFieldVisibility(signalType, instrConfig.InstrumentType);
        }

        /// <summary>
        /// FindName resolves an x:Name from the window's XAML name scope. The result is null both
        /// when the name does not exist and when the element is not of type T, and every caller
        /// treats null as "skip this field".
        /// </summary>
        private T? GetControl<T>(string name) where T : FrameworkElement
        {
            return FindName(name) as T;
        }

        /// <summary>
        /// Selects the first item whose content matches value, ignoring case. For example "nse"
        /// selects an item reading "NSE". With no match, the method returns without touching the
        /// current selection.
        /// </summary>
        private void SelectComboBoxItem(ComboBox combo, string value)
        {
            // The foreach casts each entry to ComboBoxItem, so these combos are expected to hold
            // ComboBoxItem elements, not bare strings.
            foreach (ComboBoxItem item in combo.Items)
            {
                // Content is converted with ToString, so the comparison is against the item's
                // displayed text.
                if (item.Content.ToString().Equals(value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
        }

        /// <summary>
        /// The reverse of LoadSignalConfiguration: it builds a fresh SignalConfiguration from one
        /// tab's controls. Because the object is new, any setting of the previous signal object
        /// that has no control here is not carried over when Save_Click assigns the result.
        /// </summary>
        private SignalConfiguration SaveSignalConfiguration(string signalType)
        {
            var prefix = signalType switch
            {
                "BUY" => "Buy",
                "SELL" => "Sell",
                "BUYEXIT" => "BuyExit",
                "SELLEXIT" => "SellExit",
                _ => ""
            };

            // Fields whose control is missing or has nothing selected keep whatever this new
            // object starts with.
            var config = new SignalConfiguration();

            // The null-conditional chain yields null when the combo is not found or has no
            // selection, and in both cases the field is left alone.
            var callTypeCombo = (GetControl<ComboBox>(prefix + "CallTypeCombo"))?.SelectedItem as ComboBoxItem;
            if (callTypeCombo != null)
            {
                config.CallTypeOverride = callTypeCombo.Content.ToString();
            }

            var instrTypeCombo = (GetControl<ComboBox>(prefix + "InstrumentTypeCombo"))?.SelectedItem as ComboBoxItem;
            if (instrTypeCombo != null)
            {
                config.InstrumentConfig.InstrumentType = instrTypeCombo.Content.ToString();
            }

            var exchangeCombo = (GetControl<ComboBox>(prefix + "ExchangeCombo"))?.SelectedItem as ComboBoxItem;
            if (exchangeCombo != null)
            {
                config.InstrumentConfig.Exchange = exchangeCombo.Content.ToString();
            }

            var segmentCombo = (GetControl<ComboBox>(prefix + "SegmentCombo"))?.SelectedItem as ComboBoxItem;
            if (segmentCombo != null)
            {
                config.InstrumentConfig.Segment = segmentCombo.Content.ToString();
            }

            var symbolBox = GetControl<TextBox>(prefix + "SymbolBox");
            if (symbolBox != null)
            {
                // The text is stored exactly as typed, including an empty string, which then
                // replaces any symbol the old signal had.
                config.InstrumentConfig.Symbol = symbolBox.Text;
            }

            var contractCombo = (GetControl<ComboBox>(prefix + "ContractCombo"))?.SelectedItem as ComboBoxItem;
            if (contractCombo != null)
            {
                config.InstrumentConfig.Contract = contractCombo.Content.ToString();
            }

            var expiryCombo = (GetControl<ComboBox>(prefix + "ExpiryCombo"))?.SelectedItem as ComboBoxItem;
            if (expiryCombo != null)
            {
                config.InstrumentConfig.Expiry = expiryCombo.Content.ToString();
            }

            var optionTypeCombo = (GetControl<ComboBox>(prefix + "OptionTypeCombo"))?.SelectedItem as ComboBoxItem;
            if (optionTypeCombo != null)
            {
                config.InstrumentConfig.OptionType = optionTypeCombo.Content.ToString();
            }

            var atmCombo = (GetControl<ComboBox>(prefix + "ATMCombo"))?.SelectedItem as ComboBoxItem;
            // Only numeric item text is stored. For example "-2" sets ATMOffset to -2, while text
            // that does not parse as an integer leaves ATMOffset at the new object's value.
            if (atmCombo != null && int.TryParse(atmCombo.Content.ToString(), out int atmOffset))
            {
                config.InstrumentConfig.ATMOffset = atmOffset;
            }

            return config;
        }

        /// <summary>
        /// The flag is written into _config at once, not only on Save, so a later Cancel does not
        /// undo it. The test buttons also read this live object.
        /// </summary>
        private void EnableAPI_Checked(object sender, RoutedEventArgs e)
        {
            _config.APITradingEnabled = true;
            UpdateUIState();
        }

        /// <summary>
        /// Same immediate write as the Checked handler, but with false.
        /// </summary>
        private void EnableAPI_Unchecked(object sender, RoutedEventArgs e)
        {
            _config.APITradingEnabled = false;
            UpdateUIState();
        }

        /// <summary>
        /// Enables or disables every editable control and test button from the checkbox alone.
        /// IsChecked is a nullable bool, so only true counts as enabled and an indeterminate state
        /// disables everything.
        /// </summary>
        private void UpdateUIState()
        {
            var enabled = EnableAPICheckBox.IsChecked == true;

            BuyTab.IsEnabled = enabled;
            SellTab.IsEnabled = enabled;
            BuyExitTab.IsEnabled = enabled;
            SellExitTab.IsEnabled = enabled;
            BrokerCombo.IsEnabled = enabled;
            APITokenBox.IsEnabled = enabled;
            QuantityBox.IsEnabled = enabled;
            ApiBuyBtn.IsEnabled = enabled;
            ApiBuyExitBtn.IsEnabled = enabled;
            ApiSellBtn.IsEnabled = enabled;
            ApiSellExitBtn.IsEnabled = enabled;
        }

        private void Broker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// The four handlers below differ only in which combo they read and which signal type they
        /// pass. A selection that is not a ComboBoxItem is ignored.
        /// </summary>
        private void BuyInstrumentType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (BuyInstrumentTypeCombo.SelectedItem is ComboBoxItem selected)
            {
                UpdateFieldVisibility("BUY", selected.Content.ToString());
            }
        }

        private void SellInstrumentType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SellInstrumentTypeCombo.SelectedItem is ComboBoxItem selected)
            {
                UpdateFieldVisibility("SELL", selected.Content.ToString());
            }
        }

        private void BuyExitInstrumentType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (BuyExitInstrumentTypeCombo.SelectedItem is ComboBoxItem selected)
            {
                UpdateFieldVisibility("BUYEXIT", selected.Content.ToString());
            }
        }

        private void SellExitInstrumentType_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (SellExitInstrumentTypeCombo.SelectedItem is ComboBoxItem selected)
            {
                UpdateFieldVisibility("SELLEXIT", selected.Content.ToString());
            }
        }

        /// <summary>
        /// Shows or hides the derivative and options panels of one tab based on the instrument
        /// type. Futures need only the derivative fields, options need both, and every other value
        /// hides both.
        /// </summary>
        private void UpdateFieldVisibility(string signalType, string instrumentType)
        {
            var prefix = signalType switch
            {
                "BUY" => "Buy",
                "SELL" => "Sell",
                "BUYEXIT" => "BuyExit",
                "SELLEXIT" => "SellExit",
                _ => ""
            };

            var derivativePanel = GetControl<StackPanel>(prefix + "DerivativePanel");
            var optionsPanel = GetControl<StackPanel>(prefix + "OptionsPanel");

            // Both panels must exist. If either name is missing for this prefix, nothing is
            // changed, which also covers the "" prefix from an unknown signal type.
            if (derivativePanel == null || optionsPanel == null)
                return;

            // The type is upper-cased before matching, so "options" shows both panels. A null type
            // reaches the default branch and hides both.
            switch (instrumentType?.ToUpper())
            {
                case "EQUITY":
                    derivativePanel.Visibility = Visibility.Collapsed;
                    optionsPanel.Visibility = Visibility.Collapsed;
                    break;
                case "FUTURES":
                    derivativePanel.Visibility = Visibility.Visible;
                    optionsPanel.Visibility = Visibility.Collapsed;
                    break;
                case "OPTIONS":
                    derivativePanel.Visibility = Visibility.Visible;
                    optionsPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    derivativePanel.Visibility = Visibility.Collapsed;
                    optionsPanel.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        /// <summary>
        /// Sends one test BuyLong order straight to the VelnoVex adapter, so the router's active
        /// broker, which live signals use, stays as configured. The whole body sits in try/catch
        /// because an exception escaping an async void handler is raised on the dispatcher.
        /// </summary>
        private async void ApiBuy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is disabled while the send is in flight so a second click cannot
                // start a parallel order. The finally block below restores it on every exit path,
                // including the early returns.
                ApiBuyBtn.IsEnabled = false;
                ApiBuyBtn.Content = "Sending...";

                // The router is looked up on every click rather than cached, so a router
                // registered after the dialog opened is still found.
                var router = ServiceLocator.GetService<ISignalRouter>();
                if (router == null)
                {
                    MessageBox.Show("Signal router service is not available. Please restart the application.",
                        "API Buy", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The test always targets the fixed fallback adapter by name, whatever broker is
                // chosen in BrokerCombo.
                var velnoVexAdapter = router.GetAdapter("VelnoVex");
                if (velnoVexAdapter == null)
                {
                    try
                    {
                        // Create and register the adapter if it is not registered yet
                        velnoVexAdapter = new BrokerLink.Adapters.VelnoVexAdapter();
                        // Registering the new adapter with the router means later clicks and
                        // SaveGlobalSettings find the same instance instead of creating another.
                        router.RegisterAdapter(velnoVexAdapter);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to load VelnoVex adapter. Please ensure RandomSignal.dll is in the application directory.\n\nError: " + ex.Message,
                            "API Buy", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // A connection is made only when needed. An adapter that is already connected
                // keeps its existing connection and credentials.
                if (!velnoVexAdapter.IsConnected)
                {
                    // The key comes from the token as last written to _config by Save, not from
                    // the password box, so an unsaved token is not used here.
                    var brokerConfig = new BrokerConfig
                    {
                        BrokerName = "VelnoVex",
                        ApiKey = _config.APIConfiguration?.ApiToken ?? "YOUR_VELNOVEX_API_KEY",
                        EnableLogging = true
                    };

                    // The handler is async, so the UI stays responsive while connecting. A false
                    // result ends the click after a message.
                    var connected = await velnoVexAdapter.ConnectAsync(brokerConfig);
                    if (!connected)
                    {
                        MessageBox.Show("Failed to connect to VelnoVex broker. Please check your API token and network connection.",
                            "API Buy", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Use actual saved configuration instead of hard-coded values
                if (_config.APIConfiguration?.BuySignal == null)
                {
                    // This check runs after the connection step, so a missing BUY configuration
                    // still leaves the adapter connected.
                    MessageBox.Show("BUY signal configuration is not set. Please configure BUY signal settings and save.",
                        "API Buy", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The order uses the strategy-level symbol. A quantity of 0 or less becomes 1, so
                // DefaultQuantity -5 sends 1 while 10 sends 10.
                var signal = new SignalData
                {
                    Symbol = _config.Symbol,
                    Action = SignalAction.BuyLong,
                    Quantity = _config.APIConfiguration.DefaultQuantity > 0 
                        ? _config.APIConfiguration.DefaultQuantity 
                        : 1,
                    OrderType = BrokerLink.Models.OrderType.Market,
                    StrategyName = _config.Name,
                    Timestamp = System.DateTime.Now
                };

                // Add APIConfiguration to CustomParameters for adapter to use
                signal.CustomParameters["APIConfiguration"] = _config.APIConfiguration;

                // Success or failure is reported through the result object. Exceptions thrown here
                // are caught by the outer catch below.
                var result = await velnoVexAdapter.SendSignalAsync(signal);

                if (result.Success)
                {
                    // The confirmation shows the saved BUY instrument details when they exist and
                    // otherwise the strategy symbol.
                    var instrConfig = _config.APIConfiguration.BuySignal?.InstrumentConfig;
                    var instrumentInfo = instrConfig != null 
                        ? $"{instrConfig.Symbol} {instrConfig.InstrumentType} ({instrConfig.Exchange}/{instrConfig.Segment})"
                        : _config.Symbol;
                    
                    MessageBox.Show($"API Buy signal sent successfully!\n\n" +
                        $"Broker: {_config.APIConfiguration.TargetBroker}\n" +
                        $"Symbol: {instrumentInfo}\n" +
                        $"Action: BUY\n" +
                        $"Quantity: {signal.Quantity}\n\n" +
                        $"Response: {result.BrokerResponse}",
                        "API Buy", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"API Buy signal failed:\n\n{result.ErrorMessage}",
                        "API Buy", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"API Buy failed:\n\n{ex.Message}",
                    "API Buy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ApiBuyBtn.IsEnabled = true;
                ApiBuyBtn.Content = "API Buy";
            }
        }

        /// <summary>
        /// Follows the same register, connect, check and send steps as ApiBuy_Click, but sends an
        /// ExitLong market order and requires BuyExitSignal to be set.
        /// </summary>
        private async void ApiBuyExit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Disabled until the finally block runs, so exits cannot be fired twice while one
                // is pending.
                ApiBuyExitBtn.IsEnabled = false;
                ApiBuyExitBtn.Content = "Sending...";

                var router = ServiceLocator.GetService<ISignalRouter>();
                if (router == null)
                {
                    MessageBox.Show("Signal router service is not available. Please restart the application.",
                        "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var velnoVexAdapter = router.GetAdapter("VelnoVex");
                if (velnoVexAdapter == null)
                {
                    try
                    {
                        // Create and register the adapter if it is not registered yet
                        velnoVexAdapter = new BrokerLink.Adapters.VelnoVexAdapter();
                        router.RegisterAdapter(velnoVexAdapter);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to load VelnoVex adapter. Please ensure RandomSignal.dll is in the application directory.\n\nError: " + ex.Message,
                            "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                if (!velnoVexAdapter.IsConnected)
                {
                    var brokerConfig = new BrokerConfig
                    {
                        BrokerName = "VelnoVex",
                        ApiKey = _config.APIConfiguration?.ApiToken ?? "YOUR_VELNOVEX_API_KEY",
                        EnableLogging = true
                    };

                    var connected = await velnoVexAdapter.ConnectAsync(brokerConfig);
                    if (!connected)
                    {
                        MessageBox.Show("Failed to connect to VelnoVex broker. Please check your API token and network connection.",
                            "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Use actual saved configuration instead of hard-coded values
                if (_config.APIConfiguration?.BuyExitSignal == null)
                {
                    MessageBox.Show("BUY EXIT signal configuration is not set. Please configure BUY EXIT signal settings and save.",
                        "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var signal = new SignalData
                {
                    Symbol = _config.Symbol,
                    Action = SignalAction.ExitLong,
                    Quantity = _config.APIConfiguration.DefaultQuantity > 0 
                        ? _config.APIConfiguration.DefaultQuantity 
                        : 1,
                    OrderType = BrokerLink.Models.OrderType.Market,
                    StrategyName = _config.Name,
                    Timestamp = System.DateTime.Now
                };

                // Add APIConfiguration to CustomParameters for adapter to use
                signal.CustomParameters["APIConfiguration"] = _config.APIConfiguration;

                var result = await velnoVexAdapter.SendSignalAsync(signal);

                if (result.Success)
                {
                    // The success text describes the BuyExitSignal instrument, falling back to the
                    // strategy symbol.
                    var instrConfig = _config.APIConfiguration.BuyExitSignal?.InstrumentConfig;
                    var instrumentInfo = instrConfig != null 
                        ? $"{instrConfig.Symbol} {instrConfig.InstrumentType} ({instrConfig.Exchange}/{instrConfig.Segment})"
                        : _config.Symbol;
                    
                    MessageBox.Show($"API Buy Exit signal sent successfully!\n\n" +
                        $"Broker: {_config.APIConfiguration.TargetBroker}\n" +
                        $"Symbol: {instrumentInfo}\n" +
                        $"Action: BUY EXIT (Close Long Position)\n" +
                        $"Quantity: {signal.Quantity}\n\n" +
                        $"Response: {result.BrokerResponse}",
                        "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"API Buy Exit signal failed:\n\n{result.ErrorMessage}",
                        "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"API Buy Exit failed:\n\n{ex.Message}",
                    "API Buy Exit", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ApiBuyExitBtn.IsEnabled = true;
                ApiBuyExitBtn.Content = "API Buy Exit";
            }
        }

        /// <summary>
        /// Same flow as ApiBuy_Click, but sends a SellShort entry and requires SellSignal to be
        /// configured.
        /// </summary>
        private async void ApiSell_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApiSellBtn.IsEnabled = false;
                ApiSellBtn.Content = "Sending...";

                var router = ServiceLocator.GetService<ISignalRouter>();
                if (router == null)
                {
                    MessageBox.Show("Signal router service is not available. Please restart the application.",
                        "API Sell", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The lookup is by the fixed fallback adapter name, as in the other test buttons.
                var velnoVexAdapter = router.GetAdapter("VelnoVex");
                if (velnoVexAdapter == null)
                {
                    try
                    {
                        // Create and register the adapter if it is not registered yet
                        velnoVexAdapter = new BrokerLink.Adapters.VelnoVexAdapter();
                        router.RegisterAdapter(velnoVexAdapter);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to load VelnoVex adapter. Please ensure RandomSignal.dll is in the application directory.\n\nError: " + ex.Message,
                            "API Sell", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                if (!velnoVexAdapter.IsConnected)
                {
                    var brokerConfig = new BrokerConfig
                    {
                        BrokerName = "VelnoVex",
                        ApiKey = _config.APIConfiguration?.ApiToken ?? "YOUR_VELNOVEX_API_KEY",
                        EnableLogging = true
                    };

                    // Awaiting here returns control to the dispatcher, so the window keeps
                    // repainting while the button shows "Sending...".
                    var connected = await velnoVexAdapter.ConnectAsync(brokerConfig);
                    if (!connected)
                    {
                        MessageBox.Show("Failed to connect to VelnoVex broker. Please check your API token and network connection.",
                            "API Sell", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Use actual saved configuration instead of hard-coded values
                if (_config.APIConfiguration?.SellSignal == null)
                {
                    MessageBox.Show("SELL signal configuration is not set. Please configure SELL signal settings and save.",
                        "API Sell", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var signal = new SignalData
                {
                    Symbol = _config.Symbol,
                    Action = SignalAction.SellShort,
                    Quantity = _config.APIConfiguration.DefaultQuantity > 0 
                        ? _config.APIConfiguration.DefaultQuantity 
                        : 1,
                    OrderType = BrokerLink.Models.OrderType.Market,
                    StrategyName = _config.Name,
                    Timestamp = System.DateTime.Now
                };

                // Add APIConfiguration to CustomParameters for adapter to use
                signal.CustomParameters["APIConfiguration"] = _config.APIConfiguration;

                var result = await velnoVexAdapter.SendSignalAsync(signal);

                if (result.Success)
                {
                    // The confirmation uses the SellSignal instrument details, or the strategy
                    // symbol when none exist.
                    var instrConfig = _config.APIConfiguration.SellSignal?.InstrumentConfig;
                    var instrumentInfo = instrConfig != null 
                        ? $"{instrConfig.Symbol} {instrConfig.InstrumentType} ({instrConfig.Exchange}/{instrConfig.Segment})"
                        : _config.Symbol;
                    
                    MessageBox.Show($"API Sell signal sent successfully!\n\n" +
                        $"Broker: {_config.APIConfiguration.TargetBroker}\n" +
                        $"Symbol: {instrumentInfo}\n" +
                        $"Action: SELL (Short Entry)\n" +
                        $"Quantity: {signal.Quantity}\n\n" +
                        $"Response: {result.BrokerResponse}",
                        "API Sell", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"API Sell signal failed:\n\n{result.ErrorMessage}",
                        "API Sell", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"API Sell failed:\n\n{ex.Message}",
                    "API Sell", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ApiSellBtn.IsEnabled = true;
                ApiSellBtn.Content = "API Sell";
            }
        }

        /// <summary>
        /// Same flow as the other test buttons, but sends an ExitShort order and requires
        /// SellExitSignal.
        /// </summary>
        private async void ApiSellExit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ApiSellExitBtn.IsEnabled = false;
                ApiSellExitBtn.Content = "Sending...";

                var router = ServiceLocator.GetService<ISignalRouter>();
                if (router == null)
                {
                    MessageBox.Show("Signal router service is not available. Please restart the application.",
                        "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var velnoVexAdapter = router.GetAdapter("VelnoVex");
                if (velnoVexAdapter == null)
                {
                    try
                    {
                        // Create and register the adapter if it is not registered yet
                        velnoVexAdapter = new BrokerLink.Adapters.VelnoVexAdapter();
                        router.RegisterAdapter(velnoVexAdapter);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to load VelnoVex adapter. Please ensure RandomSignal.dll is in the application directory.\n\nError: " + ex.Message,
                            "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // An adapter already connected by an earlier click or by Save is reused without
                // reconnecting.
                if (!velnoVexAdapter.IsConnected)
                {
                    var brokerConfig = new BrokerConfig
                    {
                        BrokerName = "VelnoVex",
                        ApiKey = _config.APIConfiguration?.ApiToken ?? "YOUR_VELNOVEX_API_KEY",
                        EnableLogging = true
                    };

                    var connected = await velnoVexAdapter.ConnectAsync(brokerConfig);
                    if (!connected)
                    {
                        MessageBox.Show("Failed to connect to VelnoVex broker. Please check your API token and network connection.",
                            "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }

                // Use actual saved configuration instead of hard-coded values
                if (_config.APIConfiguration?.SellExitSignal == null)
                {
                    MessageBox.Show("SELL EXIT signal configuration is not set. Please configure SELL EXIT signal settings and save.",
                        "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var signal = new SignalData
                {
                    Symbol = _config.Symbol,
                    Action = SignalAction.ExitShort,
                    Quantity = _config.APIConfiguration.DefaultQuantity > 0 
                        ? _config.APIConfiguration.DefaultQuantity 
                        : 1,
                    OrderType = BrokerLink.Models.OrderType.Market,
                    StrategyName = _config.Name,
                    Timestamp = System.DateTime.Now
                };

                // Add APIConfiguration to CustomParameters for adapter to use
                signal.CustomParameters["APIConfiguration"] = _config.APIConfiguration;

                var result = await velnoVexAdapter.SendSignalAsync(signal);

                if (result.Success)
                {
                    // The success text uses the SellExitSignal instrument details, or the strategy
                    // symbol when none exist.
                    var instrConfig = _config.APIConfiguration.SellExitSignal?.InstrumentConfig;
                    var instrumentInfo = instrConfig != null 
                        ? $"{instrConfig.Symbol} {instrConfig.InstrumentType} ({instrConfig.Exchange}/{instrConfig.Segment})"
                        : _config.Symbol;
                    
                    MessageBox.Show($"API Sell Exit signal sent successfully!\n\n" +
                        $"Broker: {_config.APIConfiguration.TargetBroker}\n" +
                        $"Symbol: {instrumentInfo}\n" +
                        $"Action: SELL EXIT (Close Short Position)\n" +
                        $"Quantity: {signal.Quantity}\n\n" +
                        $"Response: {result.BrokerResponse}",
                        "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"API Sell Exit signal failed:\n\n{result.ErrorMessage}",
                        "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"API Sell Exit failed:\n\n{ex.Message}",
                    "API Sell Exit", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ApiSellExitBtn.IsEnabled = true;
                ApiSellExitBtn.Content = "API Sell Exit";
            }
        }

        /// <summary>
        /// Writes the global settings first, then replaces all four signal objects, then validates.
        /// Validation runs last, so a failed check leaves the dialog open, but _config has already
        /// been changed and SaveGlobalSettings has already run its broker side effects.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SaveGlobalSettings();
                // Each assignment swaps in a freshly built object from the matching tab, replacing
                // the previous signal configuration as a whole.
                _config.APIConfiguration.BuySignal = SaveSignalConfiguration("BUY");
                _config.APIConfiguration.SellSignal = SaveSignalConfiguration("SELL");
                _config.APIConfiguration.BuyExitSignal = SaveSignalConfiguration("BUYEXIT");
                _config.APIConfiguration.SellExitSignal = SaveSignalConfiguration("SELLEXIT");

                // Validation only applies while API trading is on. A disabled configuration is
                // saved even if its fields would fail IsValid.
                if (_config.APITradingEnabled && !_config.APIConfiguration.IsValid(out string error))
                {
                    MessageBox.Show($"Configuration validation failed:\n\n{error}",
                        "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Setting DialogResult lets the ShowDialog caller see true. Close follows to end
                // the dialog.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception from saving or from the broker side effects keeps the dialog open
                // with the message, and the steps that completed before it stay applied.
                MessageBox.Show($"Error saving configuration:\n\n{ex.Message}",
                    "Save Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Copies the checkbox, broker, token and quantity into _config. When API trading is
        /// enabled, it also prepares the runtime: it makes sure the fallback adapter is registered,
        /// makes the chosen broker the router's active adapter, registers the strategy with
        /// SignalBridge, and connects the adapter if needed. Each of these steps has its own
        /// try/catch and is only logged on failure, except the adapter registration failure, which
        /// shows a message and returns.
        /// </summary>
        private void SaveGlobalSettings()
        {
            _config.APITradingEnabled = EnableAPICheckBox.IsChecked == true;

            // Items are strings, so ToString yields the broker name. With no selection, the
            // fallback name is stored.
            _config.APIConfiguration.TargetBroker = BrokerCombo.SelectedItem?.ToString() ?? "VelnoVex";

            _config.APIConfiguration.ApiToken = APITokenBox.Password;

            // Non-numeric text such as "abc" leaves DefaultQuantity at its previous value instead
            // of failing the save.
            if (int.TryParse(QuantityBox.Text, out int quantity))
            {
                _config.APIConfiguration.DefaultQuantity = quantity;
            }

            // When API Trading is enabled, ensure the broker adapter is registered
            if (_config.APITradingEnabled && !string.IsNullOrWhiteSpace(_config.APIConfiguration.TargetBroker))
            {
                // Nothing below runs when API trading is off, so turning it off does not touch the
                // router or the bridge.
                try
                {
                    // Get broker router
                    var brokerRouter = ServiceLocator.GetService<ISignalRouter>();
                    // With no router, registration and active-broker selection are skipped
                    // silently, and the strategy is still registered with SignalBridge below.
                    // After the adapter check, SetActiveAdapter makes the chosen broker the one
                    // the router uses.
                    if (brokerRouter != null)
                    {
                        // If the target broker is VelnoVex, register it automatically
                        if (_config.APIConfiguration.TargetBroker == "VelnoVex")
                        {
                            // Only the fallback broker is created on demand. Any other target must
                            // already be registered with the router.
                            var existingAdapter = brokerRouter.GetAdapter("VelnoVex");
                            if (existingAdapter == null)
                            {
                                try
                                {
                                    // Create and register the adapter if it is not registered yet
                                    existingAdapter = new BrokerLink.Adapters.VelnoVexAdapter();
                                    brokerRouter.RegisterAdapter(existingAdapter);
                                    System.Diagnostics.Debug.WriteLine("[APITradingConfigDialog] VelnoVex broker adapter registered automatically");
                                }
                                catch (Exception ex)
                                {
                                    System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Failed to register VelnoVex adapter: {ex.Message}");
                                    MessageBox.Show($"Failed to load VelnoVex adapter. Please ensure RandomSignal.dll is in the application directory.\n\nError: {ex.Message}",
                                        "Broker Registration",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Warning);
                                    // Returning here skips setting the active adapter, registering
                                    // with SignalBridge and connecting. Save_Click then still
                                    // validates and may close the dialog.
                                    return;
                                }
                            }
                        }

                        // Set the active broker
                        brokerRouter.SetActiveAdapter(_config.APIConfiguration.TargetBroker);
                        System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Active broker set to: {_config.APIConfiguration.TargetBroker}");
                    }
                }
                catch (Exception ex)
                {
                    // An active-broker failure is only logged, and the save goes on to the bridge
                    // registration.
                    System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Failed to set active broker: {ex.Message}");
                    // Continue anyway
                }

                // Register strategy with SignalBridge
                try
                {
                    // The strategy is registered with SignalBridge independently of the router
                    // steps, so it happens even when the router is missing.
                    var bridge = ServiceLocator.GetService<SignalBridge>();
                    if (bridge != null)
                    {
                        bridge.RegisterStrategy(_config);
                        System.Diagnostics.Debug.WriteLine("[APITradingConfigDialog] Strategy registered with SignalBridge");
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Failed to register strategy: {ex.Message}");
                }

                // Try to connect to the broker if not already connected
                try
                {
                    // The router is fetched again because this block has its own scope and
                    // try/catch. A missing router ends the method here, since no steps follow.
                    var brokerRouter = ServiceLocator.GetService<ISignalRouter>();
                    if (brokerRouter == null)
                        return;
                    
                    var adapter = brokerRouter.GetAdapter(_config.APIConfiguration.TargetBroker);
                    // Connection only happens when the target adapter exists and is not yet
                    // connected. An unregistered target is skipped without a log entry.
                    if (adapter != null && !adapter.IsConnected)
                    {
                        var brokerConfig = new BrokerConfig
                        {
                            BrokerName = _config.APIConfiguration.TargetBroker,
                            ApiKey = _config.APIConfiguration.ApiToken,
                            EnableLogging = true
                        };
                        // The connect task is waited on synchronously, so Save holds the UI thread
                        // until it finishes. A false result or exception is only logged and never
                        // blocks the save.
                        var connected = adapter.ConnectAsync(brokerConfig).GetAwaiter().GetResult();
                        System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Broker connection {(connected ? "succeeded" : "failed")}");
                    }
                    else if (adapter != null)
                    {
                        System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Broker {_config.APIConfiguration.TargetBroker} {(adapter.IsConnected ? "already connected" : "not connected")}");
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[APITradingConfigDialog] Failed to connect to broker: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Returns false to the ShowDialog caller. Changes already written into _config by the
        /// checkbox handlers stay in place.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
