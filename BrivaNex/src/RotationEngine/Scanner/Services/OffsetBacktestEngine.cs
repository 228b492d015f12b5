using BrivaNex.RotationEngine.Models;
using BrivaNex.RotationEngine.Interfaces;
using BrivaNex.RotationEngine.Core;
using BrivaNex.RotationEngine.Services;
using BrivaNex.Helpers;
using BrivaNex.Models;

namespace BrivaNex.RotationEngine.Scanner.Services
{
    /// <summary>
    /// Backtests a sell-all, buy-top-N rotation whose schedule is shifted by a number of trading
    /// days. One instance holds state from its last run in _actualOffsetStartDate and
    /// _symbolsMissing5MinData.
    /// </summary>
    public class OffsetBacktestEngine
    {
        private readonly BacktestConfiguration _config;
        private readonly IRebalancingStrategy _strategy;
        private readonly IAllocationStrategy _allocationStrategy;
        private readonly int _offsetDays;
        private readonly Core.PortfolioManager _portfolio;
        private readonly IPerformanceTracker _performanceTracker;
        private readonly CsvDataLoader _dataLoader;
        private readonly ProviderDataLoader _webDataLoader;
        private readonly IWebDataProvider _webDataProvider;
        private readonly IDataCompressor _dataCompressor;
        private List<PriceData>? _filterIndexData;
        private DateTime? _actualOffsetStartDate;
        private List<string> _symbolsMissing5MinData = new List<string>();

        public OffsetBacktestEngine(BacktestConfiguration config, IRebalancingStrategy strategy, 
            IAllocationStrategy allocationStrategy, int offsetDays,
            IWebDataProvider webDataProvider, IDataCompressor dataCompressor)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
            _allocationStrategy = allocationStrategy ?? throw new ArgumentNullException(nameof(allocationStrategy));
            _offsetDays = offsetDays;
            _portfolio = new Core.PortfolioManager(_config.InitialCash, _config.TransactionCostPercent ?? 0);
            _performanceTracker = new PerformanceTracker();
            _dataLoader = new CsvDataLoader();
            _webDataProvider = webDataProvider ?? throw new ArgumentNullException(nameof(webDataProvider));
            _webDataLoader = new ProviderDataLoader(webDataProvider);
            _dataCompressor = dataCompressor ?? throw new ArgumentNullException(nameof(dataCompressor));
        }

