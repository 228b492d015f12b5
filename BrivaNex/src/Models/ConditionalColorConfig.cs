using System;
using System.Windows.Media;

namespace BrivaNex.Models
{
    /// <summary>
    /// Picks a plot's colour point by point: rising/falling against the previous value, above/below
    /// two thresholds, or by a custom function.
    /// </summary>
    public class ConditionalColorConfig
    {
        public ConditionalColorType ColorType { get; set; }
        public Color BullishColor { get; set; }
        public Color BearishColor { get; set; }
        public Color NeutralColor { get; set; }
        public double UpperThreshold { get; set; }
        public double LowerThreshold { get; set; }
        public Func<double, double?, Color> CustomLogic { get; set; }

        /// <summary>
        /// Rising values take bullishColor, falling ones bearishColor, unchanged or first ones
        /// neutralColor.
        /// </summary>
        public ConditionalColorConfig(Color bullishColor, Color bearishColor, Color neutralColor)
        {
            ColorType = ConditionalColorType.RisingFalling;
            BullishColor = bullishColor;
            BearishColor = bearishColor;
            NeutralColor = neutralColor;
        }

        /// <summary>
        /// Values above upperThreshold take aboveColor, below lowerThreshold belowColor, others
        /// betweenColor.
        /// </summary>
        public ConditionalColorConfig(double upperThreshold, double lowerThreshold, Color aboveColor, Color belowColor, Color betweenColor)
        {
            ColorType = ConditionalColorType.Threshold;
            UpperThreshold = upperThreshold;
            LowerThreshold = lowerThreshold;
            BullishColor = aboveColor;
            BearishColor = belowColor;
            NeutralColor = betweenColor;
        }

        /// <summary>
        /// customLogic(current, previous) gives the colour.
        /// </summary>
        public ConditionalColorConfig(Func<double, double?, Color> customLogic)
        {
            ColorType = ConditionalColorType.Custom;
            CustomLogic = customLogic;
            NeutralColor = Colors.Gray;
        }

        public Color GetColor(double value, double? previousValue)
        {
            switch (ColorType)
            {
                case ConditionalColorType.RisingFalling:
                    if (!previousValue.HasValue) return NeutralColor;
                    if (value > previousValue.Value) return BullishColor;
                    if (value < previousValue.Value) return BearishColor;
                    return NeutralColor;
                case ConditionalColorType.Threshold:
                    if (value > UpperThreshold) return BullishColor;
                    if (value < LowerThreshold) return BearishColor;
                    return NeutralColor;
                default:
                    return CustomLogic != null ? CustomLogic(value, previousValue) : NeutralColor;
            }
        }
    }
}
