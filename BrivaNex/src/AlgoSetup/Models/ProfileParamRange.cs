/*
 * Describes one parameter's sweep from Min to Max by Step, alongside a FixedValue and an Optimize
 * flag that defaults to true.
 */
namespace BrivaNex.AlgoSetup.Models
{
    public class ProfileParamRange
    {
        public string Name { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int Step { get; set; }
        public int FixedValue { get; set; }
        public bool Optimize { get; set; } = true;
    }
}
