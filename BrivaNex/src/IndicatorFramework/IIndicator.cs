/*
 * Indicator contract: named input series and an object parameter dictionary go in, and named
 * output series come out.
 */
using System.Collections.Generic;

namespace IndicatorFramework
{
    public interface IIndicator
    {
        string Name { get; }

        string[] RequiredInputs { get; }

        string[] Parameters { get; }

        Dictionary<string, List<double>> Calculate(
            Dictionary<string, List<double>> inputs,
            Dictionary<string, object> parameters);
    }
}
