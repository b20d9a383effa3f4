using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Eventos dos documentos (tabela event; chave Chave + tpEvento + nSeqEvento).
    /// </summary>
    public class clsDataEvent : clsAbsDataDocPart<Event>
    {
        public clsDataEvent() : base("chave") { }
        public clsDataEvent(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }

        /// <summary>O evento do documento com o tipo e a sequência, ou null.</summary>
        public Task<Event> funcGetItemByKeyAsync(string pChave, string pTpEvento, string pSeqEvento)
        {
            return funcGetItemAsync<Event>("chave = @Chave AND tpevento = @TpEvento AND nseqevento = @Seq", new { Chave = pChave ?? "", TpEvento = pTpEvento ?? "", Seq = pSeqEvento ?? "" });
        }

        /// <summary>O último evento (maior sequência) do tipo para o documento, ou null.</summary>
        public async Task<Event> funcGetItemByChaveTpEventoAsync(string pChave, string pTpEvento)
        {
            return (await funcGetListByChaveTpEventoAsync(pChave, pTpEvento))
                .OrderByDescending(r => clsFunction.funcConvStrToLong(r.nSeqEvento)).FirstOrDefault();
        }

        /// <summary>O evento do documento com o protocolo, ou null.</summary>
        public Task<Event> funcGetItemByChaveProtcAsync(string pChave, string pProtc)
        {
            return funcGetItemAsync<Event>("chave = @Chave AND protc = @Protc", new { Chave = pChave ?? "", Protc = pProtc ?? "" });
        }

        /// <summary>O evento do tipo com o protocolo (Protc) dado, ou null.</summary>
        public Task<Event> funcGetItemByChaveTpEvtProtcAsync(string pChave, string pTpEvento, string pProtc)
        {
            return funcGetItemAsync<Event>("chave = @Chave AND tpevento = @TpEvento AND protc = @Protc", new { Chave = pChave ?? "", TpEvento = pTpEvento ?? "", Protc = pProtc ?? "" });
        }

        /// <summary>O evento do tipo que referencia o protocolo (ProtRef) dado, ou null.</summary>
        public Task<Event> funcGetItemByChaveTpEvtProtRefAsync(string pChave, string pTpEvento, string pProtRef)
        {
            return funcGetItemAsync<Event>("chave = @Chave AND tpevento = @TpEvento AND protref = @ProtRef", new { Chave = pChave ?? "", TpEvento = pTpEvento ?? "", ProtRef = pProtRef ?? "" });
        }

        /// <summary>O evento do tipo já autorizado (com protocolo) para o documento, ou null.</summary>
        public Task<Event> funcGetEventDoneAsync(string pChave, string pTpEvento)
        {
            return funcGetItemAsync<Event>("chave = @Chave AND tpevento = @TpEvento AND protc IS NOT NULL AND protc <> ''", new { Chave = pChave ?? "", TpEvento = pTpEvento ?? "" });
        }

        /// <summary>
        /// O evento do tipo com a maior sequência (comparada como número de até pDigits
        /// dígitos), ou null.
        /// </summary>
        public async Task<Event> funcGetLastSeq(string pChave, string pTpEvento, int pDigits)
        {
            return (await funcGetListByChaveTpEventoAsync(pChave, pTpEvento))
                .OrderByDescending(r => (r.nSeqEvento ?? "").Trim().PadLeft(pDigits, '0')).FirstOrDefault();
        }

        /// <summary>Os eventos do documento.</summary>
        public Task<List<Event>> funcGetListByChaveAsync(string pChave)
        {
            return funcGetListAsync<Event>("chave = @Chave", new { Chave = pChave ?? "" });
        }

        /// <summary>Os eventos do documento (mesmo que funcGetListByChaveAsync).</summary>
        public Task<List<Event>> funcGetEventListByKeyAsync(string pChave)
        {
            return funcGetListByChaveAsync(pChave);
        }

        /// <summary>Os eventos do documento.</summary>
        public Task<List<Event>> funcGetListByDocAsync(Document pclsDoc)
        {
            return funcGetListByChaveAsync(pclsDoc?.Chave);
        }

        /// <summary>Os eventos do tipo para o documento.</summary>
        public Task<List<Event>> funcGetListByChaveTpEventoAsync(string pChave, string pTpEvento)
        {
            return funcGetListAsync<Event>("chave = @Chave AND tpevento = @TpEvento", new { Chave = pChave ?? "", TpEvento = pTpEvento ?? "" });
        }

        /// <summary>Os eventos dos documentos da lista.</summary>
        public Task<List<Event>> funcGetListAsync(List<Document> pDocList)
        {
            return funcGetListByKeyListAsync(pDocList?.Select(r => r.Chave));
        }

        /// <summary>Quantos eventos há de cada tipo.</summary>
        public Task<List<DataQuant>> funcGetTotalGroupByTypeAsync()
        {
            return funcRunAsync(typeof(Event), db => db.funcQueryAsync<DataQuant>("SELECT tpevento AS Item, COUNT(*) AS Quant FROM event GROUP BY tpevento"));
        }
    }
}
