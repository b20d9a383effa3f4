/*
 * Mutable record of six properties with no logic or validation; members not set keep their type
 * defaults.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.GenesisModels
{
    public class tb_nota_fiscal_entrada
    {
        public int idfilial { get; set; }
        /// <summary>
        /// Reads DateTime.MinValue when never assigned.
        /// </summary>
        public DateTime dataentradamercadorias { get; set; }
        public string chavenotafiscaleletronica { get; set; }
        public int numeronotafiscal { get; set; }
        public int idnotafiscalentrada { get; set; }
        public int idemitentedigitador { get; set; }
    }
}
