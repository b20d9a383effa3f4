/*
 * Five settable properties and no methods; nothing links chavenotafiscaleletronica to
 * numeronotafiscal or checks either value.
 */
using System;

namespace srv.fiscal.io.Connect.ModelsOfService.GenesisModels
{
    public class tb_nota_fiscal_saida
    {
        public int idfilial { get; set; }
        public int numeronotafiscal { get; set; }
        public DateTime dataemissao { get; set; }
        public string chavenotafiscaleletronica { get; set; }
        public int idusuariocadastrou { get; set; }
    }
}
