using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrivaNex.AlgoSetup.Models;
using BrivaNex.AlgoSetup.Methods;
using BrivaNex.BrokerLink.Models;
using BrivaNex.BrokerLink.Interfaces;
using BrivaNex.Models;
using BrivaNex.SignalAlerts.Services;
using BLModels = BrivaNex.BrokerLink.Models;

namespace BrivaNex.AlgoSetup;

/// <summary>
/// Turns raw rule output into position changes limited by the configured direction. Each resulting
/// action is routed to the broker or logged as an alert, and SignalFired is raised for it.
/// </summary>
public class SignalMonitor
{
    private readonly SignalConfig _config;
    private readonly ISignalRouter? _router;
    /// <summary>
    /// Changed only by EvaluateAsync and ResumePosition. WarmUp simulates state without touching
    /// this field.
    /// </summary>
    private PositionState _state = PositionState.Flat;
    /// <summary>True while armed and listening for crossovers. Use Disarm() to pause.</summary>
    private bool _isArmed = true;

    /// <summary>Expose armed state for UI synchronization.</summary>
    public bool IsArmed => _isArmed;

    /// <summary>The signal configuration for this monitor. Used by ReArm to update settings in-place.</summary>
    public SignalConfig Config => _config;

    public event EventHandler<SignalFiredEventArgs>? SignalFired;
    public string ChartId => _config.ChartId;
    public PositionState CurrentState => _state;
    public string LastSignalAction => _lastSignalAction;
    public DateTime LastSignalTime => _lastSignalTime;
    public double EntryPrice => _entryPrice;
    /// <summary>Current brick close price — updated on each tick from SetCurrentPrice.</summary>
    public double CurrentPrice => _currentPrice;

    /// <summary>
    /// Implied position state after WarmUp loop — Flat if WarmUp had no data or found no signals.
    /// Used when resuming to force a first-tick exit for stale Long positions.
    /// </summary>
    public PositionState WarmUpImpliedPosition => _warmUpImpliedPosition;

    /// <summary>
    /// Raw trend direction from the most recent indicator value — independent of position state.
    /// Used by SimPos cell to detect Flat→TrendingLong AND TrendingLong→TrendingShort.
    /// </summary>
    public string? CurrentTrendDirection => _currentTrendDirection switch
    {
        BrokerLink.Models.SignalAction.BuyLong => "Long",
        BrokerLink.Models.SignalAction.SellShort => "Short",
        _ => "-", // Sideways, Flat, or null → invalid
    };

    /// <summary>Update the current price without evaluating a signal. Used by live tick flow.</summary>
    public void SetCurrentPrice(double price)
    {
        // Zero or negative prices are ignored, so a missing tick keeps the last good price.
        if (price > 0) _currentPrice = price;
    }

    private string _lastSignalAction = "None";
    private DateTime _lastSignalTime = DateTime.MinValue;
    private double _entryPrice = 0.0;
    private double _currentPrice = 0.0;
    private PositionState _warmUpImpliedPosition;
    /// <summary>Raw trend direction from most recent EvaluateLive — independent of position state.</summary>
    private BrokerLink.Models.SignalAction? _currentTrendDirection = null;

    public SignalMonitor(SignalConfig config, ISignalRouter? router)
    {
        // The router is optional. Without one, signals from a setup with a token are logged as
        // failures.
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _router = router;
    }

