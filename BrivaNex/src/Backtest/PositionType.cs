/*
 * Direction of a backtest trade; ZeroCrossMethod sets it when it opens trades.
 */
namespace BrivaNex.Backtest
{
    public enum PositionType { Long, Short }
}
