/*
 * Holds one document record as settable string properties, with dates and amounts left unparsed
 * and unchecked.
 */
namespace srv.fiscal.io.Connect
{
    public class ExtDocModel
    {
        public string Chave { get; set; }
        public string DtRegFisc { get; set; }
        public string UsRegFisc { get; set; }
        public string DtEntFisc { get; set; }
        public string DcNumFisc { get; set; }
        public string DtEmi { get; set; }
        public string CnpjEmit { get; set; }
        /// <summary>
        /// Being text, amounts need parsing before any arithmetic.
        /// </summary>
        public string Valor { get; set; }
        public string ValorLiq { get; set; }
        public string vlBaseISS { get; set; }

    }
}