    /// <summary>
    /// Replays historical indicator values through the rule to derive correct position state.
    /// Call this BEFORE the monitor is active — it is NOT an EvaluateAsync replacement.
    /// Does NOT fire signals. Call from UI thread before adding to _monitors.
    ///
    /// After calling, WarmUpImpliedPosition reflects the position as if all history had been
    /// processed with Direction honored. Subsequent EvaluateAsync calls work normally.
    /// </summary>
    /// <param name="recentValues">
    /// Indicator values in chronological order, e.g. last 50 bars.
    /// Pass at least enough history to cross a zero line / overbought / oversold.
    /// </param>
    public void WarmUp(List<double> recentValues)
    {
        // Null or empty history leaves WarmUpImpliedPosition unchanged.
        if (recentValues == null || recentValues.Count == 0) return;

        var simulatedState = PositionState.Flat;

        foreach (var indicatorValue in recentValues)
        {
            // Warm-up feeds the same rule instance that live evaluation uses, so any history the
            // rule keeps carries over into live ticks.
            var raw = _config.Rule.EvaluateLive(indicatorValue, _config.AlgoSetupParameters);
            if (raw == null) continue;

            // Track current trend direction from raw rule output (independent of state)
            _currentTrendDirection = raw;

            // Runs the same transition table as live evaluation, so the implied position matches
            // what live signals would have produced.
            var (actions, nextState) = ResolveActions(raw.Value, simulatedState, _config.Direction);

            if (actions.Length == 0) continue;
            simulatedState = nextState;
        }

        _warmUpImpliedPosition = simulatedState;
    }

    /// <summary>
    /// Resume an existing position without firing a signal.
    /// This prevents a spurious exit and double-entry on CandleAgt restart.
    /// </summary>
    public void ResumePosition(PositionState state, double entryPrice = 0.0)
    {
        // Resuming Flat is a no-op, so existing state and entry price are kept.
        if (state == PositionState.Flat) return;
        _state = state;
        _entryPrice = entryPrice;
        _lastSignalAction = state == PositionState.Long ? "BuyLong (resumed)" : "SellShort (resumed)";
        // No entry bar time is known for a resumed position, so the arming time is recorded
        // instead.
        _lastSignalTime = _config.ArmedAt;
    }

    /// <summary>
    /// The set of single-series and multiseries rules that are wired into this
    /// monitor's main <see cref="EvaluateAsync"/> path.
    /// </summary>
    public static IReadOnlyList<string> LiveSupportedRules => _liveSupportedRules;
    /// <summary>
    /// Keep in step with the cases in CreateFreshRule. A name listed here but missing there gets a
    /// null rule.
    /// </summary>
    private static readonly string[] _liveSupportedRules = new[] { "Direction", "ZeroCross", "OBOS", "Sustain", "TwoLineCross" };

    /// <summary>
    /// True when a chart-aware caller can safely create a live SignalMonitor for the given
    /// method. Used to gate the Create Setup dialog dropdowns.
    /// </summary>
    public static bool IsRuleSupportedLive(string? methodName)
    {
        if (string.IsNullOrEmpty(methodName)) return false;
        // The match is exact and case-sensitive.
        return Array.IndexOf(_liveSupportedRules, methodName) >= 0;
    }

    /// <summary>
    /// Resolves the (mainPlot, upperBandPlot) pair that a multi-series method should use for
    /// a given indicator, by consulting the indicator's registered signal presets.
    /// Returns nulls when the method is not TwoLineCross, or no preset declares both plots.
    /// </summary>
    public static (string? MainPlot, string? UpperBandPlot) GetDeltaPlots(
        string? indicatorName,
        string? methodName)
    {
        // Only TwoLineCross needs a main plot and an upper-band plot.
        if (methodName != "TwoLineCross" || string.IsNullOrEmpty(indicatorName))
            return (null, null);

        // Indicators are searched before overlays, and the first preset that lists the method
        // wins.
        var indicator = IndicatorDefinitions.GetIndicator(indicatorName)
                     ?? IndicatorDefinitions.GetOverlay(indicatorName);
        var preset = indicator?.SignalMethodPresets?
            .FirstOrDefault(p => p.RuleNames != null && p.RuleNames.Contains(methodName));

        if (preset != null && !string.IsNullOrEmpty(preset.MainPlot) && !string.IsNullOrEmpty(preset.UpperBandPlot))
            return (preset.MainPlot, preset.UpperBandPlot);

        return (null, null);
    }

