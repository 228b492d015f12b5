namespace BrivaNex.Models
{
    /// <summary>
    /// An alert an indicator offers: its type (e.g. "Crossover"), the condition text and a value.
    /// </summary>
    public class AlertCondition
    {
        public string Type { get; set; }
        public string Condition { get; set; }
        public double Value { get; set; }

        /// <summary>
        /// The plot compared against, when the condition is between two plots.
        /// </summary>
        public string CompareToIndicator { get; set; }

        public AlertCondition(string type, string condition, double value)
        {
            Type = type;
            Condition = condition;
            Value = value;
        }
    }
}
