// Stand-in for the SciChart library (nothing drawn): the palette interfaces the program's providers implement.
namespace SciChart.Charting.Visuals.PaletteProviders
{
    public interface IPaletteProvider
    {
    }

    public interface IStrokePaletteProvider : IPaletteProvider
    {
    }

    public interface IFillPaletteProvider : IPaletteProvider
    {
    }
}
