/*
 * Declares nested helper types for the chart window: a record of a detected chart element keyed by
 * a unique string, the two element kinds, the ways data can be loaded, and two plain structs of
 * integer points.
 */
using System.Windows;

namespace BrivaNex
{
    public partial class ChartWindow : Window
    {
        private static readonly string[] _rolloverStyleProperties = new string[] { "TooltipContainerStyle", "TooltipLabelStyle" };

        private class DetectedChartElement
        {
            public ChartElementType ElementType { get; set; }
            public string Name { get; set; }
            public string UniqueKey { get; set; }
        }

        private enum ChartElementType
        {
            Indicator,
            Overlay
        }

        public enum LoadingMethod
        {
            /// <summary>
            /// Unknown is the first member, so it is the value an uninitialised LoadingMethod field
            /// holds.
            /// </summary>
            Unknown,
            BarCount,
            DateRange
        }

        public struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        public struct POINT
        {
            public int x;
            public int y;
        }
    }
}
