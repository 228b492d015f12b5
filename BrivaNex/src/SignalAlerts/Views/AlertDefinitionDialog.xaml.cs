/*
 * Provides a window for creating or editing an alert definition and for sending a single manual
 * order from the same form. The constructors fill the controls from an existing definition. Four
 * contract tabs (Buy, BuyExit, Sell, SellExit) use controls that share a naming scheme, such as
 * cmb{prefix}Exchange, and helpers find them with FindName and show or hide their
 * exchange-dependent parts. Save_Click reads every control back into an AlertDefinition and
 * exposes it through Alert. ManualSend_Click turns the current form values into a SignalData and
 * sends it through the adapter returned by the signal router.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.BrokerLink.Models;

namespace BrivaNex.SignalAlerts.Views
{
    public partial class AlertDefinitionDialog : Window
    {
        /// <summary>
        /// Holds the definition passed to the editing constructor, or null for a new alert; when
        /// set, Save_Click writes into this same instance rather than creating a new one.
        /// </summary>
        private readonly AlertDefinition? _existing;
        /// <summary>
        /// Stays null until Save_Click succeeds, so a caller can read it after the dialog closes;
        /// after Cancel it remains null.
        /// </summary>
        public AlertDefinition? Alert { get; private set; }

        /// <summary>
        /// Loads the indicator list and sets each tab's visibility from its default combo
        /// selections, because the selection handlers ignore changes made before the window is
        /// loaded.
        /// </summary>
        public AlertDefinitionDialog()
        {
            InitializeComponent();
            PopulateIndicatorList();
            UpdateTabVisibility("Buy");
            UpdateTabVisibility("BuyExit");
            UpdateTabVisibility("Sell");
            UpdateTabVisibility("SellExit");
        }

        /// <summary>
        /// Chaining to this() means the indicator items and initial tab visibility already exist
        /// before the stored values are applied; a null argument leaves every control at its
        /// default.
        /// </summary>
        public AlertDefinitionDialog(AlertDefinition existing) : this()
        {
            _existing = existing;
            if (existing == null) return;

            txtName.Text = existing.Name;
            // The indicator items are plain strings, not ComboBoxItems, so SelectComboItem could
            // never match them and the value is set through Text instead.
            cmbIndicator.Text = existing.IndicatorName;
            SelectComboItem(cmbMethod, existing.MethodName);
            // Writes parameters in the "key=value, key=value" form that ParseParameters reads
            // back, e.g. {Fast=12, Slow=26} becomes "Fast=12, Slow=26".
            txtParams.Text = existing.Parameters != null
                ? string.Join(", ", existing.Parameters.Select(p => $"{p.Key}={p.Value}"))
                : "";
            txtSymbol.Text = existing.Symbol;
            txtQuantity.Text = existing.Quantity.ToString();

            // Any direction other than Long or Short is shown as Both, which is also what
            // Save_Click produces when neither single-direction button is checked.
            if (existing.Direction == TradeDirection.Long)
                rbLongOnly.IsChecked = true;
            else if (existing.Direction == TradeDirection.Short)
                rbShortOnly.IsChecked = true;
            else
                rbBoth.IsChecked = true;

            // Index 0 means Market and index 1 means Limit; Save_Click and ManualSend_Click rely
            // on the same mapping.
            cmbOrderType.SelectedIndex = existing.OrderType == OrderType.Limit ? 1 : 0;

            // Tab prefixes here have no space, matching the control names, while
            // ReadContractFromTab is keyed by spaced names such as "Buy Exit".
            PopulateTab("Buy", existing.BuyContract);
            PopulateTab("BuyExit", existing.BuyExitContract);
            PopulateTab("Sell", existing.SellContract);
            PopulateTab("SellExit", existing.SellExitContract);

            txtApiToken.Text = existing.ApiToken ?? "";

            // Data Source
            SelectComboItem(cmbDataSource, existing.DataSource ?? "Web5m");
            txtCompression.Text = existing.Compression.ToString();
        }

        /// <summary>
        /// Each control is looked up by name and skipped if absent; a null field in the config
        /// selects the same default that ReadContractFromTab falls back to, except the option
        /// transaction, which defaults to "Buy" on every tab here.
        /// </summary>
        private void PopulateTab(string prefix, SignalContractConfig? cc)
        {
            if (cc == null) return;
            if (FindName($"chk{prefix}Enabled") is CheckBox chk)
                chk.IsChecked = cc.IsEnabled;
            if (FindName($"cmb{prefix}Exchange") is ComboBox cmbEx)
                SelectComboItem(cmbEx, cc.Exchange ?? "NFO");
            if (FindName($"cmb{prefix}Segment") is ComboBox cmbSeg)
                SelectComboItem(cmbSeg, cc.Segment ?? "OPT");
            if (FindName($"cmb{prefix}Contract") is ComboBox cmbC)
                SelectComboItem(cmbC, cc.Contract ?? "NEAR");
            if (FindName($"cmb{prefix}Expiry") is ComboBox cmbE)
                SelectComboItem(cmbE, cc.Expiry ?? "WEEKLY");
            if (FindName($"cmb{prefix}OptionType") is ComboBox cmbOT)
                SelectComboItem(cmbOT, cc.OptionType ?? "CE");
            if (FindName($"cmb{prefix}OptTxn") is ComboBox cmbOX)
                SelectComboItem(cmbOX, cc.OptionTransaction ?? "Buy");
            if (FindName($"txt{prefix}ATM") is TextBox txtA)
                txtA.Text = cc.ATM ?? "0";
            // Must run after the exchange and segment selections are set, since selection events
            // during construction return early on the IsLoaded check and would not refresh the
            // panels.
            UpdateTabVisibility(prefix);
        }

        private void OnManualActionChanged(object sender, SelectionChangedEventArgs e) { }

        // ---- Visibility logic ----

        private void OnExchangeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Before the window is loaded these events come from initial selection or from the
            // constructor, which refreshes visibility itself.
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

        private string? GetPrefixFromControl(string controlName, string suffix)
        {
            // e.g. "cmbBuyExchange" → "Buy"
            if (!controlName.StartsWith("cmb") || !controlName.EndsWith(suffix)) return null;
            // For "cmbBuyExitExchange" (length 18) with suffix "Exchange" (length 8), this takes
            // 18 - 3 - 8 = 7 characters from index 3, giving "BuyExit".
            return controlName.Substring(3, controlName.Length - 3 - suffix.Length);
        }

        private void UpdateTabVisibility(string prefix)
        {
            // Without an exchange combo for the prefix, no visibility changes are made.
            if (FindName($"cmb{prefix}Exchange") is not ComboBox cmbEx) return;

            // Treats an empty selection as NFO, so a tab with nothing selected shows its
            // derivative controls.
            var isNfo = GetComboText(cmbEx, "NFO") == "NFO";
            var lblSeg = FindName($"lbl{prefix}Segment") as TextBlock;
            var cmbSeg = FindName($"cmb{prefix}Segment") as ComboBox;
            var pnlDeriv = FindName($"pnl{prefix}Derivative") as StackPanel;
            var pnlOpts = FindName($"pnl{prefix}Options") as StackPanel;

            if (lblSeg != null) lblSeg.Visibility = isNfo ? Visibility.Visible : Visibility.Collapsed;
            if (cmbSeg != null) cmbSeg.Visibility = isNfo ? Visibility.Visible : Visibility.Collapsed;
            if (pnlDeriv != null) pnlDeriv.Visibility = isNfo ? Visibility.Visible : Visibility.Collapsed;

            // The options panel needs both conditions: NFO with FUT shows the segment and
            // derivative panel but hides options; NSE collapses all four elements.
            var isOpt = isNfo && cmbSeg != null && GetComboText(cmbSeg, "OPT") == "OPT";
            if (pnlOpts != null) pnlOpts.Visibility = isOpt ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- Read contract from a tab ----

        private SignalContractConfig ReadContractFromTab(string tabName)
        {
            // Matched on the manual-action display names with spaces ("Buy Exit", "Sell Exit");
            // any other name yields an empty SignalContractConfig.
            return tabName switch
            {
                "Buy" => new SignalContractConfig
                {
                    IsEnabled = chkBuyEnabled.IsChecked == true,
                    Exchange = GetComboText(cmbBuyExchange, "NFO"),
                    Segment = GetSegmentForTab("Buy"),
                    Contract = GetComboText(cmbBuyContract, "NEAR"),
                    Expiry = GetComboText(cmbBuyExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbBuyOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbBuyOptTxn, "Buy"),
                    ATM = txtBuyATM.Text.Trim()
                },
                "Buy Exit" => new SignalContractConfig
                {
                    IsEnabled = chkBuyExitEnabled.IsChecked == true,
                    Exchange = GetComboText(cmbBuyExitExchange, "NFO"),
                    Segment = GetSegmentForTab("BuyExit"),
                    Contract = GetComboText(cmbBuyExitContract, "NEAR"),
                    Expiry = GetComboText(cmbBuyExitExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbBuyExitOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbBuyExitOptTxn, "Buy Exit"),
                    ATM = txtBuyExitATM.Text.Trim()
                },
                "Sell" => new SignalContractConfig
                {
                    IsEnabled = chkSellEnabled.IsChecked == true,
                    Exchange = GetComboText(cmbSellExchange, "NFO"),
                    Segment = GetSegmentForTab("Sell"),
                    Contract = GetComboText(cmbSellContract, "NEAR"),
                    Expiry = GetComboText(cmbSellExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbSellOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbSellOptTxn, "Sell"),
                    ATM = txtSellATM.Text.Trim()
                },
                "Sell Exit" => new SignalContractConfig
                {
                    IsEnabled = chkSellExitEnabled.IsChecked == true,
                    Exchange = GetComboText(cmbSellExitExchange, "NFO"),
                    Segment = GetSegmentForTab("SellExit"),
                    Contract = GetComboText(cmbSellExitContract, "NEAR"),
                    Expiry = GetComboText(cmbSellExitExpiry, "WEEKLY"),
                    OptionType = GetComboText(cmbSellExitOptionType, "CE"),
                    OptionTransaction = GetComboText(cmbSellExitOptTxn, "Sell Exit"),
                    ATM = txtSellExitATM.Text.Trim()
                },
                _ => new SignalContractConfig(),
            };
        }

        /// <summary>
        /// NSE always maps to the EQ segment whatever the hidden segment combo holds; any other
        /// exchange uses the segment selection, or OPT when none is made.
        /// </summary>
        private string GetSegmentForTab(string prefix)
        {
            var exchange = FindName($"cmb{prefix}Exchange") as ComboBox;
            var exch = exchange != null ? GetComboText(exchange, "NFO") : "NFO";
            if (exch == "NSE") return "EQ";
            var cmbSeg = FindName($"cmb{prefix}Segment") as ComboBox;
            return cmbSeg != null ? GetComboText(cmbSeg, "OPT") : "OPT";
        }

        /// <summary>
        /// Only ComboBoxItem selections are read; no selection, a non-ComboBoxItem item or null
        /// content all return the fallback.
        /// </summary>
        private static string GetComboText(ComboBox combo, string fallback)
        {
            if (combo.SelectedItem is ComboBoxItem item)
                return item.Content?.ToString() ?? fallback;
            return fallback;
        }

        // ---- Manual Send ----

        private async void ManualSend_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order token, symbol, quantity, and the first failure shows a warning
            // and stops before anything is sent.
            var apiToken = txtApiToken.Text.Trim();
            if (string.IsNullOrWhiteSpace(apiToken))
            {
                MessageBox.Show("API Token is required to send manual orders.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var symbol = txtSymbol.Text.Trim();
            if (string.IsNullOrWhiteSpace(symbol))
            {
                MessageBox.Show("Symbol is required.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int quantity;
            if (!int.TryParse(txtQuantity.Text, out quantity) || quantity <= 0)
            {
                MessageBox.Show("Please enter a valid quantity.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The chosen action name selects both the contract tab to read and the SignalAction,
            // so an unrecognised name reads an empty contract and still sends BuyLong.
            var actionName = (cmbManualAction.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Buy";
            var contractConfig = ReadContractFromTab(actionName);

            SignalAction action = actionName switch
            {
                "Buy" => SignalAction.BuyLong,
                "Buy Exit" => SignalAction.ExitLong,
                "Sell" => SignalAction.SellShort,
                "Sell Exit" => SignalAction.ExitShort,
                _ => SignalAction.BuyLong
            };

            // Segment EQ gives EQUITY and FUT gives FUTURES; OPT, null or any other value gives
            // OPTIONS.
            var instrumentType = contractConfig.Segment switch
            {
                "EQ" => "EQUITY",
                "FUT" => "FUTURES",
                _ => "OPTIONS"
            };

            // Built from the current, unsaved form values, so a manual send does not require
            // saving the alert first.
            var signalData = new SignalData
            {
                Symbol = symbol,
                Action = action,
                Quantity = quantity,
                OrderType = cmbOrderType.SelectedIndex == 0 ? OrderType.Market : OrderType.Limit,
                Timestamp = DateTime.Now,
                BarNumber = 0,
                StrategyName = $"Manual_{cmbIndicator.Text}_{(cmbMethod.SelectedItem as ComboBoxItem)?.Content}",
                StrategySessionId = "manual"
            };

            // A non-integer ATM text gives an offset of 0, e.g. "-2" gives -2 while "" or "ATM"
            // gives 0.
            var instrumentConfig = new InstrumentConfiguration
            {
                InstrumentType = instrumentType,
                Exchange = contractConfig.Exchange,
                Segment = contractConfig.Segment,
                Symbol = symbol,
                Contract = contractConfig.Contract,
                Expiry = contractConfig.Expiry,
                OptionType = contractConfig.OptionType,
                ATMOffset = int.TryParse(contractConfig.ATM, out var atm) ? atm : 0
            };

            // A null option transaction becomes an empty string.
            var signalConfig = new SignalConfiguration { InstrumentConfig = instrumentConfig, CallTypeOverride = contractConfig.OptionTransaction ?? "" };

            // The same instrument settings serve all four signal slots, the buy slot using the
            // original and the other three using clones of it.
            var apiConfig = new APITradingConfiguration
            {
                TargetBroker = "VelnoVex",
                ApiToken = apiToken,
                DefaultQuantity = quantity,
                BuySignal = signalConfig,
                SellSignal = signalConfig.Clone(),
                BuyExitSignal = signalConfig.Clone(),
                SellExitSignal = signalConfig.Clone(),
            };
            // The whole trading configuration travels with the signal under this key rather than
            // through separate arguments.
            signalData.CustomParameters["APIConfiguration"] = apiConfig;

            // The finally block re-enables the button on every path through the try, including the
            // early returns when the router or adapter is missing.
            try
            {
                btnManualSend.IsEnabled = false;
                btnManualSend.Content = "Sending...";

                var router = ServiceLocator.GetService<ISignalRouter>();
                if (router == null)
                {
                    MessageBox.Show("Signal router not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                var adapter = router.GetAdapter("VelnoVex");
                if (adapter == null)
                {
                    MessageBox.Show("VelnoVex broker adapter not found.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Connects with the form's token only when the adapter reports no connection; an
                // already connected adapter keeps its existing session.
                if (!adapter.IsConnected)
                    await adapter.ConnectAsync(new BrokerConfig { ApiKey = apiToken });

                var result = await adapter.SendSignalAsync(signalData);

                if (result.Success)
                    MessageBox.Show($"Manual {actionName} order sent successfully.\nOrder ID: {result.OrderId}", "Manual Order", MessageBoxButton.OK, MessageBoxImage.Information);
                else
                    MessageBox.Show($"Manual order failed: {result.ErrorMessage}", "Manual Order", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Connection and send failures are shown to the user instead of escaping the async
                // void handler.
                MessageBox.Show($"Error sending manual order: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                btnManualSend.IsEnabled = true;
                btnManualSend.Content = "Send Order";
            }
        }

        // ---- Original helpers ----

        private void PopulateIndicatorList()
        {
            // Merges indicators and overlays, removes duplicate names and sorts them before adding
            // them as plain string items.
            var allIndicators = IndicatorDefinitions.GetAvailableIndicators()
                .Concat(IndicatorDefinitions.GetAvailableOverlays())
                .Distinct()
                .OrderBy(x => x);
            foreach (var ind in allIndicators)
                cmbIndicator.Items.Add(ind);
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Name and quantity are the only fields validated; quantity must parse as a positive
            // integer, so "0" or "5.5" is rejected.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("Please enter an alert name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!int.TryParse(txtQuantity.Text, out var qty) || qty <= 0)
            {
                MessageBox.Show("Please enter a valid quantity.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var direction = TradeDirection.Both;
            if (rbLongOnly.IsChecked == true) direction = TradeDirection.Long;
            else if (rbShortOnly.IsChecked == true) direction = TradeDirection.Short;

            // Editing mutates the passed-in definition, so the caller's object changes only once
            // the save passes validation.
            var alert = _existing ?? new AlertDefinition();
            alert.Name = txtName.Text.Trim();
            alert.IndicatorName = cmbIndicator.Text?.Trim() ?? "";
            // With no method selected the method falls back to "ZeroCross".
            alert.MethodName = (cmbMethod.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "ZeroCross";
            alert.Parameters = ParseParameters(txtParams.Text);
            alert.Symbol = txtSymbol.Text.Trim();
            alert.Quantity = qty;
            alert.Direction = direction;
            alert.OrderType = cmbOrderType.SelectedIndex == 0 ? OrderType.Market : OrderType.Limit;
            alert.BuyContract = ReadContractFromTab("Buy");
            alert.BuyExitContract = ReadContractFromTab("Buy Exit");
            alert.SellContract = ReadContractFromTab("Sell");
            alert.SellExitContract = ReadContractFromTab("Sell Exit");
            alert.ApiToken = txtApiToken.Text.Trim();
            alert.DataSource = (cmbDataSource.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Web5m";
            // Non-numeric compression text is stored as 0.
            alert.Compression = int.TryParse(txtCompression.Text, out var comp) ? comp : 0;
            alert.LastModified = DateTime.Now;

            Alert = alert;
            // Setting DialogResult before Close lets a caller using ShowDialog see true and then
            // read Alert.
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Alert is not assigned here, so a cancelled dialog reports false with Alert still
            // null.
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Keeps only comma-separated pairs with exactly one '=' and an integer value; later
        /// duplicates overwrite earlier ones, e.g. "a=1, b=x, c=2=3, a=5" yields {a=5}.
        /// </summary>
        private static Dictionary<string, int> ParseParameters(string text)
        {
            var dict = new Dictionary<string, int>();
            if (string.IsNullOrWhiteSpace(text)) return dict;
            foreach (var pair in text.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = pair.Trim().Split('=');
                if (parts.Length == 2 && int.TryParse(parts[1].Trim(), out int val))
                    dict[parts[0].Trim()] = val;
            }
            return dict;
        }

        /// <summary>
        /// Compares item content as exact, case-sensitive text and selects the first match; when
        /// nothing matches, the current selection is left unchanged.
        /// </summary>
        private static void SelectComboItem(ComboBox combo, string value)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is ComboBoxItem item && item.Content?.ToString() == value)
                { combo.SelectedIndex = i; break; }
            }
        }
    }
}
