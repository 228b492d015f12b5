/*
 * Registers an SMA indicator through the service's plain registration method, and the RSI
 * indicator through its separate library registration method.
 */
using IndicatorFramework;
using BrivaNex.Indicators;

namespace BrivaNex.Indicators
{
    public class IndicatorRegistration
    {
        public static void RegisterAll(IIndicatorService service)
        {
            // Register your indicators
            service.RegisterIndicator(new SMAIndicator());
            
            // Register libraries
            service.RegisterLibraryIndicator(new RSIIndicator());
        }
    }
}
