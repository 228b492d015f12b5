// Stand-in for the SciChart library (nothing drawn): the mouse arguments modifiers receive.
using System.Windows;

namespace SciChart.Core.Utility.Mouse
{
    public class ModifierMouseArgs
    {
        public Point MousePoint { get; set; }
    }
}
