/*
 * Value kinds a configurable parameter can hold: integer, double, boolean or string.
 */
namespace BrivaNex.Backtest
{
    public enum ParameterType
    {
        Integer,
        Double,
        Boolean,
        String
    }
}
