/*
 * Read-only value holding one session's date with its high, low and close, set once by the
 * constructor.
 */
using BrivaNex.Models;
using System.Runtime.CompilerServices;

namespace BrivaNex.Backtest
{
    /// <summary>
    /// Per-day session data.
    /// </summary>
    internal readonly struct DailyBar
    {
        internal readonly DateTime Date;
        internal readonly double High;
        internal readonly double Low;
        internal readonly double Close;
        internal DailyBar(DateTime d, double h, double l, double c) { Date = d; High = h; Low = l; Close = c; }
    }
}
