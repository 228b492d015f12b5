// Stand-in for the SciChart library (nothing drawn): the XAML namespace the windows use.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.abtsoftware.co.uk/scichart", "SciChart.Charting.Visuals")]
