using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Services;

namespace BrivaNex.RotationEngine.Core;

/// <summary>
/// Main orchestrator for the backtest process
/// </summary>
public class BacktestEngine
{
    private readonly BacktestConfiguration _config;
    private readonly IRebalancingStrategy _strategy;
    private readonly IAllocationStrategy _allocationStrategy;
    private readonly PortfolioManager _portfolio;
    private readonly IPerformanceTracker _performanceTracker;
    private readonly CsvDataLoader _dataLoader;
    private readonly ProviderDataLoader _webDataLoader;
    private readonly IWebDataProvider _webDataProvider;
    private readonly IDataCompressor _dataCompressor;
    private List<PriceData>? _filterIndexData;

    public BacktestEngine(
        BacktestConfiguration config,
        IRebalancingStrategy strategy,
        IAllocationStrategy allocationStrategy,
        IWebDataProvider webDataProvider,
        IDataCompressor dataCompressor)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
        _allocationStrategy = allocationStrategy ?? throw new ArgumentNullException(nameof(allocationStrategy));
        _portfolio = new PortfolioManager(_config.InitialCash, _config.TransactionCostPercent ?? 0);
        _performanceTracker = new PerformanceTracker();
        _dataLoader = new CsvDataLoader();
        _webDataProvider = webDataProvider ?? throw new ArgumentNullException(nameof(webDataProvider));
        _webDataLoader = new ProviderDataLoader(webDataProvider);
        _dataCompressor = dataCompressor ?? throw new ArgumentNullException(nameof(dataCompressor));
    }

    /// <summary>
    /// Runs the backtest with progress reporting
    /// </summary>
    public async Task<BacktestResults> RunBacktestAsync(
        IProgress<int>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Validate configuration
        _config.Validate();

        // Load price data (from Web EOD API or CSV files based on configuration)
        Dictionary<string, List<PriceData>> priceData;
        
        if (_config.UseWebEOD)
        {
            if (_config.UseLiveTradingMode)
            {
                // Live trading mode: load EOD data + today's 5-minute data
                priceData = await LoadLiveTradingDataAsync();
            }
            else
            {
                // Regular backtest mode: load EOD data from API
                priceData = await _webDataLoader.LoadDataAsync(
                    _config.Symbols,
                    _config.StartDate.AddDays(-_config.MomentumLookback - 50), // Extra buffer for data requirements
                    _config.EndDate);
            }
        }
        else
        {
            // Use CSV file loading
            priceData = await _dataLoader.LoadDataAsync(
                _config.DataPath,
                _config.Symbols,
                _config.StartDate.AddDays(-_config.MomentumLookback - 50), // Extra buffer for data requirements
                _config.EndDate);
        }

        // Load regime index data only if specified (but don't add to price data for trading)
        if (!string.IsNullOrEmpty(_config.RegimeIndex))
        {
            Dictionary<string, List<PriceData>>? regimeData = null;
            
            if (_config.UseWebEOD)
            {
                if (_config.UseLiveTradingMode)
                {
                    // Live trading mode: load regime index EOD data + today's data
                    regimeData = await _webDataLoader.LoadDataAsync(
                        new List<string> { _config.RegimeIndex },
                        _config.StartDate.AddDays(-_config.MomentumLookback - 50),
                        _config.EndDate);
                }
                else
                {
                    // Regular backtest mode: load regime index EOD data
                    regimeData = await _webDataLoader.LoadDataAsync(
                        new List<string> { _config.RegimeIndex },
                        _config.StartDate.AddDays(-_config.MomentumLookback - 50),
                        _config.EndDate);
                }
            }
            else
            {
                // Use CSV file loading
                regimeData = await _dataLoader.LoadDataAsync(
                    _config.DataPath,
                    new List<string> { _config.RegimeIndex },
                    _config.StartDate.AddDays(-_config.MomentumLookback - 50),
                    _config.EndDate);
            }

            // Only add regime index data if it has sufficient data, but keep it separate from trading symbols
            if (regimeData != null && regimeData.ContainsKey(_config.RegimeIndex))
            {
                // The regime index is merged into priceData, so it counts toward the union of
                // trading dates. FilterSymbolsWithSufficientData keeps it out of the ranked
                // symbols unless it is also one of the configured symbols.
                priceData[_config.RegimeIndex] = regimeData[_config.RegimeIndex];
            }
        }

        _filterIndexData = await RotationRules.LoadFilterIndexAsync(_config, symbols => _config.UseWebEOD
            ? _webDataLoader.LoadDataAsync(symbols, _config.StartDate.AddDays(-_config.MomentumLookback - 50), _config.EndDate)
            : _dataLoader.LoadDataAsync(_config.DataPath, symbols, _config.StartDate.AddDays(-_config.MomentumLookback - 50), _config.EndDate));

        // Checked after the regime merge, so a run with only regime-index data gets past this
        // check.
        if (priceData.Count == 0)
        {
            throw new InvalidOperationException("No valid price data loaded");
        }

        // Filter symbols that have sufficient data
        var validSymbols = FilterSymbolsWithSufficientData(priceData, _config.StartDate, _config.MomentumLookback);

        // Fewer valid symbols than TopN would leave allocation slots that can never be filled, so
        // the run stops here.
        if (validSymbols.Count < _config.TopN)
        {
            throw new InvalidOperationException(
                $"Insufficient symbols with data. Found {validSymbols.Count}, need {_config.TopN}");
        }

        // Generate rebalance dates
        var rebalanceDates = GenerateRebalanceDates(priceData, _config.StartDate, _config.EndDate, _config.NumDays, _config.MomentumLookback);

        if (rebalanceDates.Count == 0)
        {
            throw new InvalidOperationException("No valid rebalancing dates found");
        }

        // Execute backtest
        return await ExecuteBacktestAsync(priceData, validSymbols, rebalanceDates, progress, cancellationToken);
    }

    private async Task<BacktestResults> ExecuteBacktestAsync(
        Dictionary<string, List<PriceData>> priceData,
        List<string> validSymbols,
        List<DateTime> rebalanceDates,
        IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        var equityCurve = new List<(DateTime Date, double Equity)>();
        
        // Calculate excluded symbols
        var excludedSymbols = _config.Symbols.Except(validSymbols).ToList();

        // Reset portfolio
        _portfolio.Reset(_config.InitialCash);
        var stockFilterSummary = RotationRules.NewSummary(_config);

        for (int i = 0; i < rebalanceDates.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var rebalanceDate = rebalanceDates[i];

            // Stop-loss / take-profit exits on the days since the previous rebalance
            if (i > 0)
            {
                RotationRules.ApplyExits(_config, _portfolio, priceData, rebalanceDates[i - 1], rebalanceDate);
            }
            var tradesBefore = _portfolio.Trades.Count;
            var regimeBullish = RotationRules.RegimeState(_config, priceData, rebalanceDate);

            // Liquidate all positions at current prices
            _portfolio.Liquidate(rebalanceDate, priceData);

            // Rank symbols
            var rankedSymbols = _strategy.RankSymbols(
                priceData,
                rebalanceDate,
                validSymbols,
                _config.MomentumLookback);

            // Select top N symbols (none when the regime is bearish, filtered when stock filters are on)
            var topSymbols = regimeBullish == false
                ? new List<string>()
                : RotationRules.SelectSymbols(_config, rankedSymbols, priceData, _filterIndexData, rebalanceDate, stockFilterSummary);

            // Calculate allocation per symbol
            var allocationPerSymbol = _allocationStrategy.CalculateAllocation(
                _portfolio.Cash,
                _config.InitialCash,
                _config.TopN);

            // Buy top N symbols
            foreach (var symbol in topSymbols)
            {
                // Only ranked symbols are looked up here, so the strategy is expected to return
                // symbols that are keys of priceData; an unknown symbol throws
                // KeyNotFoundException.
                var symbolPrices = priceData[symbol];
                // If the symbol has no bar on the rebalance date, the nearest bar in either
                // direction is used, so a buy can be priced from a later day's close.
                var currentPrice = GetPriceOnDate(symbolPrices, rebalanceDate);

                if (currentPrice != null)
                {
                    // Calculate shares to buy (equal allocation)
                    var shares = (int)(allocationPerSymbol / currentPrice.Close);

                    // A price above the allocation gives zero shares and the symbol is skipped for
                    // this period, leaving its slice in cash.
                    if (shares > 0)
                    {
                        _portfolio.Buy(rebalanceDate, symbol, currentPrice.Close, shares);
                    }
                }
            }

            foreach (var trade in _portfolio.Trades.Skip(tradesBefore))
            {
                trade.RegimeActive = regimeBullish;
            }

            // Record equity
            var portfolioValue = _portfolio.GetPortfolioValue(rebalanceDate, priceData);
            // Equity is recorded after the buys, at the same prices used on this date.
            equityCurve.Add((rebalanceDate, portfolioValue));

            // Report progress
            progress?.Report((i + 1) * 100 / rebalanceDates.Count);
        }

        // Calculate days from last trade to data end
        int? daysFromLastTradeToDataEnd = RotationRules.DaysFromLastTradeToDataEnd(_portfolio, priceData, rebalanceDates);

        // Stop-loss / take-profit exits on the days after the last rebalance
        RotationRules.ApplyExits(_config, _portfolio, priceData, rebalanceDates[^1], _config.EndDate.AddDays(1));

        // Generate paired trades
        var pairedTrades = GeneratePairedTrades(_portfolio.Trades);

        // Calculate metrics
        var metrics = _performanceTracker.CalculateMetrics(
            equityCurve,
            pairedTrades,
            _config.InitialCash);
        RotationRules.AddCostFigures(metrics, _portfolio.TotalTransactionCosts, pairedTrades, equityCurve, _config.InitialCash);

        // In live trading mode, set 5 min NA on last trade only if symbol is in the missing list
        if (_config.UseLiveTradingMode && _symbolsMissing5MinData.Any() && _portfolio.Trades.Any())
        {
            var today = DateTime.Today;
            // Only the single latest trade is tagged, and only when it is dated today by the
            // system clock, not by EndDate.
            var lastTrade = _portfolio.Trades.OrderByDescending(t => t.Date).FirstOrDefault();
            if (lastTrade != null && lastTrade.Date.Date == today && _symbolsMissing5MinData.Contains(lastTrade.Symbol))
            {
                lastTrade.LiveUpdate = "5min NA";
            }
        }

        // If there are no rebalance dates, LastOrDefault gives a default tuple, so FinalEquity
        // would be 0. The caller already throws earlier in that case.
        return new BacktestResults
        {
            EquityCurve = equityCurve,
            Trades = _portfolio.Trades,
            PairedTrades = pairedTrades,
            Metrics = metrics,
            SymbolsMissing5MinData = _symbolsMissing5MinData,
            StockFilterSummary = stockFilterSummary,
            ExcludedSymbols = excludedSymbols,
            BacktestStartDate = _config.StartDate,
            BacktestEndDate = _config.EndDate,
            StrategyUsed = _strategy.GetName(),
            AllocationMethod = _allocationStrategy.GetName(),
            InitialCash = _config.InitialCash,
            FinalEquity = equityCurve.LastOrDefault().Equity,
            DaysFromLastTradeToDataEnd = daysFromLastTradeToDataEnd
        };
    }

    /// <summary>
    /// Filters symbols that have sufficient historical data
    /// </summary>
    private List<string> FilterSymbolsWithSufficientData(
        Dictionary<string, List<PriceData>> priceData,
        DateTime startDate,
        int lookback)
    {
        var validSymbols = new List<string>();

        // Get ALL trading dates from all symbols
        var allTradingDates = priceData
            .SelectMany(kvp => kvp.Value.Select(p => p.Date.Date))
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Find the actual start date for trading (first trading date >= startDate)
        var actualStartDate = allTradingDates.FirstOrDefault(d => d >= startDate.Date);
        // DateTime default is 0001-01-01, which here means no date on or after startDate exists.
        if (actualStartDate == default)
        {
            return validSymbols; // No trading data after startDate
        }

        foreach (var kvp in priceData.Where(entry => entry.Key != _config.RegimeIndex || _config.Symbols.Contains(entry.Key)))
        {
            var symbol = kvp.Key;
            var prices = kvp.Value;

            // Count all available data points up to the actual rebalancing start date
            // This simulates how a live trader would see data as it becomes available
            var availableDates = prices.OrderBy(p => p.Date).Where(p => p.Date.Date <= actualStartDate).ToList();

            // Requires strictly more than lookback bars up to and including the first trading
            // date. Example: with a lookback of 20, 21 bars pass and 20 fail.
            if (availableDates.Count > lookback)
            {
                validSymbols.Add(symbol);
            }
        }

        return validSymbols;
    }

    /// <summary>
    /// Generates dates for rebalancing based on NumDays interval
    /// </summary>
    private List<DateTime> GenerateRebalanceDates(
        Dictionary<string, List<PriceData>> priceData,
        DateTime startDate,
        DateTime endDate,
        int? numDays,
        int lookbackPeriod)
    {
                        // Step 1: Extract raw trading dates from cache (includes all available data)
        var allTradingDates = priceData
            .SelectMany(kvp => kvp.Value.Select(p => p.Date.Date))
            .Distinct()
            .OrderBy(d => d)
            .ToList();

        // Step 2: Find first valid trading date after startDate
        var actualStartDate = allTradingDates.FirstOrDefault(d => d >= startDate.Date);
        if (actualStartDate == default)
        {
            throw new InvalidOperationException($"No trading data found on or after {startDate:yyyy-MM-dd}");
        }
        
        // Step 3: Skip first N days to ensure all symbols have sufficient lookback data
        var firstTradeIndex = allTradingDates.IndexOf(actualStartDate) + lookbackPeriod;
        // Throws rather than returning an empty list, so this path never reaches the "No valid
        // rebalancing dates" check in the caller.
        if (firstTradeIndex >= allTradingDates.Count)
        {
            throw new InvalidOperationException($"Insufficient data: Need at least {lookbackPeriod} days of data before trading can begin");
        }
        var firstTradeDate = allTradingDates[firstTradeIndex];
        
        // Step 4: Filter to trading window (firstTradeDate to endDate)
        var tradingDates = allTradingDates.Where(d => d >= firstTradeDate && d <= endDate.Date).ToList();

        // Step 5: Apply NumDays filter if configured (for periodic rebalancing)
        if (numDays.HasValue && numDays.Value > 0)
        {
            var filteredDates = new List<DateTime>();
            // Takes every numDays-th trading date, counted from the first trading date. Example:
            // with numDays 5 and 12 trading dates, indexes 0, 5 and 10 are used. A null or
            // non-positive numDays rebalances daily.
            for (int i = 0; i < tradingDates.Count; i += numDays.Value)
            {
                filteredDates.Add(tradingDates[i]);
            }
            return filteredDates;
        }

        // Default: Return all trading dates for daily rebalancing
        return tradingDates;
    }

    /// <summary>
    /// Converts trade data to paired trades for reporting
    /// </summary>
    private List<PairedTrade> GeneratePairedTrades(List<TradeData> trades)
    {
        var pairedTrades = new List<PairedTrade>();

        // Group by symbol to match buys with sells
        foreach (var symbolGroup in trades.Where(t => t.Action == "BUY").GroupBy(t => t.Symbol))
        {
            var buys = symbolGroup.OrderBy(t => t.Date).ToList();
            // Buys and sells are paired by order within each symbol: the i-th buy goes with the
            // i-th sell. A still-open final buy has no sell and is left out.
            var sells = trades.Where(t => t.Action == "SELL" && t.Symbol == symbolGroup.Key)
                .OrderBy(t => t.Date).ToList();

            // Match buys with sells chronologically
            for (int i = 0; i < Math.Min(buys.Count, sells.Count); i++)
            {
                var buy = buys[i];
                var sell = sells[i];

                pairedTrades.Add(new PairedTrade
                {
                    Symbol = buy.Symbol,
                    EntryDate = buy.Date,
                    ExitDate = sell.Date,
                    EntryPrice = buy.Price,
                    ExitPrice = sell.Price,
                    Shares = Math.Min(buy.Shares, sell.Shares),
                    Pnl = sell.Pnl ?? 0,
                    ReturnPct = sell.ReturnPct ?? 0,
                    HoldingDays = sell.HoldingDays ?? 0
                });
            }
        }

        return pairedTrades;
    }

    /// <summary>
    /// Gets price data for a specific date, or the closest available date
    /// </summary>
    private PriceData? GetPriceOnDate(List<PriceData> prices, DateTime targetDate)
    {
        // An exact calendar-date match wins. Otherwise the bar with the smallest absolute day
        // distance is taken, and on a tie OrderBy keeps the earlier list position. An empty list
        // returns null.
        return prices.FirstOrDefault(p => p.Date.Date == targetDate.Date) ??
               prices.OrderBy(p => Math.Abs((p.Date.Date - targetDate.Date).TotalDays)).FirstOrDefault();
    }

    /// <summary>
    /// Track symbols that are in the portfolio but missing 5-minute data for today
    /// </summary>
    private List<string> _symbolsMissing5MinData = new();

    private async Task<Dictionary<string, List<PriceData>>> LoadLiveTradingDataAsync()
    {
        // For live trading, load EOD data from yesterday and today for all symbols
        var eodEndDate = _config.EndDate.AddDays(-1); // Yesterday for EOD
        var eodData = await _webDataLoader.LoadDataAsync(
            _config.Symbols,
            _config.StartDate.AddDays(-_config.MomentumLookback - 50),
            eodEndDate);

        // Load today's 5-minute data through the data provider
        var todayDate = _config.EndDate.Date;
        // The intraday window starts at a fixed 09:15 on EndDate's date and ends at the current
        // local time.
        var todayStart = todayDate.AddHours(9).AddMinutes(15); // Market open
        var todayEnd = DateTime.Now; // Use current live time

        var missingSymbols = new List<string>();

        foreach (var symbol in _config.Symbols)
        {
            try
            {
                // Get today's 5-minute data through the data provider
                var stockData = await _webDataProvider.Get5MinDataAsync(symbol, todayStart, todayEnd);
                
                if (stockData != null && stockData.Count > 0)
                {
                    // Convert to MarketData format and compress to daily
                    var marketData = ProviderDataLoader.ToMarketData(stockData);
                    // CompressToDaily is given today as both bounds, so only the first daily bar
                    // is used below.
                    var dailyData = _dataCompressor.CompressToDaily(marketData, todayDate, todayDate);
                    
                    if (dailyData.Count > 0)
                    {
                        var todayPriceData = new PriceData
                        {
                            Date = dailyData.First().DateTime,
                            Open = dailyData.First().Open,
                            High = dailyData.First().High,
                            Low = dailyData.First().Low,
                            Close = dailyData.First().Close,
                            Volume = dailyData.First().Volume
                        };
                        
                        // Add today's data to existing EOD data
                        if (eodData.ContainsKey(symbol))
                        {
                            // The bar is appended at the end, which keeps each list in date order
                            // only if the EOD data is already ascending.
                            eodData[symbol].Add(todayPriceData);
                        }
                        else
                        {
                            eodData[symbol] = new List<PriceData> { todayPriceData };
                        }
                    }
                }
                else
                {
                    // No 5-minute data available for today - forward fill from yesterday's EOD with zero volume
                    if (eodData.ContainsKey(symbol) && eodData[symbol].Count > 0)
                    {
                        // Last() is taken as the latest close, which assumes the loader returns
                        // bars in ascending date order.
                        var yesterday = eodData[symbol].Last();
                        var todayForwardFilled = new PriceData
                        {
                            Date = todayDate,
                            Open = yesterday.Close, // Forward fill: previous close = today's open
                            High = yesterday.Close,
                            Low = yesterday.Close,
                            Close = yesterday.Close,
                            Volume = 0 // Zero volume indicates no actual trading data
                        };
                        
                        eodData[symbol].Add(todayForwardFilled);
                        missingSymbols.Add(symbol);
                    }
                    else
                    {
                        // A symbol with neither intraday nor EOD data gets no bar for today, but
                        // it is still flagged as missing.
                        missingSymbols.Add(symbol);
                    }
                }
            }
            catch (Exception)
            {
                // If we can't get 5-minute data for this symbol, forward fill from yesterday's EOD
                if (eodData.ContainsKey(symbol) && eodData[symbol].Count > 0)
                {
                    var yesterday = eodData[symbol].Last();
                    var todayForwardFilled = new PriceData
                    {
                        Date = todayDate,
                        Open = yesterday.Close, // Forward fill: previous close = today's open
                        High = yesterday.Close,
                        Low = yesterday.Close,
                        Close = yesterday.Close,
                        Volume = 0 // Zero volume indicates no actual trading data
                    };
                    
                    eodData[symbol].Add(todayForwardFilled);
                    missingSymbols.Add(symbol);
                }
                else
                {
                    missingSymbols.Add(symbol);
                }
            }
        }

        // Track symbols missing 5-minute data for today (for "5min N/A" annotation)
        // This is used to set LiveUpdate = "5min NA" on today's trade only
        if (missingSymbols.Count > 0)
        {
            // Store missing symbols for today's trade annotation
            _symbolsMissing5MinData = missingSymbols;
        }
        
        return eodData;
    }
}
