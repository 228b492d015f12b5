/*
 * Registers both indicator kinds; Calculate picks an indicator by name and runs it on bars with a
 * parameter dictionary.
 */
using System.Collections.Generic;

namespace IndicatorFramework
{
    public interface IIndicatorService
    {
        void RegisterIndicator(IIndicator indicator);
        
        void RegisterLibraryIndicator(IIndicatorLibrary indicator);
        
        Dictionary<string, List<double>> Calculate(
            string indicatorName, 
            List<BrivaNex.Models.MarketData> marketData, 
            Dictionary<string, object> parameters);
    }
}
