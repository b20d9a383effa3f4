/*
 * Four settable properties, a string, two DateTime values and an int, with no validation.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.VersaModels
{
    public class conhecimento_ctrc
    {
        public string dscnfe_chave { get; set; }
        public DateTime datctrc { get; set; }
        public DateTime datrecebimento { get; set; }
        public int codempresa { get; set; }
    }
}
