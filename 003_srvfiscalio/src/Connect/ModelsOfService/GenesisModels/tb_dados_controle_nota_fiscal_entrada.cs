/*
 * Holds four mutable values with no logic; an unset datalancamento stays at the default DateTime,
 * which is DateTime.MinValue.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.GenesisModels
{
    public class tb_dados_controle_nota_fiscal_entrada
    {
        public int idfilial { get; set; }
        public DateTime datalancamento { get; set; }
        public string chavenotafiscaleletronica { get; set; }
        public int idnotafiscalentrada { get; set; }
    }
}
