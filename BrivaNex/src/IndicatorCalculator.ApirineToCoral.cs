/*
 * Computes technical-indicator series from candlestick quotes or price lists. Most methods return
 * a dictionary of named lists of doubles, and an empty dictionary when the input is too short or a
 * step throws. Apirine Slow RSI and Coral Trend convert quotes into OoplesFinance StockData and
 * read series out of its output dictionary. CCI and CMO come from Skender's GetCci and GetCmo and
 * are paired with constant level lines and area-fill series. ATR builds true ranges itself and
 * averages them with the private Wilder, SMA or Hull helpers; the Hull helper wraps values in
 * synthetic quotes for Skender's HMA. Bollinger Bands is computed directly with nested loops and
 * returns a tuple of three lists instead of a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OoplesFinance.StockIndicators;
using OoplesFinance.StockIndicators.Enums;
using OoplesFinance.StockIndicators.Models;
using Skender.Stock.Indicators;

namespace BrivaNex
{
    public static partial class IndicatorCalculator
    {
        /// <summary>
        /// Apirine Slow RSI 지표를 계산합니다.
        /// </summary>
        /// <param name="quotes">캔들스틱 데이터</param>
        /// <param name="maType">이동평균 유형 (MovingAvgType 이름, 예: "WildersSmoothingMethod")</param>
        /// <param name="length">RSI 계산 기간</param>
        /// <param name="smoothLength">최종 RSI 이동평균 기간</param>
        /// <param name="lowerPercentile">하한선 퍼센타일 (기본값: 0.12 = 12%)</param>
        /// <param name="upperPercentile">상한선 퍼센타일 (기본값: 0.88 = 88%)</param>
        /// <param name="lookbackLower">하한선 장기 회귀 lookback (기본값: 60)</param>
        /// <param name="lookbackUpper">상한선 장기 회귀 lookback (기본값: 0)</param>
        /// <returns>Apirine Slow RSI 값과 Dynamic Zone 밴드</returns>
        public static Dictionary<string, List<double>> CalculateApirineSlowRSI(
            IEnumerable<Quote> quotes,
            string maType = "WildersSmoothingMethod",
            int length = 14,
            int smoothLength = 6,
            double lowerPercentile = 0.12,
            double upperPercentile = 0.88,
            int lookbackLower = 60,
            int lookbackUpper = 0
        )
        {
            // Any exception below ends in an empty dictionary, the same result as insufficient
            // data, so callers cannot tell the two apart. Examples are an unknown maType name
            // rejected by Enum.Parse or a null quotes sequence rejected by ToList.
            try
            {
                var quotesList = quotes.ToList();
                // Fewer bars than the RSI length gives no output at all; with the default length
                // 14, 13 quotes return an empty dictionary.
                if (quotesList == null || quotesList.Count < length)
                {
                    return new Dictionary<string, List<double>>();
                }

                // OoplesFinance를 사용한 Apirine Slow RSI 계산
                var opens = quotesList.Select(q => (double)q.Open).ToList();
                var highs = quotesList.Select(q => (double)q.High).ToList();
                var lows = quotesList.Select(q => (double)q.Low).ToList();
                var closes = quotesList.Select(q => (double)q.Close).ToList();
                var volumes = quotesList.Select(q => (double)q.Volume).ToList();
                // Every column is projected from the same list in the same order, so index i in
                // each list refers to the same bar.
                var dates = quotesList.Select(q => q.Date).ToList();

                // StockData 객체 생성 (InputName 파라미터 추가)
                var stockData = new StockData(opens, highs, lows, closes, volumes, dates, InputName.Close);

                // 이동평균 유형 파싱
                var maTypeEnum = Enum.Parse<MovingAvgType>(maType);

                // OoplesFinance의 CalculateApirineSlowRelativeStrengthIndex 호출
                var result = stockData.CalculateApirineSlowRelativeStrengthIndex(maType: maTypeEnum, length: length, smoothLength: smoothLength);

                // 결과에서 Apirine Slow RSI 값 추출 (키 이름은 실제 라이브러리 구현에 따라 달라질 수 있음)
                List<double> rsiValues = new List<double>();
                
                // 가능한 키 이름들 시도
                string[] possibleKeys = { "Asrsi", "Rsi", "ApirineSlowRsi", "Signal", "SlowRsi" };
                
                // Keys are tried in array order and the first one present wins; if the result
                // holds both "Asrsi" and "Signal", "Asrsi" is used.
                foreach (var key in possibleKeys)
                {
                    if (result.OutputValues.ContainsKey(key))
                    {
                        rsiValues = result.OutputValues[key].Select(v => (double)v).ToList();
                        break;
                    }
                }

                // 첫 번째 키를 사용 (fallback)
                if (rsiValues.Count == 0 && result.OutputValues.Count > 0)
                {
                    // When none of the candidate keys exist, the first entry the output dictionary
                    // enumerates is taken, whatever its name.
                    rsiValues = result.OutputValues.First().Value.Select(v => (double)v).ToList();
                }

                // Reached when the output dictionary is empty or the chosen series has no values.
                if (rsiValues.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }

                // Dynamic Zone 계산
                var zones = CalculateDynamicZones(rsiValues.ToArray(), lowerPercentile, upperPercentile, lookbackLower, lookbackUpper);

                // The bands come from CalculateDynamicZones, which receives the RSI series with
                // the percentile and lookback settings; the RSI list itself is returned unchanged
                // under its own key.
                return new Dictionary<string, List<double>>
                {
                    ["ApirineSlowRSI"] = rsiValues,
                    ["UpperBand"] = zones["UpperBand"],
                    ["LowerBand"] = zones["LowerBand"]
                };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// Average True Range (ATR) 지표를 계산합니다.
        /// </summary>
        /// <param name="opens">시가 목록 (사용되지 않음)</param>
        /// <param name="highs">고가 목록</param>
        /// <param name="lows">저가 목록</param>
        /// <param name="closes">종가 목록</param>
        /// <param name="averageLength">평균 계산 기간</param>
        /// <param name="averageType">평균 타입: SMA, WildersSmoothingMethod, Hull</param>
        /// <param name="smooth">추가 스무딩 기간 (0이면 스무딩 없음)</param>
        /// <param name="smoothAverageType">스무딩 평균 타입: SMA, Hull</param>
        /// <returns>ATR 데이터 시리즈</returns>
        public static Dictionary<string, List<double>> CalculateAverageTrueRange(
            List<double> opens,
            List<double> highs, 
            List<double> lows, 
            List<double> closes, 
            int averageLength,
            string averageType,
            int smooth,
            string smoothAverageType)
        {
            // Exceptions from any averaging helper, including a failed decimal conversion inside
            // the Hull path, end in an empty dictionary.
            try
            {
                // Each of highs, lows and closes must hold at least averageLength items, otherwise
                // an empty dictionary is returned.
                if (highs == null || lows == null || closes == null || 
                    highs.Count < averageLength || lows.Count < averageLength || closes.Count < averageLength)
                {
                    return new Dictionary<string, List<double>>();
                }

                // Lists of unequal length are cut to the shortest, so the true-range series has
                // exactly this many entries.
                int length = Math.Min(Math.Min(highs.Count, lows.Count), closes.Count);
                var trueRanges = new List<double>(length);

                // True Range 계산
                trueRanges.Add(highs[0] - lows[0]);
                // The first bar has no previous close, so its true range is just high minus low.
                // Later bars take the largest of the bar's own range and its two gaps to the prior
                // close.
                for (int i = 1; i < length; i++)
                {
                    double high = highs[i];
                    double low = lows[i];
                    double prevClose = closes[i - 1];
                    // Example: high 10, low 8 and previous close 11 give max(2, |10-11| = 1,
                    // |8-11| = 3) = 3, so a gap from the prior close widens the range.
                    double tr = Math.Max(high - low, Math.Max(Math.Abs(high - prevClose), Math.Abs(low - prevClose)));
                    trueRanges.Add(tr);
                }

                // 주 평균 계산
                List<double> atr;
                // Matching is exact and case-sensitive; any averageType other than "Hull" or
                // "SMA", including null, falls through to Wilder's smoothing.
                if (averageType == "Hull")
                {
                    atr = ApplyHullMA(trueRanges, averageLength);
                }
                else if (averageType == "SMA")
                {
                    atr = ApplySMA(trueRanges, averageLength);
                }
                else // WildersSmoothingMethod
                {
                    atr = ApplyWildersSmoothing(trueRanges, averageLength);
                }

                // 추가 스무딩 계산
                List<double> smoothedAtr;
                // Smoothing runs only when smooth is positive and the ATR series is longer than
                // the smoothing period. Otherwise SmoothedATR is an all-NaN list of the same
                // length, so both keys are always present.
                if (smooth > 0 && atr.Count > smooth)
                {
                    // Any smoothAverageType other than "Hull" gets an SMA. The SMA skips NaN
                    // entries, so windows overlapping the ATR warm-up average only their filled
                    // values. The Hull path instead turns those NaNs into zeros.
                    if (smoothAverageType == "Hull")
                    {
                        smoothedAtr = ApplyHullMA(atr, smooth);
                    }
                    else // SMA
                    {
                        smoothedAtr = ApplySMA(atr, smooth);
                    }
                }
                else
                {
                    smoothedAtr = Enumerable.Repeat(double.NaN, atr.Count).ToList();
                }

                return new Dictionary<string, List<double>>
                {
                    ["ATR"] = atr,
                    ["SmoothedATR"] = smoothedAtr
                };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }

        /// <summary>
        /// Wilder의 Smoothing Method를 적용합니다.
        /// </summary>
        private static List<double> ApplyWildersSmoothing(List<double> values, int period)
        {
            // The output has one entry per input. The first period entries are NaN, including
            // index period-1 where the seed average is formed, so the first number appears at
            // index period.
            var result = new List<double>(values.Count);
            double currentAvg = 0;
            double sum = 0;

            for (int i = 0; i < values.Count; i++)
            {
                // NaN inputs count as zero in both the seed sum and later updates, which pulls the
                // average down rather than skipping the bar.
                double value = double.IsNaN(values[i]) ? 0 : values[i];
                
                if (i < period)
                {
                    // 초기 period 기간 동안 단순 평균 계산
                    sum += value;
                    // The seed is the plain mean of the first period values. Example with period 3
                    // and inputs 1, 2, 3, 4: the seed at index 2 is 2 (output still NaN), and
                    // index 3 gives (2*2 + 4)/3 ≈ 2.667.
                    if (i == period - 1)
                    {
                        currentAvg = sum / period;
                    }
                    result.Add(double.NaN);
                }
                else
                {
                    // Wilder's formula: ((현재 평균 × (n-1)) + 현재값) / n
                    currentAvg = ((currentAvg * (period - 1)) + value) / period;
                    result.Add(currentAvg);
                }
            }

            return result;
        }

        /// <summary>
        /// SMA (Simple Moving Average)를 적용합니다.
        /// </summary>
        private static List<double> ApplySMA(List<double> values, int period)
        {
            // The output holds period-1 leading NaNs, then one value for each window ending at
            // index i from period-1 onward.
            var result = new List<double>(values.Count);

            // 초기 period-1 기간은 NaN
            for (int i = 0; i < period - 1; i++)
            {
                result.Add(double.NaN);
            }

            // period 이후부터 SMA 계산
            for (int i = period - 1; i < values.Count; i++)
            {
                // Each window re-reads the last period values ending at i and drops NaNs, so work
                // grows with count times period. Example: period 3 over NaN, 4, 6 averages only 4
                // and 6, giving 5.
                var window = values.Skip(i - period + 1).Take(period).Where(v => !double.IsNaN(v)).ToList();
                if (window.Count > 0)
                {
                    result.Add(window.Average());
                }
                else
                {
                    // A window made entirely of NaN stays NaN instead of becoming zero.
                    result.Add(double.NaN);
                }
            }

            return result;
        }

        /// <summary>
        /// Hull Moving Average를 적용합니다.
        /// </summary>
        private static List<double> ApplyHullMA(List<double> values, int period)
        {
            // Skender.Stock.Indicators의 HMA 사용
            var quotes = new List<Quote>();
            // The synthetic quotes only carry the values into Skender. Each gets a daily date
            // counting back from today, so dates ascend with the index. Open, high, low and close
            // all equal the value.
            var today = DateTime.Today;

            for (int i = 0; i < values.Count; i++)
            {
                // NaN becomes 0 before the decimal cast, which would otherwise throw. A warm-up
                // run of NaNs from an earlier average therefore enters the HMA as a run of zeros.
                double value = double.IsNaN(values[i]) ? 0 : values[i];
                quotes.Add(new Quote
                {
                    Date = today.AddDays(-(values.Count - i)),
                    Open = (decimal)value,
                    High = (decimal)value,
                    Low = (decimal)value,
                    Close = (decimal)value,
                    Volume = 1000
                });
            }

            // Warm-up results carry a null Hma, which becomes NaN below, so the output stays
            // index-aligned with the input values.
            var hmaResults = quotes.GetHma(period).ToList();
            var result = new List<double>();

            foreach (var hma in hmaResults)
            {
                result.Add(hma.Hma.HasValue ? (double)hma.Hma.Value : double.NaN);
            }

            return result;
        }
        
        /// <summary>
        /// 볼린저 밴드(Bollinger Bands) 지표를 계산합니다.
        /// </summary>
        /// <param name="closes">종가 목록</param>
        /// <param name="period">이동평균 기간</param>
        /// <param name="stdDev">표준편차 배수</param>
        /// <returns>상단 밴드, 중심선(SMA), 하단 밴드</returns>
        public static (List<double> UpperBand, List<double> Middle, List<double> LowerBand) CalculateBollingerBands(
            List<double> closes, int period, double stdDev)
        {
            // This method has no try/catch. A null or too-short list returns three empty lists
            // rather than NaN-filled ones.
            if (closes == null || closes.Count < period)
                return (new List<double>(), new List<double>(), new List<double>());

            var upper = new List<double>();
            var middle = new List<double>();
            var lower = new List<double>();

            for (int i = 0; i < closes.Count; i++)
            {
                // Bars before the first full window get NaN in all three lists, so each list stays
                // index-aligned with closes.
                if (i < period - 1)
                {
                    upper.Add(double.NaN);
                    middle.Add(double.NaN);
                    lower.Add(double.NaN);
                }
                else
                {
                    // Each window is summed afresh, costing period additions per bar for the mean
                    // and again for the deviations.
                    double sum = 0;
                    for (int j = i - period + 1; j <= i; j++)
                        sum += closes[j];

                    double avg = sum / period;
                    middle.Add(avg);

                    double sumSq = 0;
                    for (int j = i - period + 1; j <= i; j++)
                        sumSq += Math.Pow(closes[j] - avg, 2);

                    // Dividing by period gives the population standard deviation. Example: closes
                    // 1, 2, 3 with period 3 and stdDev 2 give mean 2 and squared deviations
                    // summing to 2. Then sd = sqrt(2/3) ≈ 0.816, so upper ≈ 3.633 and lower ≈
                    // 0.367.
                    double sd = Math.Sqrt(sumSq / period);
                    upper.Add(avg + (stdDev * sd));
                    lower.Add(avg - (stdDev * sd));
                }
            }

            return (upper, middle, lower);
        }
        /// <summary>
        /// Wraps Skender's CCI with constant Resistance, Support and Midline series and four
        /// area-fill series that trace the CCI beyond each level. All eight lists share the CCI's
        /// length.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateCCI(
            IEnumerable<Quote> quotes,
            int lookbackPeriods,
            int resistanceLevel = 100,
            int supportLevel = -100,
            int midlineLevel = 0)
        {
            // Any exception from the Skender call or the steps below ends in an empty dictionary.
            try
            {
                // Skender.Stock.Indicators를 사용하여 CCI 계산
                var cciResults = quotes.GetCci(lookbackPeriods);

                // List<double>로 변환
                List<double> cciValues = cciResults.Select(r => (double)(r.Cci ?? 0.0)).ToList();

                
                // Warm-up bars without a CCI were just recorded as 0 rather than dropped, so the
                // series keeps one entry per result.
                if (cciValues == null || cciValues.Count == 0)
                {
                        return new Dictionary<string, List<double>>();
                }

                int length = cciValues.Count;

                // 저항선 값 리스트 생성
                var resistanceValues = Enumerable.Repeat((double)resistanceLevel, length).ToList();
                
                // 지지선 값 리스트 생성
                var supportValues = Enumerable.Repeat((double)supportLevel, length).ToList();
                
                // 중립선 값 리스트 생성
                var midlineValues = Enumerable.Repeat((double)midlineLevel, length).ToList();
                
                // CCI 채우기 값 리스트 생성
                var cciFillLower = Enumerable.Repeat(double.NaN, length).ToList();
                // Fill series start as NaN, which leaves gaps wherever the CCI sits between the
                // two levels.
                var cciFillUpper = Enumerable.Repeat(double.NaN, length).ToList();
                
                // CCI 지지선 채우기 값 리스트 생성
                var cciSupportFillLower = Enumerable.Repeat(double.NaN, length).ToList();
                var cciSupportFillUpper = Enumerable.Repeat(double.NaN, length).ToList();
                
                // 초기 채우기 영역 설정
                for (int i = 0; i < length; i++)
                {
                    // Above resistance the upper fill spans from the level up to the CCI; below
                    // support the lower fill spans from the CCI up to the level.
                    double cci = cciValues[i];
                    if (cci > resistanceLevel)
                    {
                        cciFillLower[i] = resistanceLevel;
                        cciFillUpper[i] = cci;
                    }
                    if (cci < supportLevel)
                    {
                        cciSupportFillLower[i] = cci;
                        cciSupportFillUpper[i] = supportLevel;
                    }
                }
                
                // 돌파 지점 처리
                for (int i = 1; i < length; i++)
                {
                    // This second pass pins the bar beside each crossing to a zero-height fill at
                    // the level, so each shaded area starts and ends on the line. Example with
                    // resistance 100 and CCI 90, 120, 95: bar 1 fills 100 to 120, bar 0 becomes
                    // 100/100 on entry, and bar 2 becomes 100/100 on exit.
                    double cci = cciValues[i];
                    double prev = cciValues[i - 1];
                    
                    // 상방 돌파: prev <= resistance < cci
                    if (prev <= resistanceLevel && cci > resistanceLevel)
                    {
                        cciFillLower[i - 1] = resistanceLevel;
                        cciFillUpper[i - 1] = resistanceLevel;
                    }
                    // 상방 이탈: prev > resistance >= cci
                    if (prev > resistanceLevel && cci <= resistanceLevel)
                    {
                        // On exit the current bar, which is at or below the level, is pinned
                        // rather than the previous one, so the last shaded bar keeps its full
                        // height.
                        cciFillLower[i] = resistanceLevel;
                        cciFillUpper[i] = resistanceLevel;
                    }
                    
                    // 지지선 하방 돌파: prev >= support > cci
                    if (prev >= supportLevel && cci < supportLevel)
                    {
                        // Support crossings mirror the resistance ones: moving below support pins
                        // the previous bar, and moving back up pins the current bar.
                        cciSupportFillLower[i - 1] = supportLevel;
                        cciSupportFillUpper[i - 1] = supportLevel;
                    }
                    // 지지선 상방 이탈: prev < support <= cci
                    if (prev < supportLevel && cci >= supportLevel)
                    {
                        cciSupportFillLower[i] = supportLevel;
                        cciSupportFillUpper[i] = supportLevel;
                    }
                }

                // These key names are fixed; CalculateCMO returns the same layout with CMO in
                // place of CCI.
                var result = new Dictionary<string, List<double>>
                {
                    ["CCI"] = cciValues,
                    ["Resistance"] = resistanceValues,
                    ["Support"] = supportValues,
                    ["Midline"] = midlineValues,
                    ["CCI_FillLower"] = cciFillLower,
                    ["CCI_FillUpper"] = cciFillUpper,
                    ["CCI_SupportFillLower"] = cciSupportFillLower,
                    ["CCI_SupportFillUpper"] = cciSupportFillUpper
                };

                return result;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// CCI 지표를 일반화된 방식으로 계산합니다 (AreaFillHelper 사용).
        /// 새로운 코드에 권장되는 방식입니다.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateCCI_Generic(
            IEnumerable<Quote> quotes,
            int lookbackPeriods,
            int resistanceLevel = 100,
            int supportLevel = -100,
            int midlineLevel = 0)
        {
            // Exceptions from GetCci or the level helper end in an empty dictionary.
            try
            {
                var cciResults = quotes.GetCci(lookbackPeriods);
                // Null warm-up values become 0 here too, as in CalculateCCI.
                List<double> cciValues = cciResults.Select(r => (double)(r.Cci ?? 0.0)).ToList();

                if (cciValues == null || cciValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                int length = cciValues.Count;

                // AreaFillHelper로 채우기 영역 생성
                var levelValues = new Dictionary<string, double>
                {
                    { "Support", supportLevel },
                    { "Resistance", resistanceLevel },
                    { "Midline", midlineLevel }
                };

                // The level series and any fill series come from AreaFillHelper.CreateLevelSeries,
                // given the three named levels and the CCI length. Unlike in CalculateCCI, the CCI
                // values themselves are not passed to it.
                var fillSeries = AreaFillHelper.CreateLevelSeries(levelValues, length);

                // CCI 시리즈 추가
                var result = new Dictionary<string, List<double>>
                {
                    { "CCI", cciValues }
                };

                foreach (var kvp in fillSeries)
                {
                    // Indexer assignment means a helper entry named "CCI" would replace the
                    // computed series rather than throw as Add would.
                    result[kvp.Key] = kvp.Value;
                }

                return result;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// CMO (Chande Momentum Oscillator) 지표를 계산합니다.
        /// </summary>
        /// <param name="quotes">캔들스틱 데이터</param>
        /// <param name="lookbackPeriods">CMO 계산 기간</param>
        /// <param name="resistanceLevel">저항선 레벨 (기본값: 70)</param>
        /// <param name="supportLevel">지지선 레벨 (기본값: -70)</param>
        /// <param name="midlineLevel">중심선 레벨 (기본값: 0)</param>
        /// <returns>CMO 값과 참조선, 채우기 영역</returns>
        public static Dictionary<string, List<double>> CalculateCMO(
            IEnumerable<Quote> quotes,
            int lookbackPeriods,
            int resistanceLevel = 70,
            int supportLevel = -70,
            int midlineLevel = 0)
        {
            // Follows the same steps as CalculateCCI using Skender's GetCmo, with defaults of 70,
            // -70 and 0; warm-up bars with no CMO are recorded as 0.
            try
            {
                // Skender.Stock.Indicators를 사용하여 CMO 계산
                var cmoResults = quotes.GetCmo(lookbackPeriods);

                // List<double>로 변환
                List<double> cmoValues = cmoResults.Select(r => (double)(r.Cmo ?? 0.0)).ToList();

                if (cmoValues == null || cmoValues.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }

                int length = cmoValues.Count;

                // 저항선 값 리스트 생성
                var resistanceValues = Enumerable.Repeat((double)resistanceLevel, length).ToList();
                
                // 지지선 값 리스트 생성
                var supportValues = Enumerable.Repeat((double)supportLevel, length).ToList();
                
                // 중립선 값 리스트 생성
                var midlineValues = Enumerable.Repeat((double)midlineLevel, length).ToList();
                
                // CMO 채우기 값 리스트 생성
                var cmoFillLower = Enumerable.Repeat(double.NaN, length).ToList();
                var cmoFillUpper = Enumerable.Repeat(double.NaN, length).ToList();
                
                // CMO 지지선 채우기 값 리스트 생성
                var cmoSupportFillLower = Enumerable.Repeat(double.NaN, length).ToList();
                var cmoSupportFillUpper = Enumerable.Repeat(double.NaN, length).ToList();
                
                // 초기 채우기 영역 설정
                for (int i = 0; i < length; i++)
                {
                    // Same fill rule as for CCI: above resistance fills from the level to the CMO,
                    // and below support fills from the CMO to the level.
                    double cmo = cmoValues[i];
                    if (cmo > resistanceLevel)
                    {
                        cmoFillLower[i] = resistanceLevel;
                        cmoFillUpper[i] = cmo;
                    }
                    if (cmo < supportLevel)
                    {
                        cmoSupportFillLower[i] = cmo;
                        cmoSupportFillUpper[i] = supportLevel;
                    }
                }
                
                // 돌파 지점 처리
                for (int i = 1; i < length; i++)
                {
                    // Crossing bars are pinned at the level in the same way. Example: CMO 65, 80,
                    // 72 with resistance 70 gives fills 70/70, 70/80, 70/72, with no exit pin
                    // because the series stays above the level.
                    double cmo = cmoValues[i];
                    double prev = cmoValues[i - 1];
                    
                    // 상방 돌파: prev <= resistance < cmo
                    if (prev <= resistanceLevel && cmo > resistanceLevel)
                    {
                        cmoFillLower[i - 1] = resistanceLevel;
                        cmoFillUpper[i - 1] = resistanceLevel;
                    }
                    // 상방 이탈: prev > resistance >= cmo
                    if (prev > resistanceLevel && cmo <= resistanceLevel)
                    {
                        cmoFillLower[i] = resistanceLevel;
                        cmoFillUpper[i] = resistanceLevel;
                    }
                    
                    // 지지선 하방 돌파: prev >= support > cmo
                    if (prev >= supportLevel && cmo < supportLevel)
                    {
                        cmoSupportFillLower[i - 1] = supportLevel;
                        cmoSupportFillUpper[i - 1] = supportLevel;
                    }
                    // 지지선 상방 이탈: prev < support <= cmo
                    if (prev < supportLevel && cmo >= supportLevel)
                    {
                        cmoSupportFillLower[i] = supportLevel;
                        cmoSupportFillUpper[i] = supportLevel;
                    }
                }

                var result = new Dictionary<string, List<double>>
                {
                    ["CMO"] = cmoValues,
                    ["Resistance"] = resistanceValues,
                    ["Support"] = supportValues,
                    ["Midline"] = midlineValues,
                    ["CMO_FillLower"] = cmoFillLower,
                    ["CMO_FillUpper"] = cmoFillUpper,
                    ["CMO_SupportFillLower"] = cmoSupportFillLower,
                    ["CMO_SupportFillUpper"] = cmoSupportFillUpper
                };

                return result;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// CMO 지표를 일반화된 방식으로 계산합니다 (AreaFillHelper 사용).
        /// 새로운 코드에 권장되는 방식입니다.
        /// </summary>
        public static Dictionary<string, List<double>> CalculateCMO_Generic(
            IEnumerable<Quote> quotes,
            int lookbackPeriods,
            int resistanceLevel = 50,
            int supportLevel = -50,
            int midlineLevel = 0)
        {
            // Same as CalculateCCI_Generic but with GetCmo; its default levels are 50, -50 and 0,
            // not the 70 and -70 used by CalculateCMO.
            try
            {
                var cmoResults = quotes.GetCmo(lookbackPeriods);
                List<double> cmoValues = cmoResults.Select(r => (double)(r.Cmo ?? 0.0)).ToList();

                if (cmoValues == null || cmoValues.Count == 0)
                    return new Dictionary<string, List<double>>();

                int length = cmoValues.Count;

                // AreaFillHelper로 채우기 영역 생성
                var levelValues = new Dictionary<string, double>
                {
                    { "Support", supportLevel },
                    { "Resistance", resistanceLevel },
                    { "Midline", midlineLevel }
                };

                var fillSeries = AreaFillHelper.CreateLevelSeries(levelValues, length);

                // CMO 시리즈 추가
                var result = new Dictionary<string, List<double>>
                {
                    { "CMO", cmoValues }
                };

                foreach (var kvp in fillSeries)
                {
                    // Helper entries overwrite any key already present, including "CMO".
                    result[kvp.Key] = kvp.Value;
                }

                return result;
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }
        
        /// <summary>
        /// Coral Trend Indicator (CTI)를 계산합니다.
        /// </summary>
        /// <param name="quotes">캔들스틱 데이터</param>
        /// <param name="length">계산 기간 (기본값: 21)</param>
        /// <param name="cd">감도 계수 (기본값: 0.4)</param>
        /// <returns>CTI 값</returns>
        public static Dictionary<string, List<double>> CalculateCoralTrendIndicator(
            IEnumerable<Quote> quotes,
            int length = 21,
            double cd = 0.4)
        {
            // Exceptions, including one from ToList on a null sequence, produce an empty
            // dictionary.
            try
            {
                // Quote 리스트를 OoplesFinance 라이브러리의 StockData로 변환
                var quotesList = quotes.ToList();
                
                // At least length quotes are required; 20 quotes with the default length 21 return
                // an empty dictionary.
                if (quotesList == null || quotesList.Count < length)
                {
                        return new Dictionary<string, List<double>>();
                }

                // OoplesFinance를 사용한 CTI 계산
                var opens = quotesList.Select(q => (double)q.Open).ToList();
                var highs = quotesList.Select(q => (double)q.High).ToList();
                var lows = quotesList.Select(q => (double)q.Low).ToList();
                var closes = quotesList.Select(q => (double)q.Close).ToList();
                var volumes = quotesList.Select(q => (double)q.Volume).ToList();
                // Columns are built in quote order, so StockData receives open, high, low, close,
                // volume and date lists aligned by index.
                var dates = quotesList.Select(q => q.Date).ToList();

                // StockData 객체 생성
                var stockData = new StockData(opens, highs, lows, closes, volumes, dates, InputName.Close);

                // OoplesFinance의 CalculateCoralTrendIndicator 호출
                var result = stockData.CalculateCoralTrendIndicator(length: length, cd: cd);

                // CTI 값 추출
                List<double> ctiValues = new List<double>();
                
                // Only the "Cti" output key is read, with no fallback to other keys, so a result
                // lacking it yields an empty dictionary.
                if (result.OutputValues.ContainsKey("Cti"))
                {
                    ctiValues = result.OutputValues["Cti"].Select(v => (double)v).ToList();
                }

                if (ctiValues.Count == 0)
                {
                    return new Dictionary<string, List<double>>();
                }

                // The single series is returned under the key CoralTrend.
                return new Dictionary<string, List<double>>
                {
                    ["CoralTrend"] = ctiValues
                };
            }
            catch (Exception ex)
            {
                return new Dictionary<string, List<double>>();
            }
        }
    }
}
