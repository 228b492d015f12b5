using System.Collections.Generic;
using System.Linq;

namespace BrivaNex.Models
{
    /// <summary>
    /// Registry of the indicator instances placed on the charts, each with its ParentChart and
    /// UniqueKey.
    /// </summary>
    public class ChartElementManager
    {
        public static ChartElementManager Instance { get; } = new ChartElementManager();

        private readonly List<IndicatorFinalObject> _indicators = new List<IndicatorFinalObject>();

        /// <summary>
        /// A chart given here becomes the indicator's ParentChart; without one the indicator keeps
        /// its own.
        /// </summary>
        public void AddIndicator(IndicatorFinalObject indicator, ChartWindow chart = null)
        {
            if (chart != null)
                indicator.ParentChart = chart;
            _indicators.Add(indicator);
        }

        /// <summary>
        /// Removes the instance with this UniqueKey; false when there is none.
        /// </summary>
        public bool RemoveIndicator(string uniqueKey)
        {
            return _indicators.RemoveAll(i => i.UniqueKey == uniqueKey) > 0;
        }

        public List<IndicatorFinalObject> GetIndicatorsForChart(ChartWindow chart)
        {
            return _indicators.Where(i => i.ParentChart == chart).ToList();
        }

        public List<IndicatorFinalObject> GetAllIndicators()
        {
            return new List<IndicatorFinalObject>(_indicators);
        }
    }
}