        public async Task<BacktestResults> RunOffsetBacktestAsync(IProgress<int>? progress = null, CancellationToken cancellationToken = default)
        {
            // Validation runs before any loading, so a bad configuration fails without network or
            // file access.
            _config.Validate();

            Dictionary<string, List<PriceData>> priceData;
            
            // Load data from either Web EOD or CSV based on configuration
            if (_config.UseWebEOD)
            {
                if (_config.UseLiveTradingMode)
                {
                    // In Live Trading mode: Load EOD data from WebEODProvider and 5-min data from Web5mMasterDataService
                    priceData = await LoadLiveTradingDataAsync();
                }
                else
                {
                    // Regular Web EOD mode: Load only EOD data
                    var progressReporter = progress != null ? new Progress<string>(msg => { /* Web loader uses string progress */ }) : null;
                    // The start is pulled back by lookback + offset + 50 calendar days so that
                    // enough trading-day history exists before StartDate; the extra 50 covers
                    // weekends and holidays. Example: lookback 60, offset 3 gives StartDate minus
                    // 113 days.
                    priceData = await _webDataLoader.LoadDataAsync(_config.Symbols, 
                        _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50), 
                        _config.EndDate, 
                        progressReporter);
                }
            }
            else
            {
                priceData = await _dataLoader.LoadDataAsync(_config.DataPath, _config.Symbols, 
                    _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50), 
                    _config.EndDate);
            }
            
            // CRITICAL: Also load regime index data if configured (e.g., "sensex")
            if (!string.IsNullOrEmpty(_config.RegimeIndex))
            {
                Dictionary<string, List<PriceData>>? regimeData = null;
                if (_config.UseWebEOD)
                {
                    if (_config.UseLiveTradingMode)
                    {
                        // In Live Trading mode: Load regime index data from WebEODProvider (EOD only, no 5-min data needed for index)
                        regimeData = await _webDataLoader.LoadDataAsync(new List<string> { _config.RegimeIndex },
                            _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50),
                            _config.EndDate,
                            null);
                    }
                    else
                    {
                        // Regular Web EOD mode: Load only EOD data
                        var progressReporter = progress != null ? new Progress<string>(msg => { /* Web loader uses string progress */ }) : null;
                        regimeData = await _webDataLoader.LoadDataAsync(new List<string> { _config.RegimeIndex },
                            _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50),
                            _config.EndDate,
                            progressReporter);
                    }
                }
                else
                {
                    regimeData = await _dataLoader.LoadDataAsync(_config.DataPath, new List<string> { _config.RegimeIndex },
                        _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50),
                        _config.EndDate);
                }
                
                if (regimeData != null && regimeData.ContainsKey(_config.RegimeIndex))
                {
                    // Merged into the same dictionary as the stocks, so the index's dates also
                    // count toward the trading-date calendar; the sufficiency filter keeps it out
                    // of the ranked symbols unless it is also one of the configured symbols.
                    priceData[ _config.RegimeIndex] = regimeData[_config.RegimeIndex];
                }
            }

            _filterIndexData = await RotationRules.LoadFilterIndexAsync(_config, symbols => _config.UseWebEOD
                ? _webDataLoader.LoadDataAsync(symbols, _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50), _config.EndDate)
                : _dataLoader.LoadDataAsync(_config.DataPath, symbols, _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50), _config.EndDate));

            // Checked only after the regime index is merged, so a run where only the index loaded
            // still gets past this point and fails on the TopN check instead.
            if (priceData.Count == 0)
            {
                throw new InvalidOperationException("No valid price data loaded");
            }

            // **CRITICAL: Filter symbols to only those with sufficient data**
            var symbolsWithSufficientData = FilterSymbolsWithSufficientData(priceData, _config.StartDate, 
                _config.MomentumLookback + _offsetDays);

            // The same lookback + offset threshold is used for the history check here and for the
            // first trade index in GenerateOffsetRebalanceDates.
            if (symbolsWithSufficientData.Count < _config.TopN)
            {
                throw new InvalidOperationException($"Insufficient symbols with data. Found {symbolsWithSufficientData.Count}, need {_config.TopN}");
            }

            // Generate rebalance dates with offset
            var rebalanceDates = GenerateOffsetRebalanceDates(priceData, _config.StartDate, 
                _config.EndDate, _config.NumDays, _config.MomentumLookback, _offsetDays);

            if (rebalanceDates.Count == 0)
            {
                throw new InvalidOperationException("No valid rebalancing dates found after applying offset");
            }

            // Run the offset backtest with only symbols that have sufficient data
            return await ExecuteOffsetBacktestAsync(priceData, symbolsWithSufficientData, rebalanceDates, progress, cancellationToken);
        }

        /// <summary>
        /// Builds the rebalance calendar as the union of all symbols' dates. The first trade is
        /// (lookback + offset) trading days after the first date on or after startDate, and every
        /// numDays-th date after that is kept. Example: lookback 20, offset 2, numDays 5 gives the
        /// 22nd index after start, then every 5th date.
        /// </summary>
        private List<DateTime> GenerateOffsetRebalanceDates(Dictionary<string, List<PriceData>> priceData, 
            DateTime startDate, DateTime endDate, int? numDays, int lookbackPeriod, int offsetDays)
        {
            // Get all trading dates sorted in ascending order
            var allTradingDates = priceData.SelectMany(kvp => kvp.Value.Select(p => p.Date.Date))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            // Find the first valid trading date on or after the requested start date
            var firstValidTradingDate = allTradingDates.FirstOrDefault(d => d >= startDate.Date);
            
            // A default DateTime means no date was found on or after startDate, because
            // FirstOrDefault returns DateTime.MinValue for an empty match.
            if (firstValidTradingDate == default(DateTime))
            {
                throw new InvalidOperationException($"No trading data found on or after {startDate:yyyy-MM-dd}");
            }

            // Get the index of the first valid trading date
            var firstValidIndex = allTradingDates.IndexOf(firstValidTradingDate);
            
            // Apply offset to get the actual starting date for the backtest
            // This accounts for the offset days before the backtest truly begins
            if (offsetDays > 0 && firstValidIndex + offsetDays < allTradingDates.Count)
            {
                _actualOffsetStartDate = allTradingDates[firstValidIndex + offsetDays];
            }
            else
            {
                _actualOffsetStartDate = firstValidTradingDate;
            }

            // Now find dates that are at least (lookbackPeriod + offsetDays) after the first valid trading date
            var minDataIndex = firstValidIndex + lookbackPeriod + offsetDays;
            
            // The same condition also throws when offsetDays is 0, because lookbackPeriod alone
            // can run past the end of the data.
            if (minDataIndex >= allTradingDates.Count)
            {
                throw new InvalidOperationException($"Insufficient data: Need at least {lookbackPeriod + offsetDays} days of data before trading can begin");
            }

            var firstTradeDate = allTradingDates[minDataIndex];

            // Get all dates from first trade date onwards
            var testingDates = allTradingDates.Where(d => d >= firstTradeDate && d <= endDate.Date).ToList();

            // Apply numDays filter if specified
            if (numDays.HasValue && numDays.Value > 0)
            {
                var numDaysList = new List<DateTime>();
                // Stepping always starts at the first trade date, so the offset, not numDays, is
                // what shifts the phase between runs.
                for (int i = 0; i < testingDates.Count; i += numDays.Value)
                {
                    numDaysList.Add(testingDates[i]);
                }
                // A numDays of null or 0 or below means rebalancing on every trading date.
                return numDaysList;
            }

            return testingDates;
        }

        /// <summary>
        /// Keeps a symbol only if it has more than minDataDays bars on or before the first trading
        /// date at or after startDate. The check is strictly greater, so exactly minDataDays is not
        /// enough.
        /// </summary>
        private List<string> FilterSymbolsWithSufficientData(Dictionary<string, List<PriceData>> priceData, 
            DateTime startDate, int minDataDays)
        {
            var validSymbols = new List<string>();
            
            // Get all available trading dates across all symbols
            var allTradingDates = priceData.SelectMany(kvp => kvp.Value.Select(p => p.Date.Date))
                .Distinct()
                .OrderBy(d => d)
                .ToList();

            // Find the actual start date for comparison
            var actualStartDate = allTradingDates.FirstOrDefault(d => d >= startDate.Date);
            // No calendar date on or after startDate yields an empty list, which the TopN check
            // then rejects.
            if (actualStartDate == default(DateTime))
            {
                return validSymbols; // No valid start date found
            }

            // Check each symbol
            foreach (var kvp in priceData.Where(entry => entry.Key != _config.RegimeIndex || _config.Symbols.Contains(entry.Key)))
            {
                var symbol = kvp.Key;
                var symbolPrices = kvp.Value;
                
                // Count how many days this symbol has data before or on the start date
                var daysBeforeStart = symbolPrices.OrderBy(p => p.Date)
                    .ToList()
                    .Where(p => p.Date.Date <= actualStartDate)
                    .Count();

                // Symbol must have at least minDataDays before start date
                if (daysBeforeStart > minDataDays)
                {
                    validSymbols.Add(symbol);
                }
            }

            return validSymbols;
        }

        /// <summary>
        /// Walks the rebalance dates in order. On each one it liquidates, ranks, buys the top N at
        /// that day's close and records equity, so the equity curve has one point per rebalance,
        /// not per day.
        /// </summary>
        private async Task<BacktestResults> ExecuteOffsetBacktestAsync(Dictionary<string, List<PriceData>> priceData,
            List<string> validSymbols, List<DateTime> rebalanceDates, IProgress<int>? progress, CancellationToken cancellationToken)
        {
            var equityCurve = new List<(DateTime Date, double Equity)>();
            // Excluded here means configured symbols that failed the data filter; a regime index
            // is not among the configured symbols.
            var excludedSymbols = _config.Symbols.Except(validSymbols).ToList();

            // Reset portfolio
            _portfolio.Reset(_config.InitialCash);
            var stockFilterSummary = RotationRules.NewSummary(_config);

            // Execute trades on each rebalancing date
            for (int i = 0; i < rebalanceDates.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                
                var currentDate = rebalanceDates[i];

                // Stop-loss / take-profit exits on the days since the previous rebalance
                if (i > 0)
                {
                    RotationRules.ApplyExits(_config, _portfolio, priceData, rebalanceDates[i - 1], currentDate);
                }
                var tradesBefore = _portfolio.Trades.Count;
                var regimeBullish = RotationRules.RegimeState(_config, priceData, currentDate);

                // 1. Liquidate all existing positions
                _portfolio.Liquidate(currentDate, priceData);

                // 2. Rank symbols using the configured strategy
                var rankedSymbols = _strategy.RankSymbols(priceData, currentDate, validSymbols, _config.MomentumLookback);

                // 3. Select top N symbols (none when the regime is bearish, filtered when stock filters are on)
                var topSymbols = regimeBullish == false
                    ? new List<string>()
                    : RotationRules.SelectSymbols(_config, rankedSymbols, priceData, _filterIndexData, currentDate, stockFilterSummary);

                // 4. Calculate allocation per symbol
                double allocationPerSymbol = _allocationStrategy.CalculateAllocation(_portfolio.Cash, _config.InitialCash, _config.TopN);

                // 5. Execute BUY trades for top N symbols
                foreach (var symbol in topSymbols)
                {
                    var symbolPrices = priceData[symbol];
                    // A missing bar on the date falls back to the nearest date on either side, so
                    // a buy can be priced from a future or past close.
                    var currentPrice = GetPriceOnDate(symbolPrices, currentDate);
                    
                    if (currentPrice != null)
                    {
                        // The share count is truncated toward zero; any leftover cash stays
                        // uninvested. Example: 10000 / 333.0 gives 30 shares.
                        int shares = (int)(allocationPerSymbol / currentPrice.Close);
                        if (shares > 0)
                        {
                            _portfolio.Buy(currentDate, symbol, currentPrice.Close, shares);
                        }
                    }
                }

                foreach (var trade in _portfolio.Trades.Skip(tradesBefore))
                {
                    trade.RegimeActive = regimeBullish;
                }

                // 6. Record portfolio value
                var portfolioValue = _portfolio.GetPortfolioValue(currentDate, priceData);
                equityCurve.Add((currentDate, portfolioValue));

                // 7. Report progress
                progress?.Report((i + 1) * 100 / rebalanceDates.Count);
            }

            // Calculate days from last trade to data end
            int? daysFromLastTradeToDataEnd = RotationRules.DaysFromLastTradeToDataEnd(_portfolio, priceData, rebalanceDates);

            // Stop-loss / take-profit exits on the days after the last rebalance
            RotationRules.ApplyExits(_config, _portfolio, priceData, rebalanceDates[^1], _config.EndDate.AddDays(1));

            // Generate paired trades
            var pairedTrades = GeneratePairedTrades(_portfolio.Trades);

            // Calculate performance metrics
            var metrics = _performanceTracker.CalculateMetrics(equityCurve, pairedTrades, _config.InitialCash);
            RotationRules.AddCostFigures(metrics, _portfolio.TotalTransactionCosts, pairedTrades, equityCurve, _config.InitialCash);

            // Update LiveUpdate column for symbols missing 5-min data
            if (_config.UseLiveTradingMode && _symbolsMissing5MinData.Any() && _portfolio.Trades.Any())
            {
                var todayDate = DateTime.Today;
                // Only the single latest trade is tagged, and only when it is dated today and its
                // symbol is missing intraday data.
                var lastTodayTrade = _portfolio.Trades.OrderByDescending(t => t.Date).FirstOrDefault();
                
                if (lastTodayTrade != null && lastTodayTrade.Date.Date == todayDate && 
                    _symbolsMissing5MinData.Contains(lastTodayTrade.Symbol))
                {
                    lastTodayTrade.LiveUpdate = "5min NA";
                }
            }

            var results = new BacktestResults
            {
                EquityCurve = equityCurve,
                Trades = _portfolio.Trades,
                PairedTrades = pairedTrades,
                Metrics = metrics,
                SymbolsMissing5MinData = _symbolsMissing5MinData,
                StockFilterSummary = stockFilterSummary,
                
                // Additional metadata for reporting
                ExcludedSymbols = excludedSymbols,
                BacktestStartDate = _config.StartDate,
                BacktestEndDate = _config.EndDate,
                ActualOffsetStartDate = _actualOffsetStartDate,
                StrategyUsed = _strategy.GetName(),
                AllocationMethod = _allocationStrategy.GetName(),
                InitialCash = _config.InitialCash,
                FinalEquity = equityCurve.LastOrDefault().Equity,
                DaysFromLastTradeToDataEnd = daysFromLastTradeToDataEnd
            };

            return results;
        }

        /// <summary>
        /// Pairs the i-th BUY with the i-th SELL per symbol in date order. Unmatched buys, such as
        /// open positions after the last rebalance, produce no pair. PnL, return and holding days
        /// come from the SELL record, with 0 when they are null.
        /// </summary>
        private List<PairedTrade> GeneratePairedTrades(List<TradeData> trades)
        {
            var pairedTrades = new List<PairedTrade>();
            
            // Group buy and sell trades by symbol to create paired trades
            var buyTrades = trades.Where(t => t.Action == "BUY").GroupBy(t => t.Symbol);
            
            foreach (var symbolGroup in buyTrades)
            {
                var symbol = symbolGroup.Key;
                var symbolBuyTrades = symbolGroup.OrderBy(t => t.Date).ToList();
                var symbolSellTrades = trades.Where(t => t.Action == "SELL" && t.Symbol == symbol).OrderBy(t => t.Date).ToList();
                
                // Match buy/sell pairs
                for (int i = 0; i < Math.Min(symbolBuyTrades.Count, symbolSellTrades.Count); i++)
                {
                    var buyTrade = symbolBuyTrades[i];
                    var sellTrade = symbolSellTrades[i];
                    
                    var pairedTrade = new PairedTrade
                    {
                        Symbol = buyTrade.Symbol,
                        EntryDate = buyTrade.Date,
                        ExitDate = sellTrade.Date,
                        EntryPrice = buyTrade.Price,
                        ExitPrice = sellTrade.Price,
                        Shares = Math.Min(buyTrade.Shares, sellTrade.Shares),
                        Pnl = sellTrade.Pnl ?? 0,
                        ReturnPct = sellTrade.ReturnPct ?? 0,
                        HoldingDays = sellTrade.HoldingDays ?? 0
                    };
                    
                    pairedTrades.Add(pairedTrade);
                }
            }
            
            return pairedTrades;
        }

        private PriceData? GetPriceOnDate(List<PriceData> prices, DateTime targetDate)
        {
            // Find exact date match
            var exactMatch = prices.FirstOrDefault(p => p.Date.Date == targetDate.Date);
            if (exactMatch != null)
            {
                return exactMatch;
            }

            // Find closest date (for cases where exact date might not exist)
            return prices.OrderBy(p => Math.Abs((p.Date.Date - targetDate.Date).TotalDays)).FirstOrDefault();
        }
        
        /// <summary>
        /// Loads data for Live Trading mode: EOD data up to the previous day from WebEODProvider,
        /// with today's daily bar built from 5-min data
        /// </summary>
        private async Task<Dictionary<string, List<PriceData>>> LoadLiveTradingDataAsync()
        {
            // Debug output only; nothing here changes the data.
            System.Diagnostics.Debug.WriteLine("[OffsetBacktestEngine] Case 3 (Live Trading) - Loading data for today's date using Case 2 logic (EOD + 5-min complete files)");
            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Loading data for {_config.Symbols.Count} symbols: {string.Join(", ", _config.Symbols)}");
            
            // Step 1: Load EOD data (historical data up to yesterday)
            var offsetEndDate = _config.EndDate.AddDays(-1);
            var eodData = await _webDataLoader.LoadDataAsync(_config.Symbols, 
                _config.StartDate.AddDays(-_config.MomentumLookback - _offsetDays - 50), 
                offsetEndDate, 
                null);
            
            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - EOD data loaded successfully using same logic as Case 2");
            
            // Step 2: Get today's 5-minute data through the data provider
            
            // Today's bar is dated EndDate, not DateTime.Today, so it matches the rebalance
            // calendar even if EndDate is set to a different day.
            var todayDate = _config.EndDate.Date;
            var todayStart = todayDate.AddHours(9).AddMinutes(15); // Market opens at 9:15 AM
            // Before 15:30 the window ends at the current moment, so the daily bar is partial; at
            // or after 15:30 it is clamped to the close. The comparison uses the clock's time of
            // day regardless of which date EndDate is.
            var todayEnd = DateTime.Now.TimeOfDay < TimeSpan.FromHours(15.5) ? DateTime.Now : todayDate.AddHours(15).AddMinutes(30);
            
            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Fetching today's 5-min data for {todayDate:yyyy-MM-dd} from {todayStart:HH:mm} to {todayEnd:HH:mm}");
            
            // Step 3: Append today's data
            var missingSymbols = new List<string>();
            
            foreach (var symbol in _config.Symbols)
            {
                try
                {
                    // Fetch today's 5-min data
                    var today5mData = await _webDataProvider.Get5MinDataAsync(symbol, todayStart, todayEnd);
                    
                    if (today5mData != null && today5mData.Count > 0)
                    {
                        System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Found {today5mData.Count} 5-min bars for {symbol} from web5mService");
                        
                        // Convert 5-min data to daily data for today
                        var marketData = ProviderDataLoader.ToMarketData(today5mData);
                        // Compressing over the single day todayDate..todayDate should yield at
                        // most one bar; only the first element is used below.
                        var todayDaily = _dataCompressor.CompressToDaily(marketData, todayDate, todayDate);
                        
                        if (todayDaily.Count > 0)
                        {
                            var todayPriceData = new PriceData
                            {
                                Date = todayDaily[0].DateTime,
                                Open = todayDaily[0].Open,
                                High = todayDaily[0].High,
                                Low = todayDaily[0].Low,
                                Close = todayDaily[0].Close,
                                Volume = todayDaily[0].Volume
                            };
                            
                            // Append today's data to EOD data
                            if (eodData.ContainsKey(symbol))
                            {
                                // Appended at the end without re-sorting; this keeps the list
                                // ordered only because the EOD series stops before todayDate.
                                eodData[symbol].Add(todayPriceData);
                                System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Appended today's data for {symbol}: Open={todayPriceData.Open}, High={todayPriceData.High}, Low={todayPriceData.Low}, Close={todayPriceData.Close}");
                            }
                            else
                            {
                                // A symbol with no EOD history gets a one-bar series; it will
                                // normally fail the sufficiency filter later and be left out of
                                // ranking.
                                eodData[symbol] = new List<PriceData> { todayPriceData };
                                System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Created new data series for {symbol} with today's data");
                            }
                        }
                        else
                        {
                            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - No daily data compressed for {symbol} today");
                        }
                    }
                    else
                    {
                        // A null or empty intraday result takes the flat-bar fallback below; an
                        // exception takes the same fallback in the catch block, so one bad symbol
                        // never stops the others from loading.
                        System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - No 5-min data available for {symbol}");
                        
                        // FALLBACK: Append yesterday's close as today's close (no price change) when no data available
                        if (eodData.ContainsKey(symbol) && eodData[symbol].Count > 0)
                        {
                            var yesterdayData = eodData[symbol].Last();
                            // Flat bar: O=H=L=C=last close and zero volume, so a momentum return
                            // measured to today is unchanged for this symbol. Example: last close
                            // 250.0 gives a today bar of 250/250/250/250.
                            var todayFallbackData = new PriceData
                            {
                                Date = todayDate,
                                Open = yesterdayData.Close,     // Use yesterday's close as today's open
                                High = yesterdayData.Close,     // Use yesterday's close as today's high
                                Low = yesterdayData.Close,      // Use yesterday's close as today's low
                                Close = yesterdayData.Close,    // Use yesterday's close as today's close
                                Volume = 0                      // No volume data available
                            };
                            
                            eodData[symbol].Add(todayFallbackData);
                            // Recorded as missing even though a bar was appended, so the result
                            // can flag its trades as priced without live data.
                            missingSymbols.Add(symbol);
                            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Appended yesterday's close as today's close for {symbol} due to no 5-min data: Open={todayFallbackData.Open}, High={todayFallbackData.High}, Low={todayFallbackData.Low}, Close={todayFallbackData.Close}");
                        }
                        else
                        {
                            // No EOD to fall back on: no bar is added, and the symbol will not
                            // trade today.
                            missingSymbols.Add(symbol);
                            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - No EOD data available as fallback for {symbol} when no 5-min data found");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure here is swallowed per symbol; the symbol still gets the flat-bar
                    // fallback if EOD exists.
                    System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Error fetching 5-min data for {symbol}: {ex.Message}");
                    
                    // FALLBACK: Append yesterday's close as today's close (no price change) when fetch error occurs
                    if (eodData.ContainsKey(symbol) && eodData[symbol].Count > 0)
                    {
                        var yesterdayData = eodData[symbol].Last();
                        var todayFallbackData = new PriceData
                        {
                            Date = todayDate,
                            Open = yesterdayData.Close,     // Use yesterday's close as today's open
                            High = yesterdayData.Close,     // Use yesterday's close as today's high
                            Low = yesterdayData.Close,      // Use yesterday's close as today's low
                            Close = yesterdayData.Close,    // Use yesterday's close as today's close
                            Volume = 0                      // No volume data available
                        };
                        
                        eodData[symbol].Add(todayFallbackData);
                        missingSymbols.Add(symbol);
                        System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Appended yesterday's close as today's close for {symbol} due to fetch error: Open={todayFallbackData.Open}, High={todayFallbackData.High}, Low={todayFallbackData.Low}, Close={todayFallbackData.Close}");
                    }
                    else
                    {
                        missingSymbols.Add(symbol);
                        System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - No EOD data available as fallback for {symbol} when fetch error occurred");
                    }
                }
            }
            
            // Count of symbols that got a bar built from 5-min data; fallback symbols are
            // subtracted even though they also received a bar.
            System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Total symbols with updated data: {_config.Symbols.Count - missingSymbols.Count}, Symbols missing 5-min data: {missingSymbols.Count}");
            
            if (missingSymbols.Count > 0)
            {
                System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Symbols missing 5-min data today: {string.Join(", ", missingSymbols)}");
                // Example: 3 missing of 40 symbols prints 7.5%. A zero symbol count never reaches
                // here, since missingSymbols would be empty.
                System.Diagnostics.Debug.WriteLine($"[OffsetBacktestEngine] Case 3 (Live Trading) - Missing: {(missingSymbols.Count * 100.0 / _config.Symbols.Count):F1}% of symbols for today's 5-min data");
                
                // Store symbols missing 5-min data for later use in trade data
                _symbolsMissing5MinData = missingSymbols;
            }
            
            return eodData;
        }
    }
}
