namespace BrivaNex.Models
{
    /// <summary>
    /// One chart window of a trade space: its preset and where the window stood.
    /// </summary>
    public class TradeSpaceChart
    {
        public string PresetName { get; set; }
        public ChartPreset PresetData { get; set; }
        public int WindowIndex { get; set; }
        public double? PositionLeft { get; set; }
        public double? PositionTop { get; set; }
        public double? Width { get; set; }
        public double? Height { get; set; }
    }
}
