/*
 * Maps a DUE status code or description to a DueStatModel with user and technical descriptions.
 * Lookups read a static list shared by every instance, built on first use from a fixed set of
 * entries while a one-slot semaphore keeps concurrent callers from reading or rebuilding it at the
 * same time; each caller gets its own copy of the list. Matching tries the code first, then the
 * description, and a model echoing the inputs is returned when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.Siscomex
{
    public class clsDueStatusService
    {
        /// <summary>
        /// Static, so one table serves all instances; it is filled on first use and read only while
        /// _semaphore is held.
        /// </summary>
        private static List<DueStatModel> _DueStatList = new List<DueStatModel>();
        /// <summary>
        /// Initial and maximum count of 1 lets one caller at a time check and fill the table, and
        /// WaitAsync waits without blocking a thread.
        /// </summary>
        private static System.Threading.SemaphoreSlim _semaphore = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Never returns null. Example: for ("99", "DESEMBARACADA") the code "99" matches nothing,
        /// then "DESEMBARACADA" matches the technical description of the entry with code "40",
        /// which is returned; for ("99", "Nova") neither matches, so a new model with StCode "99"
        /// and both descriptions "Nova" is returned.
        /// </summary>
        public async Task<DueStatModel> funcGetStatAsync(string pStCode, string pStDesc)
        {
            DueStatModel varDueStatModelReturn = await funcGetStatAsync(pStCode);

            if (varDueStatModelReturn==null)
            {
                varDueStatModelReturn = await funcGetStatAsync(pStDesc);
            }

            if (varDueStatModelReturn == null)
            {
                varDueStatModelReturn = new DueStatModel();
                varDueStatModelReturn.StCode = pStCode;
                varDueStatModelReturn.StDescUser = pStDesc;
                varDueStatModelReturn.StDescTecn = pStDesc;
            }

            // A matched entry is the cached object itself, because copying the list does not copy
            // its elements, so changing the returned model changes the table for every later
            // caller.
            return varDueStatModelReturn;
        }

        /// <summary>
        /// Each input is tried against the code, then the user description, then the technical
        /// description, and the first match in list order wins.
        /// </summary>
        private async Task<DueStatModel> funcGetStatAsync(string pGeneric)
        {
            // Empty input returns null before the table is touched, which sends the public
            // overload on to its next step.
            if (clsFunction.IsEmpty(pGeneric))
            {
                return null;
            }

            List<DueStatModel> varLocalList = await funcGetDueStatListAsync();

            DueStatModel statObj = varLocalList.FirstOrDefault(r => clsFunction.IsEqual(r.StCode, pGeneric, true));
            
            if (statObj==null)
            {
                statObj = varLocalList.FirstOrDefault(r => clsFunction.IsEqual(r.StDescUser, pGeneric, true));
            }

            if (statObj == null)
            {
                statObj = varLocalList.FirstOrDefault(r => clsFunction.IsEqual(r.StDescTecn, pGeneric, true));
            }

            return statObj;
        }

        /// <summary>
        /// The table is rebuilt only when it is null or empty; once filled it holds 17 entries, so
        /// the rebuild runs once per process.
        /// </summary>
        private async Task<List<DueStatModel>> funcGetDueStatListAsync()
        {
            List<DueStatModel> varStatList = new List<DueStatModel>();

            try
            {
                await _semaphore.WaitAsync();

                Boolean IsNeedReload = false;
                if (_DueStatList == null)
                {
                    IsNeedReload = true;
                }
                if (!IsNeedReload && _DueStatList.Count<=0)
                {
                    IsNeedReload = true;
                }

                if (!IsNeedReload)
                {
                    // Returns a copy so callers cannot reorder or resize the shared list, although
                    // its elements are still shared.
                    varStatList = _DueStatList.ToList();
                    return varStatList;
                }

                // The new list replaces the old reference before being filled; other callers
                // cannot see it half-filled because they wait on the semaphore.
                _DueStatList = new List<DueStatModel>();

                _DueStatList.Add(new DueStatModel { StCode = "10", StDescUser = "Registrada", StDescTecn = "REGISTRADA"});
                _DueStatList.Add(new DueStatModel { StCode = "11", StDescUser = "Declaração apresentada para despacho", StDescTecn = "CARGA_APRESENTADA_PARA_DESPACHO" });
                _DueStatList.Add(new DueStatModel { StCode = "20", StDescUser = "Liberada sem conferência aduaneira", StDescTecn = "LIBERADA_SEM_CONFERENCIA_ADUANEIRA" });
                _DueStatList.Add(new DueStatModel { StCode = "21", StDescUser = "Selecionada para conferência aduaneira", StDescTecn = "SELECIONADA_PARA_FISCALIZACAO" });
                _DueStatList.Add(new DueStatModel { StCode = "24", StDescUser = "Embarque antecipado pendente de LPCO", StDescTecn = "EMBARQUE_ANTECIPADO_COM_PENDENCIA_LPCO" });
                _DueStatList.Add(new DueStatModel { StCode = "25", StDescUser = "Embarque antecipado autorizado", StDescTecn = "EMBARQUE_ANTECIPADO_AUTORIZADO" });
                _DueStatList.Add(new DueStatModel { StCode = "26", StDescUser = "Embarque antecipado pendente de autorização", StDescTecn = "EMBARQUE_ANTECIPADO_PENDENTE_DE_AUTORIZACAO" });
                _DueStatList.Add(new DueStatModel { StCode = "30", StDescUser = "Em análise fiscal", StDescTecn = "EM_ANALISE_FISCAL" });
                _DueStatList.Add(new DueStatModel { StCode = "35", StDescUser = "Concluída análise fiscal", StDescTecn = "CONCLUSAO_DA_CONFERENCIA_ADUANA" });
                _DueStatList.Add(new DueStatModel { StCode = "36", StDescUser = "Desembaraço pendente de LPCO", StDescTecn = "DESEMBARACADA_COM_PENDENCIA_LPCO" });
                _DueStatList.Add(new DueStatModel { StCode = "40", StDescUser = "Desembaraçada", StDescTecn = "DESEMBARACADA" });
                _DueStatList.Add(new DueStatModel { StCode = "70", StDescUser = "Averbada", StDescTecn = "AVERBADA_SEM_DIVERGENCIA" });
                _DueStatList.Add(new DueStatModel { StCode = "80", StDescUser = "Cancelada pelo exportador", StDescTecn = "CANCELADA_PELO_EXPORTADOR" });
                _DueStatList.Add(new DueStatModel { StCode = "81", StDescUser = "Cancelada por expiração de prazo", StDescTecn = "CANCELADA_POR_EXPIRACAO_DE_PRAZO" });
                _DueStatList.Add(new DueStatModel { StCode = "82", StDescUser = "Cancelada pela RFB", StDescTecn = "CANCELADA_PELA_ADUANA" });
                _DueStatList.Add(new DueStatModel { StCode = "83", StDescUser = "Cancelada pela RFB a pedido do exportador", StDescTecn = "CANCELADA_PELA_ADUANA_A_PEDIDO_DO_EXPORTADOR" });
                _DueStatList.Add(new DueStatModel { StCode = "86", StDescUser = "Interrompida", StDescTecn = "INTERROMPIDA" });

                varStatList = _DueStatList.ToList();
            }
            finally
            {
                // Release sits in finally so both the early return for a filled table and any
                // exception still free the slot for the next caller.
                _semaphore.Release();
            }

            return varStatList.ToList();
        }

    }//	public class clsDueStatusService
}
