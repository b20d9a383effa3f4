/*
 * Maps a status given as a code or a description to an entry in a fixed table, built on first use
 * and shared by every instance through static fields. The public funcGetStatAsync tries the code,
 * then the description, each through the private overload, which matches against StCode, then
 * StDescUser, then StDescTecn. When nothing matches, it returns a new entry built from its own
 * arguments. A semaphore lets only one caller at a time build or copy the table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Siscomex
{
    public class clsLpcoStatusService
    {
        /// <summary>
        /// Static, so one table serves all instances. It starts empty, which makes the first lookup
        /// fill it.
        /// </summary>
        private static List<LpcoStatModel> _LpcoStatList = new List<LpcoStatModel>();
        private static readonly System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        public async Task<LpcoStatModel> funcGetStatAsync(string pStCode, string pStDesc)
        {
            // The code is checked against all three columns, so a description passed as the code
            // still matches. Example: ("99", "Deferido") misses on "99", then "Deferido" matches
            // the StDescUser of the code 8 entry.
            LpcoStatModel ret = await funcGetStatAsync(pStCode);

            if (ret == null)
            {
                ret = await funcGetStatAsync(pStDesc);
            }

            if (ret == null)
            {
                // This fallback entry is only returned and never added to the table; both
                // description fields take pStDesc.
                ret = new LpcoStatModel() { StCode = pStCode, StDescUser = pStDesc, StDescTecn = pStDesc };
            }

            return ret;
        }

        private async Task<LpcoStatModel> funcGetStatAsync(string pGeneric)
        {
            // When clsFunction.IsEmpty reports the input empty, null comes back without touching
            // the table, so the public method moves on to its next argument.
            if (clsFunction.IsEmpty(pGeneric) == true)
            {
                return null;
            }

            List<LpcoStatModel> lst = await funcGetLpcoStatListAsync();

            // Columns are tried in order and the first match in a column wins, so a code match
            // beats any description match.
            var stat = lst.FirstOrDefault(r => clsFunction.IsEqual(r.StCode, pGeneric, true));

            if (stat == null)
            {
                stat = lst.FirstOrDefault(r => clsFunction.IsEqual(r.StDescUser, pGeneric, true));
            }

            if (stat == null)
            {
                stat = lst.FirstOrDefault(r => clsFunction.IsEqual(r.StDescTecn, pGeneric, true));
            }

            return stat;
        }

        private async Task<List<LpcoStatModel>> funcGetLpcoStatListAsync()
        {
            List<LpcoStatModel> ret = new List<LpcoStatModel>();

            try
            {
                // The lock is held until the finally block, which also runs on the early return
                // below, so it is released on both paths.
                await _semaphore.WaitAsync();

                bool cria = false;

                if (_LpcoStatList == null)
                {
                    cria = true;
                }
                else if (_LpcoStatList.Count <= 0)
                {
                    cria = true;
                }

                if (cria == false)
                {
                    // ToList gives a new list holding the same entry objects. Callers can add to
                    // or reorder it without touching the cache, but changing an entry's properties
                    // changes the cached entry.
                    ret = _LpcoStatList.ToList();
                    return ret;
                }

                // Reached when the table is null or empty; it is then rebuilt in full while the
                // lock is held.
                _LpcoStatList = new List<LpcoStatModel>();

                _LpcoStatList.Add(new LpcoStatModel() { StCode = "0", StDescUser = "Para análise", StDescTecn = "PARA_ANALISE" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "1", StDescUser = "Em análise", StDescTecn = "EM_ANALISE" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "2", StDescUser = "Indeferido", StDescTecn = "INDEFERIDO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "4", StDescUser = "Em exigência", StDescTecn = "EM_EXIGENCIA" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "5", StDescUser = "Resposta de exigência", StDescTecn = "RESPOSTA_EXIGENCIA" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "6", StDescUser = "Cancelado", StDescTecn = "CANCELADO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "8", StDescUser = "Deferido", StDescTecn = "DEFERIDO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "9", StDescUser = "Vencido", StDescTecn = "VENCIDO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "10", StDescUser = "Anulado/Revogado", StDescTecn = "ANULADO_REVOGADO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "11", StDescUser = "Em verificação", StDescTecn = "EM_VERIFICACAO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "12", StDescUser = "Em inspeção", StDescTecn = "EM_INSPECAO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "14", StDescUser = "Rascunho", StDescTecn = "RASCUNHO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "15", StDescUser = "Aguardando pagamento", StDescTecn = "AGUARDANDO_PAGAMENTO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "16", StDescUser = "Autorização de importação emitida", StDescTecn = "AUTORIZACAO_IMPORTACAO_EMITIDA" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "17", StDescUser = "Parametrizado", StDescTecn = "PARAMETRIZADO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "18", StDescUser = "Conferência documental", StDescTecn = "CONFERENCIA_DOCUMENTAL" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "19", StDescUser = "Inspeção física", StDescTecn = "INSPECAO_FISICA" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "20", StDescUser = "Recurso de indeferimento", StDescTecn = "RECURSO_INDEFERIMENTO" });
                _LpcoStatList.Add(new LpcoStatModel() { StCode = "21", StDescUser = "Recursos diversos", StDescTecn = "RECURSO_DIVERSO" });

                ret = _LpcoStatList.ToList();
            }
            finally
            {
                _semaphore.Release();
            }

            // Another copy is made here, so the list handed to the caller is separate from ret.
            return ret.ToList();
        }
    }

    public class DueStatModel
    {
        public string StCode { get; set; }
        public string StDescUser { get; set; }
        public string StDescTecn { get; set; }
    }
}
