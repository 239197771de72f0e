/*
 * Holds one tab-separated line of an environment input file as strings, one property per column,
 * filled by position from fields 0 to 15 in Program.EnvFileRead and turned into SDG, sample and
 * aliquot rows by WriteToFileEnv.
 */
namespace PelteVio
{
    public class EnvironmentCls
    {
        public string Mifal { get; set; }
        public string SampleNo { get; set; }
        public string Charecteristic { get; set; }
        public string CharecteristicDesc { get; set; }
        /// <summary>
        /// Not read from the file; EnvFileRead sets it to a fixed value written as SAMPLE_TYPE.
        /// </summary>
        public string Sample_type { get; set; }
        public string stam1 { get; set; }
        public string stam2 { get; set; }
        public string stam3 { get; set; }
        public string Plant { get; set; }
        public string EnvDesc { get; set; }
        public string QuantitativeResult { get; set; }
        public string stam4 { get; set; }
        public string KavName { get; set; }
        public string SugDgima { get; set; }
        public string TeurNikudatDgima { get; set; }
        public string TeurNosafNikudatDgima { get; set; }
        public string DateDgima { get; set; }
    }
}
