/*
 * Collects the settings needed to arm a live signal monitor for one indicator rule, or to send a
 * single order by hand. The constructor shows read-only details of the fitted setup and sets up
 * the four contract tabs: Buy, Buy Exit, Sell and Sell Exit. Each tab's exchange and segment
 * combos then hide or show that tab's segment, derivative and options controls. Arm_Click reads
 * all four tabs into a SignalConfig that the caller takes from Config once DialogResult is true,
 * and can also save the setup as an alert. ManualSend_Click builds an order from the tab matching
 * the chosen action and routes it through the signal router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.AlgoSetup;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Models;
using BrivaNex.SignalAlerts.Services;

namespace BrivaNex.SignalAlerts.Views;

public partial class ArmSignalDialog : Window
{
    /// <summary>
    /// The values passed to the constructor are kept so that Arm_Click can build the config and
    /// alert without reading them back from the display text boxes.
    /// </summary>
    private readonly string _chartId;
    private readonly string _indicatorName;
    private readonly string _methodName;
    private readonly Dictionary<string, int> _bestFitParams;
    private readonly double _sqnValue;
    private readonly int _compression;
    private readonly string _dataSource;

    /// <summary>
    /// Stays null unless Arm_Click gets past its checks, so a caller should read it only after the
    /// dialog returns true.
    /// </summary>
    public SignalConfig? Config { get; private set; }

    public ArmSignalDialog(string indicatorName, string methodName,
        Dictionary<string, int> bestFitParams, double sqnValue,
        string chartId, string symbol, int compression = 0, string? dataSource = null)
    {
        InitializeComponent();

        _chartId = chartId;
        _indicatorName = indicatorName;
        _methodName = methodName;
        // A null parameter set becomes an empty dictionary, so the display join and the copy made
        // in Arm_Click never see null.
        _bestFitParams = bestFitParams ?? new Dictionary<string, int>();
        _sqnValue = sqnValue;
        _compression = compression;
        _dataSource = dataSource;

        txtIndicator.Text = indicatorName;
        txtMethod.Text = methodName;
        // Shows each parameter as key=value, so {Fast:5, Slow:20} displays as "Fast=5, Slow=20",
        // and an empty set shows "(none)".
        txtParams.Text = _bestFitParams.Count > 0
            ? string.Join(", ", _bestFitParams.Select(p => $"{p.Key}={p.Value}"))
            : "(none)";
        // Two decimals, so an SQN of 1.237 displays as "1.24".
        txtSQN.Text = sqnValue.ToString("F2");
        txtSymbol.Text = symbol ?? "";

        // Show/hide alert name panel on checkbox toggle
        chkSaveAsAlert.Checked += (s, e) => pnlAlertName.Visibility = Visibility.Visible;
        // Only the panel's visibility is toggled. Whatever name was typed stays, but Arm_Click
        // reads it only while the box is checked.
        chkSaveAsAlert.Unchecked += (s, e) => pnlAlertName.Visibility = Visibility.Collapsed;

        // Initialize tab visibility for defaults (NFO)
        UpdateTabVisibility("Buy");
        // These prefixes have no space because they are fragments of control names such as
        // cmbBuyExitExchange. The change handlers skip events raised before the window is loaded,
        // so each tab is laid out once here.
        UpdateTabVisibility("BuyExit");
        UpdateTabVisibility("Sell");
        UpdateTabVisibility("SellExit");

        // Support disclosure banner + globally gate Arm when the preset cannot
        // run live. The liveness check is strictly on the rule — segment /
        // instrument / data source do not influence this decision.
        if (!SignalMonitor.IsPresetSupportedLive(_indicatorName, _methodName))
        {
            // This banner and the disabled Arm button are the first gate. Arm_Click checks again
            // through CreateFreshRule before it builds anything.
            txtUnsupportedWarning.Text =
                $"'{_methodName}' on '{_indicatorName}' is not supported for live monitoring. " +
                $"Supported rules: {string.Join(", ", SignalMonitor.LiveSupportedRules)}.";
            pnlUnsupportedWarning.Visibility = Visibility.Visible;
            btnArm.IsEnabled = false;
            btnArm.ToolTip = "This rule cannot be armed for live monitoring.";
        }
    }

    private void OnManualActionChanged(object sender, SelectionChangedEventArgs e) { }

    private void OnExchangeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes can fire while the XAML is still being built, before the window is
        // loaded. Those are ignored because the constructor already lays out every tab.
        if (sender is not ComboBox cb || !IsLoaded) return;
        var prefix = GetPrefixFromControl(cb.Name, "Exchange");
        if (prefix != null) UpdateTabVisibility(prefix);
    }

    private void OnSegmentChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox cb || !IsLoaded) return;
        var prefix = GetPrefixFromControl(cb.Name, "Segment");
        if (prefix != null) UpdateTabVisibility(prefix);
    }

    /// <summary>
    /// Recovers the tab prefix from a combo's name. For "cmbBuyExitExchange" (18 characters) with
    /// suffix "Exchange" (8), Substring(3, 18-3-8=7) gives "BuyExit". Any name not shaped
    /// cmb…suffix gives null, and the handler then does nothing.
    /// </summary>
    private string? GetPrefixFromControl(string controlName, string suffix)
    {
        // Match: cmb{Prefix}Exchange or cmb{Prefix}Segment
        if (controlName.StartsWith("cmb") && controlName.EndsWith(suffix))
            return controlName.Substring(3, controlName.Length - 3 - suffix.Length);
        return null;
    }

    private void UpdateTabVisibility(string prefix)
    {
        // Controls are found by name, so a tab missing some of them still works. Only a missing
        // exchange combo stops the update.
        var cmbExchange = FindName($"cmb{prefix}Exchange") as ComboBox;
        var lblSegment = FindName($"lbl{prefix}Segment") as TextBlock;
        var cmbSegment = FindName($"cmb{prefix}Segment") as ComboBox;
        var pnlDerivative = FindName($"pnl{prefix}Derivative") as StackPanel;
        var pnlOptions = FindName($"pnl{prefix}Options") as StackPanel;

        if (cmbExchange == null) return;

        // With nothing selected, the exchange counts as "NFO", the same fallback that
        // ReadContractFromTab uses.
        var exchange = GetComboText(cmbExchange, "NFO");
        var isNFO = exchange == "NFO";

        // Segment: visible only for NFO
        if (lblSegment != null) lblSegment.Visibility = isNFO ? Visibility.Visible : Visibility.Collapsed;
        // The segment, derivative and options controls are shown only for the "NFO" exchange. Any
        // other selection collapses all three.
        if (cmbSegment != null) cmbSegment.Visibility = isNFO ? Visibility.Visible : Visibility.Collapsed;

        // Derivative panel: only for NFO
        if (pnlDerivative != null) pnlDerivative.Visibility = isNFO ? Visibility.Visible : Visibility.Collapsed;

        // Options panel: only for NFO + OPT
        var isOPT = isNFO && cmbSegment != null && GetComboText(cmbSegment, "OPT") == "OPT";
        // The options panel also needs the segment to read "OPT", and with no segment selected it
        // counts as "OPT". With exchange "NFO" and segment "FUT", for example, the derivative
        // panel shows but the options panel does not.
        if (pnlOptions != null) pnlOptions.Visibility = isOPT ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The keys here are the spaced action labels ("Buy Exit") used by the manual-action combo,
    /// while control lookups use the unspaced prefix. An unknown label returns a default contract
    /// with nothing read from the UI.
    /// </summary>
    private SignalContractConfig ReadContractFromTab(string tabName)
    {
        switch (tabName)
        {
            case "Buy":
                return new SignalContractConfig
                {
                    IsEnabled = chkBuyEnabled.IsChecked ?? false,
                    Exchange = GetComboText(cmbBuyExchange, "NFO"),
                    Segment = GetSegmentForTab("Buy"),
                    Contract = GetComboText(cmbBuyContract, "NEAR"),
                    Expiry = GetComboText(cmbBuyExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbBuyOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbBuyOptTxn, "Buy"),
                    ATM = txtBuyATM.Text.Trim()
                };
            case "Buy Exit":
                return new SignalContractConfig
                {
                    IsEnabled = chkBuyExitEnabled.IsChecked ?? false,
                    Exchange = GetComboText(cmbBuyExitExchange, "NFO"),
                    Segment = GetSegmentForTab("BuyExit"),
                    Contract = GetComboText(cmbBuyExitContract, "NEAR"),
                    Expiry = GetComboText(cmbBuyExitExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbBuyExitOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbBuyExitOptTxn, "Buy Exit"),
                    ATM = txtBuyExitATM.Text.Trim()
                };
            case "Sell":
                return new SignalContractConfig
                {
                    IsEnabled = chkSellEnabled.IsChecked ?? false,
                    Exchange = GetComboText(cmbSellExchange, "NFO"),
                    Segment = GetSegmentForTab("Sell"),
                    Contract = GetComboText(cmbSellContract, "NEAR"),
                    Expiry = GetComboText(cmbSellExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbSellOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbSellOptTxn, "Sell"),
                    ATM = txtSellATM.Text.Trim()
                };
            case "Sell Exit":
                return new SignalContractConfig
                {
                    IsEnabled = chkSellExitEnabled.IsChecked ?? false,
                    Exchange = GetComboText(cmbSellExitExchange, "NFO"),
                    Segment = GetSegmentForTab("SellExit"),
                    Contract = GetComboText(cmbSellExitContract, "NEAR"),
                    Expiry = GetComboText(cmbSellExitExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbSellExitOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbSellExitOptTxn, "Sell Exit"),
                    ATM = txtSellExitATM.Text.Trim()
                };
            // ManualSend_Click can reach this branch only if the action combo holds a label not
            // listed above.
            default:
                return new SignalContractConfig();
        }
    }

    private string GetSegmentForTab(string prefix)
    {
        var exchangeCombo = FindName($"cmb{prefix}Exchange") as ComboBox;
        var exchange = exchangeCombo != null ? GetComboText(exchangeCombo, "NFO") : "NFO";
        // On "NSE" the segment combo is ignored, and the segment is always "EQ".
        if (exchange == "NSE")
            return "EQ";
        var segCombo = FindName($"cmb{prefix}Segment") as ComboBox;
        // Any other exchange uses the segment combo, falling back to "OPT" when the combo is
        // absent or has no selection.
        return segCombo != null ? GetComboText(segCombo, "OPT") : "OPT";
    }

    private static string GetComboText(ComboBox combo, string fallback)
    {
        // Returns the fallback when nothing is selected, when the item is not a ComboBoxItem, or
        // when its content is null.
        return (combo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;
    }

    private async void ManualSend_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(txtApiToken.Text))
        {
            MessageBox.Show("API Token is required to send manual orders.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (string.IsNullOrWhiteSpace(txtSymbol.Text))
        {
            MessageBox.Show("Symbol is required.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Checks run in order (token, symbol, then quantity), and the first failure shows a
        // warning and stops the send.
        if (!int.TryParse(txtQuantity.Text, out var quantity) || quantity <= 0)
        {
            MessageBox.Show("Please enter a valid quantity.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The chosen action label picks both the tab whose contract is read and the signal action.
        // An unknown label falls through to BuyLong with a default contract.
        var selectedAction = (cmbManualAction.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Buy";
        var contract = ReadContractFromTab(selectedAction);

        var signalAction = selectedAction switch
        {
            "Buy" => SignalAction.BuyLong,
            "Buy Exit" => SignalAction.ExitLong,
            "Sell" => SignalAction.SellShort,
            "Sell Exit" => SignalAction.ExitShort,
            _ => SignalAction.BuyLong
        };

        // Any segment other than "EQ" or "FUT", including an empty one from a default contract, is
        // sent as "OPTIONS".
        var instrumentType = contract.Segment switch
        {
            "EQ" => "EQUITY",
            "FUT" => "FUTURES",
            _ => "OPTIONS"
        };

        var manualSignal = new SignalData
        {
            Symbol = txtSymbol.Text.Trim(),
            Action = signalAction,
            Quantity = quantity,
            OrderType = cmbOrderType.SelectedIndex == 0 ? OrderType.Market : OrderType.Limit,
            Timestamp = DateTime.Now,
            BarNumber = 0,
            StrategyName = $"Manual_AlgoSetup_{_indicatorName}_{_methodName}",
            StrategySessionId = _chartId ?? "manual"
        };

        // ATM text that is not an integer, or is blank, gives an offset of 0. For example, "2"
        // gives 2 and "abc" gives 0.
        var instruments = new InstrumentConfiguration
        {
            InstrumentType = instrumentType,
            Exchange = contract.Exchange,
            Segment = contract.Segment,
            Symbol = txtSymbol.Text.Trim(),
            Contract = contract.Contract,
            Expiry = contract.Expiry,
            OptionType = contract.OptionType,
            ATMOffset = int.TryParse(contract.ATM, out var manualAtm) ? manualAtm : 0
        };

        var signal = new SignalConfiguration
        {
            InstrumentConfig = instruments,
            CallTypeOverride = contract.OptionTransaction ?? ""
        };

        // One instrument setup fills all four signal slots (the buy slot gets the original, the
        // other three get clones), so each slot carries the same instrument and call type whatever
        // action is sent.
        var apiConfig = new APITradingConfiguration
        {
            TargetBroker = "VelnoVex",
            ApiToken = txtApiToken.Text.Trim(),
            DefaultQuantity = quantity,
            BuySignal = signal,
            SellSignal = signal.Clone(),
            BuyExitSignal = signal.Clone(),
            SellExitSignal = signal.Clone()
        };

        // The whole API configuration travels inside the signal's custom parameters under the
        // "APIConfiguration" key.
        manualSignal.CustomParameters["APIConfiguration"] = apiConfig;

        try
        {
            // The button is disabled during the awaits so a second click cannot send a duplicate
            // order. The finally block turns it back on even when the router is missing and the
            // method returns early.
            btnManualSend.IsEnabled = false;
            btnManualSend.Content = "Sending...";

            var router = ServiceLocator.GetService<ISignalRouter>();
            if (router == null)
            {
                MessageBox.Show("Signal router not available.", "Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var adapter = router.GetAdapter("VelnoVex");
            // A connection is attempted only when an adapter is found and is not yet connected.
            // With no adapter, routing still goes ahead.
            if (adapter != null && !adapter.IsConnected)
            {
                await adapter.ConnectAsync(new BrokerConfig { ApiKey = txtApiToken.Text.Trim() });
            }

            // Both a failed result and an exception end in a message box, and neither closes the
            // dialog, so the user can change the inputs and send again.
            var result = await router.RouteSignalAsync(manualSignal, RoutingMode.ExclusiveActive);

            if (result.Success)
            {
                MessageBox.Show($"Manual {selectedAction} order sent successfully.\nOrder ID: {result.OrderId}", "Manual Order",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show($"Manual order failed: {result.ErrorMessage}", "Manual Order",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Error sending manual order: {ex.Message}", "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnManualSend.IsEnabled = true;
            btnManualSend.Content = "Send Order";
        }
    }

    private void Arm_Click(object sender, RoutedEventArgs e)
    {
        // Validate quantity
        if (!int.TryParse(txtQuantity.Text, out var quantity) || quantity <= 0)
        {
            MessageBox.Show("Please enter a valid quantity (positive integer).", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Validate symbol
        if (string.IsNullOrWhiteSpace(txtSymbol.Text))
        {
            MessageBox.Show("Please enter a symbol.", "Validation",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Get trade direction
        var direction = TradeDirection.Both;
        // The direction stays Both unless one of the two radio buttons is checked.
        if (rbLongOnly.IsChecked == true)
            direction = TradeDirection.Long;
        else if (rbShortOnly.IsChecked == true)
            direction = TradeDirection.Short;

        // Get order type
        var orderType = cmbOrderType.SelectedIndex == 0
            ? BrokerLink.Models.OrderType.Market
            : BrokerLink.Models.OrderType.Limit;

        // Create fresh rule instance from method name
        var rule = SignalMonitor.CreateFreshRule(_methodName, false);
        if (rule == null)
        {
            MessageBox.Show(
                $"'{_methodName}' is a multi-series rule and is not supported for live monitoring yet.\n\n" +
                $"Supported rules: {string.Join(", ", SignalMonitor.LiveSupportedRules)}.",
                "Rule Not Supported", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Read contract configs for all 4 tabs
        var buyContract = ReadContractFromTab("Buy");
        var buyExitContract = ReadContractFromTab("Buy Exit");
        var sellContract = ReadContractFromTab("Sell");
        var sellExitContract = ReadContractFromTab("Sell Exit");

        // Build SignalConfig
        var (primaryPlot, secondaryPlot) = SignalMonitor.GetDeltaPlots(_indicatorName, _methodName);
        Config = new SignalConfig
        {
            ChartId = _chartId,
            IndicatorName = _indicatorName,
            MethodName = _methodName,
            Rule = rule,
            AlgoSetupParameters = new Dictionary<string, int>(_bestFitParams),
            Symbol = txtSymbol.Text.Trim(),
            Quantity = quantity,
            Direction = direction,
            OrderType = orderType,
            BuyContract = buyContract,
            BuyExitContract = buyExitContract,
            SellContract = sellContract,
            SellExitContract = sellExitContract,
            ApiToken = txtApiToken.Text.Trim(),
            Compression = _compression,
            DataSource = _dataSource,
            PrimaryPlot = primaryPlot ?? "",
            SecondaryPlot = secondaryPlot ?? "",
            ArmedAt = DateTime.Now
        };

        // Save as Alert if checkbox checked
        if (chkSaveAsAlert.IsChecked == true)
        {
            var name = txtAlertName.Text.Trim();
            // An empty alert name falls back to indicator, method and symbol, for example "RSI
            // Cross NIFTY".
            if (string.IsNullOrEmpty(name))
                name = $"{_indicatorName} {_methodName} {txtSymbol.Text.Trim()}";

            // The saved alert stores the full parameter set from EnsureFullIndicatorParameters,
            // not just the fitted parameters kept in Config.
            var fullParams = SignalMonitor.EnsureFullIndicatorParameters(
                _indicatorName, _methodName, _bestFitParams);

            var alertDef = new AlertDefinition
            {
                Name = name,
                IndicatorName = _indicatorName,
                MethodName = _methodName,
                Parameters = fullParams,
                Symbol = txtSymbol.Text.Trim(),
                Quantity = quantity,
                Direction = direction,
                OrderType = orderType,
                BuyContract = buyContract.Clone(),
                BuyExitContract = buyExitContract.Clone(),
                SellContract = sellContract.Clone(),
                SellExitContract = sellExitContract.Clone(),
                ApiToken = txtApiToken.Text.Trim(),
                Compression = _compression,
                DataSource = _dataSource,
                LastKnownSQN = _sqnValue
            };

            var store = new AlertDefinitionStore();
            store.AddOrUpdate(alertDef);
            // Links the armed config to the saved alert. This happens after AddOrUpdate, since the
            // alert's Id is read only once it has been stored.
            Config.SourceAlertId = alertDef.Id;
        }

        // Setting DialogResult to true is the signal to read Config. Cancel_Click sets it to false
        // and leaves Config null.
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