    /// <summary>
    /// True when the (indicator, method) pair is one the user can pick in the Create Setup UI
    /// AND that the live monitor can actually evaluate right now. Rejects TwoLineCross on an
    /// indicator without a preset declaring both plots.
    /// </summary>
    public static bool IsPresetSupportedLive(string? indicatorName, string? methodName)
    {
        if (!IsRuleSupportedLive(methodName)) return false;
        // The other supported rules need no plot pair.
        if (methodName != "TwoLineCross") return true;

        var (main, upper) = GetDeltaPlots(indicatorName, methodName);
        return main != null && upper != null;
    }

    /// <summary>
    /// Returns <paramref name="baseParams"/> extended with defaults for every parameter
    /// declared in the indicator's ParameterNames. Used when resuming a persisted setup
    /// or restoring a pinned DataGrid cell — the persisted AlgoSetupParameters dict is
    /// sparse (contains only the non-Method keys the user actually touched in the form),
    /// and JsonIndicatorStrategy.Initialize indexes parameters by name. A missing key
    /// throws KeyNotFoundException on the first tick, so live evaluation dies silently.
    ///
    /// Resolution order per ParameterName, to keep restored setups bit-identical to what
    /// the user saw when they hit Create:
    ///   1. A preset's Fixed dictionary that lists the rule (matches the form's own
    ///      autofill — this is what the form shows in the parameter fields).
    ///   2. The indicator's DefaultSettings value.
    ///   3. Absent.
    /// Values are coerced via Convert.ToInt32 to match the setup dict's int schema.
    /// </summary>
    public static Dictionary<string, int> EnsureFullIndicatorParameters(
        string? indicatorName,
        string? methodName,
        Dictionary<string, int>? baseParams)
    {
        // Works on a copy, so the caller's dictionary is never modified.
        var result = baseParams == null
            ? new Dictionary<string, int>()
            : new Dictionary<string, int>(baseParams);

        var indicator = IndicatorDefinitions.GetIndicator(indicatorName)
                     ?? IndicatorDefinitions.GetOverlay(indicatorName);
        if (indicator?.Parameters == null) return result;

        var preset = indicator.SignalMethodPresets?
            .FirstOrDefault(p => p.RuleNames != null && p.RuleNames.Contains(methodName));

        foreach (var paramName in indicator.Parameters)
        {
            if (result.ContainsKey(paramName)) continue; // user-set key wins

            object? value = null;
            if (preset?.Fixed != null && preset.Fixed.TryGetValue(paramName, out var fixedVal))
                value = fixedVal;
            else if (indicator.DefaultSettings != null
                && indicator.DefaultSettings.TryGetValue(paramName, out var defaultVal))
                value = defaultVal;

            if (value == null) continue;
            // Doubles round to the nearest integer with ties to even, so 2.5 gives 2 and 3.5 gives
            // 4. Non-numeric or out-of-range values throw, and that key is left absent.
            try { result[paramName] = Convert.ToInt32(value); }
            catch { /* non-numeric — skip */ }
        }

        return result;
    }

    /// <summary>
    /// Creates a fresh stateless instance of the named rule for live-setup use.
    /// DirectionMethod accepts the isOverlay flag to pick the OBOS-locked overlay variant.
    /// </summary>
    internal static Methods.ISignalMethod? CreateFreshRule(string? methodName, bool isOverlay = false)
    {
        // Returns a new instance on each call, so live setups do not share the registry instances.
        // Unknown names give null.
        return methodName switch
        {
            "Direction" => new DirectionMethod("Direction", true, true, isOverlay: isOverlay),
            "ZeroCross" => new ZeroCrossMethod("ZeroCross", true, true),
            "OBOS" => new OBOSMethod("OBOS", true, true),
            "Sustain" => new SustainMethod("Sustain", true, true),
            "TwoLineCross" => new ZeroCrossMethod("ZeroCross", true, true),
            _ => null,
        };
    }

