using System.Windows;
using BrivaNex.Charts;
using BrivaNex.Models;

namespace BrivaNex.Charts
{
} 
