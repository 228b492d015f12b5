// Stand-in for the SciChart library (nothing drawn): the pixel/data mapping an axis hands out once drawn.
using System;

namespace SciChart.Charting.Numerics.CoordinateCalculators
{
    public interface ICoordinateCalculator<T>
    {
        T GetDataValue(double pixelCoordinate);
        double GetCoordinate(T dataValue);
        double GetCoordinate(DateTime dataValue);
    }
}
