/*
 * Builds larger OHLCV bars from finer ones: fixed-minute windows within each day, or whole days,
 * Monday-to-Sunday weeks and calendar months. Each method walks the calendar from startDate to
 * endDate and gathers the source bars that fall in each period. It adds a bar only for periods
 * that have data, taking the first open, the highest high, the lowest low, the last close and the
 * summed volume. Every new bar is stamped with the end of its period, and the class keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrivaNex.Models;

namespace BrivaNex.Helpers
{
    public class DataCompressor
    {
        /// <summary>
        /// Intraday times are handled as four-digit HHmm strings, which compare in the same order
        /// as the times they stand for. startTime and lastTime must use that form, for example
        /// 0930.
        /// </summary>
        public List<MarketData> CompressData(List<MarketData> sourceData, DateTime startDate, DateTime endDate, string startTime, string lastTime, int interval)
        {
            var result = new List<MarketData>();
            
            // An empty sourceData gives an empty result and a null one throws. Duplicate entries
            // make the ToDictionary below throw; in each case the catch passes the exception on.
            try
            {
                // 根据日期分组数据 - 使用更安全的方法
                var sourceDataByDate = sourceData
                    .GroupBy(d => d.DateTime.Date)
                    .ToDictionary(g => g.Key, g => g.ToList());
                
                // 将日期时间转换为字符串进行索引 - 使用更安全的方法
                var timeStringLookup = sourceData.ToDictionary(
                    d => d, 
                    d => d.DateTime.ToString("HHmm"));
                
                // 最大时间字符串
                var maxTimeString = sourceData.Any() ? timeStringLookup.Values.Max() : "0000";
                
                // 压缩时间字符串
                string beginTimeForCompress = lastTime;
                
                // 循环处理每一天 - 使用更简单的日期循环
                for (var day = startDate.Date; day <= endDate.Date; day = day.AddDays(1))
                {
                    // 如果当天有数据
                    if (sourceDataByDate.ContainsKey(day.Date))
                    {
                        // Days are matched by date only. A day with no bars adds nothing, and each
                        // day's windows restart at startTime.
                        var dayData = sourceDataByDate[day.Date];
                        
                        int iterations = 0;
                        // Caps the loop at one window per minute of the day, which no valid
                        // interval can exceed.
                        const int MAX_ITERATIONS = 24 * 60; // 防止无限循环
                        
                        // 从开始时间到结束时间按策略切分
                        string beginTime = startTime;
                        
                        // Windows are cut from startTime in steps of interval and go on while the
                        // window start is before lastTime, so the last window may end past
                        // lastTime. With startTime 0930, interval 45 and lastTime 1500, the
                        // windows end at 1015, 1100 and so on up to 1445 and then 1530.
                        while (string.Compare(beginTime, beginTimeForCompress) < 0 && iterations++ < MAX_ITERATIONS)
                        {
                            // 计算结束时间
                            string currentEndTime = CalculateCorrectTime(beginTime, interval);
                            
                            // 检查时间是否前进 - 防止死循环
                            if (string.Compare(currentEndTime, beginTime) <= 0)
                            {
                                // Reached when the end wraps past midnight, as 2330 plus 60 gives
                                // 0030, or when interval is zero; either way no window that runs
                                // backward or has zero length is built.
                                break; // 如果时间没有增加，退出循环
                            }
                            
                            // 查找这个段落的数据
                            var segment = dayData.Where(d => 
                                string.Compare(timeStringLookup[d], beginTime) > 0 && 
                                !(string.Compare(timeStringLookup[d], currentEndTime) > 0)
                            ).ToList();
                            
                            // 如果有数据，创建新的压缩数据
                            if (segment.Count > 0)
                            {
                                // Each window excludes its start and includes its end. With begin
                                // 0930 and end 1000, a bar at 0930 is left out, a bar at 1000 is
                                // included, and the new bar is stamped 10:00; a bar stamped
                                // exactly startTime therefore falls in no window. Open and close
                                // come from the first and last bars in sourceData order, since
                                // nothing here sorts by time.
                                var record = InitializeNewRecord();
                                record.DateTime = CreateDateTime(day, currentEndTime);
                                record.Open = segment.First().Open;
                                record.High = segment.Max(d => d.High);
                                record.Low = segment.Min(d => d.Low);
                                record.Close = segment.Last().Close;
                                record.Volume = segment.Sum(d => d.Volume);
                                
                                result.Add(record);
                            }
                            
                            // 更新起始时间
                            beginTime = currentEndTime;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failure part-way reaches the caller instead of a partial list of bars.
                throw;
            }
            
            return result;
        }
        
        // 压缩为日线数据 - 使用更安全的方法
        public List<MarketData> CompressToDaily(List<MarketData> sourceData, DateTime startDate, DateTime endDate)
        {
            var result = new List<MarketData>();
            
            try
            {
                // 使用更安全的日期循环
                for (var date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                {
                    var daySegment = sourceData.Where(d => 
                        d.DateTime.Date == date
                    ).ToList();
                    
                    if (daySegment.Count > 0)
                    {
                        var dayData = InitializeNewRecord();
                        // Stamped at 23:59:59 of the day. Open and close come from the earliest
                        // and latest bars by DateTime, and OrderBy keeps source order among bars
                        // with equal times.
                        dayData.DateTime = date.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        
                        // 第一条数据的开盘价
                        dayData.Open = daySegment.OrderBy(d => d.DateTime).First().Open;
                        // 最高价
                        dayData.High = daySegment.Max(d => d.High);
                        // 最低价
                        dayData.Low = daySegment.Min(d => d.Low);
                        // 最后一条数据的收盘价
                        dayData.Close = daySegment.OrderBy(d => d.DateTime).Last().Close;
                        // 成交量总和
                        dayData.Volume = daySegment.Sum(d => d.Volume);
                        
                        result.Add(dayData);
                    }
                }
            }
            catch (Exception)
            {
                // 捕获并忽略异常
            }
            
            return result;
        }
        
        // 压缩为周线数据 - 使用更简单的方法
        public List<MarketData> CompressToWeekly(List<MarketData> sourceData, DateTime startDate, DateTime endDate)
        {
            var result = new List<MarketData>();
            
            try
            {
                // 获取包含起始日期的第一个周一
                DateTime currentWeekStart = startDate.Date;
                // Steps back to the Monday on or before startDate; a Thursday start moves back
                // three days. The first week can therefore include bars dated before startDate.
                while (currentWeekStart.DayOfWeek != DayOfWeek.Monday)
                {
                    currentWeekStart = currentWeekStart.AddDays(-1);
                }
                
                while (currentWeekStart <= endDate)
                {
                    // Weeks run Monday to Sunday by date. The bar is stamped Sunday 23:59:59 even
                    // when the data ends earlier in that week.
                    DateTime currentWeekEnd = currentWeekStart.AddDays(6); // 周日
                    
                    var weekSegment = sourceData.Where(d => 
                        d.DateTime.Date >= currentWeekStart && 
                        d.DateTime.Date <= currentWeekEnd
                    ).ToList();
                    
                    if (weekSegment.Count > 0)
                    {
                        var weekData = InitializeNewRecord();
                        weekData.DateTime = currentWeekEnd.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        
                        // 第一条数据的开盘价
                        weekData.Open = weekSegment.OrderBy(d => d.DateTime).First().Open;
                        // 最高价
                        weekData.High = weekSegment.Max(d => d.High);
                        // 最低价
                        weekData.Low = weekSegment.Min(d => d.Low);
                        // 最后一条数据的收盘价
                        weekData.Close = weekSegment.OrderBy(d => d.DateTime).Last().Close;
                        // 成交量总和
                        weekData.Volume = weekSegment.Sum(d => d.Volume);
                        
                        result.Add(weekData);
                    }
                    
                    // 下一周
                    currentWeekStart = currentWeekStart.AddDays(7);
                }
            }
            catch (Exception)
            {
                // 捕获并忽略异常
            }
            
            return result;
        }
        
        // 压缩为月线数据 - 使用更简单的方法
        public List<MarketData> CompressToMonthly(List<MarketData> sourceData, DateTime startDate, DateTime endDate)
        {
            var result = new List<MarketData>();
            
            try
            {
                // 获取包含起始日期的月份的第一天
                DateTime currentMonthStart = new DateTime(startDate.Year, startDate.Month, 1);
                
                // AddMonths(1).AddDays(-1) gives the month's last day, 28 or 29 for February, and
                // the bar is stamped there at 23:59:59. As in the weekly walk, the first month may
                // include bars dated before startDate.
                while (currentMonthStart <= endDate)
                {
                    // 计算当月最后一天
                    DateTime currentMonthEnd = currentMonthStart.AddMonths(1).AddDays(-1);
                    
                    var monthSegment = sourceData.Where(d => 
                        d.DateTime.Date >= currentMonthStart && 
                        d.DateTime.Date <= currentMonthEnd
                    ).ToList();
                    
                    if (monthSegment.Count > 0)
                    {
                        var monthData = InitializeNewRecord();
                        monthData.DateTime = currentMonthEnd.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        
                        // 第一条数据的开盘价
                        monthData.Open = monthSegment.OrderBy(d => d.DateTime).First().Open;
                        // 最高价
                        monthData.High = monthSegment.Max(d => d.High);
                        // 最低价
                        monthData.Low = monthSegment.Min(d => d.Low);
                        // 最后一条数据的收盘价
                        monthData.Close = monthSegment.OrderBy(d => d.DateTime).Last().Close;
                        // 成交量总和
                        monthData.Volume = monthSegment.Sum(d => d.Volume);
                        
                        result.Add(monthData);
                    }
                    
                    // 下个月
                    currentMonthStart = currentMonthStart.AddMonths(1);
                }
            }
            catch (Exception)
            {
                // 捕获并忽略异常
            }
            
            return result;
        }
        
        // 比较时间字符串
        private int CompareTimeStrings(string time1, string time2)
        {
            if (time1.Length == 3)
                time1 = "0" + time1;
            if (time2.Length == 3)
                time2 = "0" + time2;
                
            return string.Compare(time1, time2, StringComparison.Ordinal);
        }
        
        // 初始化新记录
        private MarketData InitializeNewRecord()
        {
            // Every compress method in this class then sets DateTime, Open, High, Low, Close and
            // Volume, so these starting values do not reach any result.
            return new MarketData
            {
                DateTime = DateTime.MinValue,
                Open = 0,
                High = double.MinValue,
                Low = double.MaxValue,
                Close = 0,
                Volume = 0
            };
        }
        
        // 更新记录
        private void UpdateRecord(MarketData record, MarketData data)
        {
            if (record.Open == 0)
                record.Open = data.Open;
            
            record.High = Math.Max(record.High, data.High);
            record.Low = Math.Min(record.Low, data.Low);
            record.Close = data.Close;
            record.Volume += data.Volume;
        }
        
        // 创建日期时间对象
        private DateTime CreateDateTime(DateTime date, string timeStr)
        {
            // Reads the hour and minute from the first four characters. Here timeStr comes from
            // CalculateCorrectTime, which for a non-negative interval yields 0000 to 2359, so the
            // constructor gets a valid time.
            int hour = int.Parse(timeStr.Substring(0, 2));
            int min = int.Parse(timeStr.Substring(2, 2));
            
            return new DateTime(date.Year, date.Month, date.Day, hour, min, 0);
        }
        
        // 计算正确的时间字符串
        private string CalculateCorrectTime(string inputTime, int minutesToAdd)
        {
            // 解析输入时间
            int hour = int.Parse(inputTime.Substring(0, 2));
            int min = int.Parse(inputTime.Substring(2, 2));
            
            // 添加分钟并调整正确的小时和分钟
            int totalMinutes = hour * 60 + min + minutesToAdd;
            // Minutes carry into hours and hours wrap at 24. For example, 0945 plus 30 is 615
            // minutes, which gives hour 10, minute 15 and the string 1015; 2330 plus 60 gives
            // 0030.
            hour = (totalMinutes / 60) % 24; // 正确的小时计算
            min = totalMinutes % 60;
            
            // 返回字符串
            return $"{hour:D2}{min:D2}";
        }
    }
} 
