// Stand-in for the SciChart library (nothing drawn): what a rollover lists under the cursor.
using System.Collections.ObjectModel;

namespace SciChart.Charting.Model.ChartData
{
    public class SeriesInfo
    {
        public string SeriesName { get; set; }
    }

    public class ChartDataObject
    {
        public ObservableCollection<SeriesInfo> SeriesInfo { get; } = new ObservableCollection<SeriesInfo>();
    }
}
