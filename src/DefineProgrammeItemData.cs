/*
 * Holds three optional numbers for one item: Current, Valtag and DelaySecond.
 */
namespace HDP135V6.Ver11
{
    public class DefineProgrammeItemData
    {
        public double? Current { get; set; }
        public double? Valtag { get; set; }
        public double? DelaySecond { get; set; }
    }
}
