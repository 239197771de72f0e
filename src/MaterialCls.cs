/*
 * Holds one tab-separated line of a material input file as strings; MatFileRead fills it by
 * position from fields 0 to 18, setting Sample_type itself and building Production_date from
 * fields 5 and 6.
 */
namespace PelteVio
{
    public class MaterialCls
    {
        public string Mifal { get; set; }
        public string SampleNo { get; set; }
        public string Charecteristic { get; set; }
        public string CharecteristicDesc { get; set; }
        public string PagTokef { get; set; }
        /// <summary>
        /// Raw text on the first line; on later lines a parsed date and time turned back into text.
        /// </summary>
        public string Production_date { get; set; }
        public string Sample_type { get; set; }
        public string Plant { get; set; }
        public string MaterialDesc { get; set; }
        public string QuantitativeResult { get; set; }
        public string Catalog { get; set; }
        public string stam1 { get; set; }
        public string stam2 { get; set; }
        public string stam3 { get; set; }
        public string stam4 { get; set; }
        public string stam5 { get; set; }
        public string SibatDigum { get; set; }
        public string KodEzur { get; set; }
        public string MisparMshtach { get; set; }
    }
}
