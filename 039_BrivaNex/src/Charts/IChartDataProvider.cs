using System.Windows;
using BrivaNex.Charts;
using BrivaNex.Models;
using SciChart.Charting.Model.ChartSeries;

namespace BrivaNex.Charts
{
} 
