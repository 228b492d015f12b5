/*
 * Adapts a simple moving average to the IIndicator contract: the Close series and Period parameter
 * are read from the supplied dictionaries, passed to CalculateSMALogic, and its list is returned
 * as the single output named SMA.
 */
using System;
using BrivaNex.Indicators;

namespace BrivaNex.Indicators
{
    public class SMAIndicator : IndicatorFramework.IIndicator
    {
        public string Name => "SMA";

        public string[] RequiredInputs => new string[] { "Close" };

        public string[] Parameters => new string[] { "Period" };

        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> Calculate(
            System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>> inputs,
            System.Collections.Generic.Dictionary<string, object> parameters)
        {
            var closes = inputs["Close"];
            // Convert.ToInt32 accepts boxed numbers or numeric strings; a missing Close or Period
            // key throws KeyNotFoundException.
            var period = Convert.ToInt32(parameters["Period"]);

            var sma = CalculateSMALogic(closes, period);

            return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<double>>
            {
                {"SMA", sma}
            };
        }

        private System.Collections.Generic.List<double> CalculateSMALogic(System.Collections.Generic.List<double> closes, int period)
        {
            return new System.Collections.Generic.List<double>();
        }
    }
}
