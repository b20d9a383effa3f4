using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// The branches (table filial), read as FilialView: the row plus FilOpen from FilialOpen.
    /// </summary>
    public class clsDataFilial : clsAbsEngineer
    {
        public clsDataFilial() : base() { }
        public clsDataFilial(intDatabase pclsDatabase) : base(pclsDatabase) { }

        private const string _SqlSelect = "SELECT f.*, o.filial AS filopen FROM filial f LEFT JOIN filialopen o ON o.filial = f.cnpj";

        private async Task<List<FilialView>> funcQueryAsync(string pWhere, object pParams = null)
        {
            // Both tables are created if they are missing before the join runs (FilialView has no
            // table of its own).
            await funcGetTotalAsync<FilialOpen>("1 = 0");
            string varSql = _SqlSelect + (clsFunction.IsEmpty(pWhere) ? "" : " WHERE " + pWhere) + " ORDER BY f.cnpj";
            return await funcRunAsync(typeof(Filial), db => db.funcQueryAsync<FilialView>(varSql, pParams));
        }

        /// <summary>The branch of the CNPJ/CPF, or null (pUseBuffer is accepted for the callers; every read goes to the database).</summary>
        public async Task<FilialView> funcGetItemByKeyAsync(string pCNPJ, bool pUseBuffer = true)
        {
            return (await funcQueryAsync("f.cnpj = @CNPJ", new { CNPJ = pCNPJ ?? "" })).FirstOrDefault();
        }

        /// <summary>The first branch whose CNPJ starts with the root (8 digits).</summary>
        public async Task<FilialView> funcGetItemByRootAsync(string pRoot, bool pOnlyInBuffer = false)
        {
            return (await funcQueryAsync("f.cnpj LIKE @Root", new { Root = (pRoot ?? "") + "%" })).FirstOrDefault();
        }

        /// <summary>All branches; returnListChild false keeps only the head offices (order 0001).</summary>
        public async Task<List<FilialView>> funcGetListAsync(bool returnListChild = true, bool pReloadFilialData = false)
        {
            List<FilialView> varList = await funcQueryAsync("");
            if (!returnListChild) varList = varList.Where(r => r.CNPJ != null && r.CNPJ.Length == 14 && r.CNPJ.Substring(8, 4) == "0001").ToList();
            return varList;
        }

        public Task<List<FilialView>> funcGetListFromDbAsync(bool returnListChild = true)
        {
            return funcGetListAsync(returnListChild, true);
        }

        /// <summary>The branches given to a service process: by WorkProcIdent for a "Server" process, by WorkProcLocal for a "Local" one.</summary>
        public Task<List<FilialView>> funcGetListByWorkProcAsync(string pSrvType, string pIdent)
        {
            string varField = clsFunction.IsEqual(pSrvType, "Local") ? "f.workproclocal" : "f.workprocident";
            return funcQueryAsync(varField + " = @Ident", new { Ident = pIdent ?? "" });
        }

        public Task<long> funcGetTotalAsync() { return funcGetTotalAsync<Filial>(); }
        public Task<long> funcGetDbaTotalAsync() { return funcGetTotalAsync<Filial>(); }

        /// <summary>How many companies (distinct CNPJ roots).</summary>
        public async Task<long> funcGetDbaTotalByRootAsync()
        {
            return (await funcGetListAsync()).Select(r => (r.CNPJ ?? "").Length >= 8 ? r.CNPJ.Substring(0, 8) : r.CNPJ).Distinct().LongCount();
        }

        public Task<long> funcGetTotalByStateAsync(string pEstado) { return funcGetTotalAsync<Filial>("estado = @Estado", new { Estado = pEstado ?? "" }); }
        public Task<long> funcGetTotalByCertifTypeAsync(string pCertifType) { return funcGetTotalAsync<Filial>("certiftype = @CertifType", new { CertifType = pCertifType ?? "" }); }

        /// <summary>A new, not yet saved branch (CNPJ, name and state from the partner, if given); the caller fills in the rest.</summary>
        public Task<FilialView> funcNewFilialAsync(Partner pclsPartner = null)
        {
            FilialView varclsFilial = new FilialView();
            if (pclsPartner != null)
            {
                varclsFilial.CNPJ = pclsPartner.ID;
                varclsFilial.Nome = pclsPartner.Name;
                varclsFilial.Estado = pclsPartner.CodUf;
            }
            return Task.FromResult(varclsFilial);
        }

        public async Task<FilialView> funcInsertAsync(FilialView pclsFilial)
        {
            await funcInsertAsync<Filial>(pclsFilial);
            return pclsFilial;
        }

        /// <summary>Writes the branch (pReload: read it back afterwards).</summary>
        public async Task<FilialView> funcUpdateAsync(FilialView pclsFilial, bool pReload = false)
        {
            funcSetBuffer(null);
            await funcUpdateAsync<Filial>(pclsFilial);
            return pReload ? (await funcGetItemByKeyAsync(pclsFilial.CNPJ, false) ?? pclsFilial) : pclsFilial;
        }

        /// <summary>Writes only the columns that differ from pclsFilialOld (the branch as read).</summary>
        public async Task<FilialView> funcUpdateAsync(FilialView pclsFilial, FilialView pclsFilialOld, bool pReload = true)
        {
            funcSetBuffer(pclsFilialOld == null ? null : (Filial)pclsFilialOld.GetClone());
            await funcUpdateAsync<Filial>(pclsFilial);
            funcSetBuffer(null);
            return pReload ? (await funcGetItemByKeyAsync(pclsFilial.CNPJ, false) ?? pclsFilial) : pclsFilial;
        }

        /// <summary>Nothing is kept between reads, so there is nothing to clear.</summary>
        public Task funcResetBufferAsync() { return Task.CompletedTask; }
    }
}