    public async Task EvaluateAsync(double indicatorValue, DateTime barTime, int barNumber, double currentPrice = 0)
    {
        // A disarmed monitor ignores input completely, including price and trend updates.
        if (!_isArmed) return;

        // Update current price whenever the caller provides one (live ticks / backtest bars)
        if (currentPrice > 0) _currentPrice = currentPrice;

        // A null result means the rule has no opinion, so trend, state and price-derived fields
        // stay as they were.
        var raw = _config.Rule.EvaluateLive(indicatorValue, _config.AlgoSetupParameters);
        if (raw == null) return;

        // Track current trend direction from raw rule output (independent of state).
        _currentTrendDirection = raw;

        var (actions, nextState) = ResolveActions(raw.Value, _state, _config.Direction);
        // With no action, the entry price stays unchanged and no event is raised.
        if (actions.Length == 0) return;

        // Set entry price on transition into a position — never on exits or reentry into same dir.
        if (nextState == PositionState.Long || nextState == PositionState.Short)
            _entryPrice = _currentPrice; // current brick close = best approximation
        else if (nextState == PositionState.Flat)
            _entryPrice = 0; // clear entry price only on Flat (not on Long↔Short reentry)

        // Captured before the state changes, so the log shows the transition, e.g. Long to Short.
        var positionBefore = _state.ToString();

        // State moves before routing. A disabled, failed or alert-only action does not roll it
        // back.
        _state = nextState;

        for (int i = 0; i < actions.Length; i++)
        {
            var action = actions[i];
            var contractCfg = _config.GetContractForAction(action);
            // Only an explicitly disabled contract skips its action. A null contract config still
            // fires.
            if (contractCfg is { IsEnabled: false }) continue;

            var signalData = BuildSignalData(action, barTime, barNumber);

            SignalResult result;
            // With no token nothing is routed, and the action is logged as a successful alert.
            if (string.IsNullOrWhiteSpace(_config.ApiToken))
            {
                result = SignalResult.CreateSuccess(null, "Alert only");
            }
            else if (_router != null)
            {
                result = await _router.RouteSignalAsync(signalData, RoutingMode.ExclusiveActive);
            }
            else
            {
                result = SignalResult.CreateFailure("No signal router available");
            }

            // Updated even when routing failed.
            _lastSignalAction = action.ToString();
            _lastSignalTime = barTime;

            // Handlers run synchronously before the next action is routed.
            SignalFired?.Invoke(this, new SignalFiredEventArgs
            {
                Entry = new SignalLogEntry
                {
                    Timestamp = barTime,
                    ChartId = _config.ChartId,
                    IndicatorName = _config.IndicatorName,
                    MethodName = _config.MethodName,
                    Symbol = _config.Symbol,
                    Action = action.ToString(),
                    Quantity = _config.Quantity,
                    BrokerResponse = result.BrokerResponse ?? "",
                    Success = result.Success,
                    ErrorMessage = result.ErrorMessage ?? "",
                    PositionBefore = positionBefore,
                    PositionAfter = _state.ToString(),
                    EntryPrice = _entryPrice,
                },
            });

            // Waits 100 ms between the exit and the opposite entry of a reversal pair, never after
            // the last action.
            if (i < actions.Length - 1)
                await Task.Delay(100);
        }
    }

    /// <summary>Disarms this monitor. Can be ReArmed by calling <see cref="SignalConfig.ReArm"/> and clearing UI state.</summary>
    public void Disarm()
    {
        _isArmed = false;
    }

