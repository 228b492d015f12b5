namespace BrivaNex.Charts
{
    /// <summary>
    /// Defines the type of drawing tool currently selected
    /// </summary>
    public enum DrawingToolType
    {
        /// <summary>
        /// No drawing tool selected (normal chart interaction)
        /// </summary>
        None,

        // Basic Tools
        TrendLine,
        /// <summary>
        /// None is the zero value, so an unset field means normal chart interaction; keep it first.
        /// </summary>
        HorizontalLine,
        VerticalLine,
        Ray,
        ExtendedLine,

        // Shape Tools
        Arrow,              // Single directional arrow
        Rectangle,
        Ellipse,
        Triangle,
        Polygon,

        // Text Tools
        Text,
        TextBox,
        Callout,
        PriceLabel,

        // Advanced Tools
        FibonacciRetracement,
        FibonacciExtension,
        FibonacciFan,
        FibonacciArc,
        Pitchfork,
        GannFan,
        GannBox,
        RegressionChannel,
        PriceRange,
        DateRange,
        XABCDPattern,

        // Selection/Editing
        Brush,              // Freehand drawing
        Eraser,             // Delete drawings
        Crosshair           // Measurement cursor
    }
}
