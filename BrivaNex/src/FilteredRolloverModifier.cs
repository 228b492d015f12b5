/*
 * Narrows the rollover tooltip to the series named exactly "RSI" by pruning, on each mouse move,
 * the entries the base modifier just gathered.
 */
using SciChart.Charting.ChartModifiers;
using System.Linq;
using SciChart.Core.Utility.Mouse; // For ModifierMouseArgs

public class FilteredRolloverModifier : RolloverModifier
{
    public override void OnModifierMouseMove(ModifierMouseArgs e)
    {
        base.OnModifierMouseMove(e);

        if (this.SeriesData != null && this.SeriesData.SeriesInfo != null)
        {
            // ToList runs before Clear because Where is lazy over this same collection and would
            // otherwise find it empty.
            var rsiSeriesInfo = this.SeriesData.SeriesInfo
                .Where(s => s.SeriesName == "RSI")
                .ToList();

            this.SeriesData.SeriesInfo.Clear();
            foreach (var info in rsiSeriesInfo)
            {
                this.SeriesData.SeriesInfo.Add(info);
            }
        }
    }
}