    /// <summary>
    /// Combines the raw rule-output with the current position and direction constraint.
    /// Returns the actions to fire and the resulting next position state.
    /// </summary>
    private static (SignalAction[] Actions, PositionState NextState) ResolveActions(
        SignalAction rawSignal, PositionState state, TradeDirection direction)
    {
        // Repeating the current direction does nothing. An opposite or exit signal reverses under
        // Both, or goes Flat when only the held side is allowed. Example: Long with Both and
        // SellShort gives ExitLong then SellShort, ending Short. A held side that the direction
        // forbids never changes, and exit signals while Flat do nothing.
        switch (state)
        {
            case PositionState.Flat:
                if (rawSignal == SignalAction.BuyLong && (direction == TradeDirection.Both || direction == TradeDirection.Long))
                    return (new[] { SignalAction.BuyLong }, PositionState.Long);
                if (rawSignal == SignalAction.SellShort && (direction == TradeDirection.Both || direction == TradeDirection.Short))
                    return (new[] { SignalAction.SellShort }, PositionState.Short);
                return (Array.Empty<SignalAction>(), state);

            case PositionState.Long:
                if (rawSignal == SignalAction.BuyLong) return (Array.Empty<SignalAction>(), state);
                // An ExitLong signal also reverses to Short under Both, not just to Flat.
                if (rawSignal == SignalAction.SellShort || rawSignal == SignalAction.ExitLong)
                {
                    if (direction == TradeDirection.Both)
                        return (new[] { SignalAction.ExitLong, SignalAction.SellShort }, PositionState.Short);
                    if (direction == TradeDirection.Long)
                        return (new[] { SignalAction.ExitLong }, PositionState.Flat);
                }
                return (Array.Empty<SignalAction>(), state);

            case PositionState.Short:
                if (rawSignal == SignalAction.SellShort) return (Array.Empty<SignalAction>(), state);
                // An ExitShort signal also reverses to Long under Both.
                if (rawSignal == SignalAction.BuyLong || rawSignal == SignalAction.ExitShort)
                {
                    if (direction == TradeDirection.Both)
                        return (new[] { SignalAction.ExitShort, SignalAction.BuyLong }, PositionState.Long);
                    if (direction == TradeDirection.Short)
                        return (new[] { SignalAction.ExitShort }, PositionState.Flat);
                }
                return (Array.Empty<SignalAction>(), state);

            default:
                return (Array.Empty<SignalAction>(), state);
        }
    }

    private SignalData BuildSignalData(SignalAction action, DateTime barTime, int barNumber)
    {
        var signalData = new SignalData
        {
            Symbol = _config.Symbol,
            Action = action,
            Quantity = _config.Quantity,
            OrderType = _config.OrderType,
            Timestamp = barTime,
            BarNumber = barNumber,
            StrategyName = $"AlgoSetup_{_config.IndicatorName}_{_config.MethodName}",
            StrategySessionId = _config.ChartId
        };

        // Broker settings are attached only when a token exists, the same condition that decides
        // routing.
        if (!string.IsNullOrWhiteSpace(_config.ApiToken))
        {
            var apiConfig = new APITradingConfiguration
            {
                TargetBroker = "VelnoVex",
                ApiToken = _config.ApiToken,
                DefaultQuantity = _config.Quantity,
                BuySignal = BuildSignalConfig(_config.BuyContract),
                SellSignal = BuildSignalConfig(_config.SellContract),
                BuyExitSignal = BuildSignalConfig(_config.BuyExitContract),
                SellExitSignal = BuildSignalConfig(_config.SellExitContract)
            };
            signalData.CustomParameters["APIConfiguration"] = apiConfig;
        }

        return signalData;
    }

    private SignalConfiguration BuildSignalConfig(SignalContractConfig cc)
    {
        // A missing contract config falls back to the defaults below.
        cc ??= new SignalContractConfig();
        var segment = cc.Segment ?? "OPT";

        // Any segment other than EQ or FUT, including unknown ones, is sent as options.
        var instrumentType = segment switch
        {
            "EQ" => "EQUITY",
            "FUT" => "FUTURES",
            _ => "OPTIONS",
        };

        var iConfig = new InstrumentConfiguration
        {
            InstrumentType = instrumentType,
            Exchange = cc.Exchange ?? "NFO",
            Segment = segment,
            Symbol = _config.Symbol,
            Contract = cc.Contract ?? "NEAR",
            Expiry = cc.Expiry ?? "WEEKLY",
            OptionType = cc.OptionType ?? "CE",
            ATMOffset = int.TryParse(cc.ATM, out var atm) ? atm : 0
        };

        return new SignalConfiguration
        {
            InstrumentConfig = iConfig,
            CallTypeOverride = cc.OptionTransaction ?? ""
        };
    }
}
