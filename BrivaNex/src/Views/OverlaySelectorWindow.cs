namespace BrivaNex.Views
{
    /// <summary>
    /// The indicator selector over the overlay catalog, with its own favourites and recents.
    /// </summary>
    public class OverlaySelectorWindow : IndicatorSelectorWindow
    {
        public OverlaySelectorWindow() : base("Overlay")
        {
            Title = "Select Overlay";
        }
    }
}
