/*
 * Plain data types for backtesting and optimization: an order record whose execution bar and price
 * stay unset until assigned, and two min/max/step range holders for a parameter. None of them
 * check their values.
 */
namespace BrivaNex.Backtest
{
    /// <summary>
    /// Represents an active order in the backtest engine for efficient order processing
    /// </summary>
    public class ActiveOrder
    {
        public OrderType OrderType { get; set; }
        public OrderStatus Status { get; set; }
        public string Reason { get; set; } = "";
        public string Description { get; set; } = "";

        /// <summary>
        /// Both are null after construction, because the constructor sets only type, status and
        /// reason and leaves Description empty.
        /// </summary>
        public int? ExecutionBarIndex { get; set; }
        public double? Price { get; set; }

        public ActiveOrder(OrderType orderType, OrderStatus status, string reason = "")
        {
            OrderType = orderType;
            Status = status;
            Reason = reason;
        }
    }

    /// <summary>
    /// Stores the range for a single parameter during grid search.
    /// </summary>
    public class ParameterGrid
    {
        public string ParameterName { get; }
        public double Min { get; }
        public double Max { get; }
        public double Step { get; }

        public ParameterGrid(string parameterName, double min, double max, double step)
        {
            ParameterName = parameterName;
            Min = min;
            Max = max;
            Step = step;
        }
    }

    /// <summary>
    /// Holds the same three values as ParameterGrid, but without a name and with settable
    /// properties, so a range can be changed after it is created.
    /// </summary>
    public class ParameterOptimizationRange
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Step { get; set; }

        public ParameterOptimizationRange(double min, double max, double step)
        {
            Min = min;
            Max = max;
            Step = step;
        }
    }
}
