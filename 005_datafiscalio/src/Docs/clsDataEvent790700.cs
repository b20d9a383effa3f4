using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Itens dos eventos de averbação de exportação (tabela event790700).
    /// </summary>
    public class clsDataEvent790700 : clsAbsDataDocPart<Event790700>
    {
        public clsDataEvent790700() : base("chave") { }
        public clsDataEvent790700(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }

        /// <summary>Os itens de averbação do documento.</summary>
        public Task<List<Event790700>> funcGetListByChaveAsync(string pChave)
        {
            return funcGetListAsync<Event790700>("chave = @Chave", new { Chave = pChave ?? "" });
        }

        /// <summary>Os itens do evento (chave, tipo e sequência).</summary>
        public Task<List<Event790700>> funcGetListByEventAsync(Event pclsEvent)
        {
            return funcGetListAsync<Event790700>("chave = @Chave AND tpevento = @TpEvento AND nseqevento = @Seq",
                new { Chave = pclsEvent?.Chave ?? "", TpEvento = pclsEvent?.tpEvento ?? "", Seq = pclsEvent?.nSeqEvento ?? "" });
        }
    }
}
