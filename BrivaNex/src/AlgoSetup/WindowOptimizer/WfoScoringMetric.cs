namespace BrivaNex.AlgoSetup.WindowOptimizer
{
    /// <summary>Scoring metric used to rank trial windows.</summary>
    public enum WfoScoringMetric
    {
        /// <summary>
        /// SQN is first, so it is the enum's default value.
        /// </summary>
        SQN,
        ProfitFactor,
        NetPL
    }
}
