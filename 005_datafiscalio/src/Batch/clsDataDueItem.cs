using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Itens das DU-E com a NF-e de exportação (tabela dueitem; chave Filial + Num + Item).
    /// </summary>
    public class clsDataDueItem : clsAbsDataDocPart<DueItem>
    {
        public clsDataDueItem() : base("num") { }
        public clsDataDueItem(intDatabase pclsDatabase) : base("num", pclsDatabase) { }

        /// <summary>O item da DU-E, ou null.</summary>
        public Task<DueItem> funcGetItemByKeyAsync(string pFilial, string pNum, string pItem)
        {
            return funcGetItemAsync<DueItem>("filial = @Filial AND num = @Num AND item = @Item", new { Filial = pFilial ?? "", Num = pNum ?? "", Item = pItem ?? "" });
        }

        /// <summary>Os itens da DU-E da filial.</summary>
        public Task<List<DueItem>> funcGetListByKeyAsync(string pFilial, string pNum)
        {
            return funcGetListAsync<DueItem>("filial = @Filial AND num = @Num", new { Filial = pFilial ?? "", Num = pNum ?? "" }, "item");
        }

        /// <summary>Os itens da DU-E.</summary>
        public Task<List<DueItem>> funcGetListByNumAsync(string pNum)
        {
            return funcGetListAsync<DueItem>("num = @Num", new { Num = pNum ?? "" }, "item");
        }

        /// <summary>Os itens de DU-E que exportam a NF-e (pela chave).</summary>
        public Task<List<DueItem>> funcGetListByExpNFeAsync(string pDocKey)
        {
            return funcGetListAsync<DueItem>("expnfe = @DocKey", new { DocKey = pDocKey ?? "" });
        }

        /// <summary>Quantos itens têm as DU-E da lista.</summary>
        public Task<long> funcGetTotalAsync(List<DueHeader> pDueHeaderList)
        {
            return funcGetTotalByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }

        /// <summary>Apaga os itens das DU-E da lista.</summary>
        public Task<int> funcReleaseAsync(List<DueHeader> pDueHeaderList)
        {
            return funcDeleteByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }
    }

    /// <summary>
    /// NF-e de remessa dos itens das DU-E (tabela dueitemrem; chave Filial + Num + Item + RemNFe + RemNFeItem).
    /// </summary>
    public class clsDataDueItemRem : clsAbsDataDocPart<DueItemRem>
    {
        public clsDataDueItemRem() : base("num") { }
        public clsDataDueItemRem(intDatabase pclsDatabase) : base("num", pclsDatabase) { }

        /// <summary>A remessa do item da DU-E, ou null.</summary>
        public Task<DueItemRem> funcGetItemByKeyAsync(string pFilial, string pNum, string pItem, string pRemNFe, string pRemNFeItem)
        {
            return funcGetItemAsync<DueItemRem>("filial = @Filial AND num = @Num AND item = @Item AND remnfe = @RemNFe AND remnfeitem = @RemNFeItem",
                new { Filial = pFilial ?? "", Num = pNum ?? "", Item = pItem ?? "", RemNFe = pRemNFe ?? "", RemNFeItem = pRemNFeItem ?? "" });
        }

        /// <summary>As remessas do item da DU-E.</summary>
        public Task<List<DueItemRem>> funcGetListByDocDueItemAsync(DueItem pclsDueItem)
        {
            return funcGetListAsync<DueItemRem>("filial = @Filial AND num = @Num AND item = @Item",
                new { Filial = pclsDueItem?.Filial ?? "", Num = pclsDueItem?.Num ?? "", Item = pclsDueItem?.Item ?? "" });
        }

        /// <summary>As remessas da DU-E.</summary>
        public Task<List<DueItemRem>> funcGetListByNumAsync(string pNum)
        {
            return funcGetListAsync<DueItemRem>("num = @Num", new { Num = pNum ?? "" });
        }

        /// <summary>As remessas feitas pela NF-e (pela chave).</summary>
        public Task<List<DueItemRem>> funcGetListByRemNFeAsync(string pDocKey)
        {
            return funcGetListAsync<DueItemRem>("remnfe = @DocKey", new { DocKey = pDocKey ?? "" });
        }

        /// <summary>Quantas remessas têm as DU-E da lista.</summary>
        public Task<long> funcGetTotalAsync(List<DueHeader> pDueHeaderList)
        {
            return funcGetTotalByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }

        /// <summary>Apaga as remessas das DU-E da lista.</summary>
        public Task<int> funcReleaseAsync(List<DueHeader> pDueHeaderList)
        {
            return funcDeleteByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }
    }

    /// <summary>
    /// Documentos ligados às DU-E (tabela duelink; chave Num + DocType + DocKey).
    /// </summary>
    public class clsDataDueLink : clsAbsDataDocPart<DueLink>
    {
        public clsDataDueLink() : base("num") { }
        public clsDataDueLink(intDatabase pclsDatabase) : base("num", pclsDatabase) { }

        /// <summary>Os documentos ligados às DU-E da lista, até pLimit (0 = todos).</summary>
        public async Task<List<DueLink>> funcGetListAsync(List<DueHeader> pDueHeaderList, int pLimit)
        {
            List<DueLink> varList = await funcGetListByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
            return pLimit > 0 ? varList.Take(pLimit).ToList() : varList;
        }

        /// <summary>Quantos documentos estão ligados às DU-E da lista.</summary>
        public Task<long> funcGetTotalAsync(List<DueHeader> pDueHeaderList)
        {
            return funcGetTotalByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }
    }

    /// <summary>
    /// Ligações de LPCO a itens de DU-E (tabela lpcoduelink; chave LpcoNum + DueNum + DueItem).
    /// funcSaveAsync vem da base.
    /// </summary>
    public class clsDataLpcoDueLink : clsAbsDataDocPart<LpcoDueLink>
    {
        public clsDataLpcoDueLink() : base("duenum") { }
        public clsDataLpcoDueLink(intDatabase pclsDatabase) : base("duenum", pclsDatabase) { }

        /// <summary>Os LPCO ligados à DU-E.</summary>
        public Task<List<LpcoDueLink>> funcGetListByDueNumAsync(string pDueNum)
        {
            return funcGetListAsync<LpcoDueLink>("duenum = @DueNum", new { DueNum = pDueNum ?? "" });
        }

        /// <summary>Os LPCO ligados às DU-E da lista.</summary>
        public Task<List<LpcoDueLink>> funcGetListAsync(List<DueHeader> pDueHeaderList)
        {
            return funcGetListByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }

        /// <summary>Quantas ligações têm as DU-E da lista.</summary>
        public Task<long> funcGetTotalAsync(List<DueHeader> pDueHeaderList)
        {
            return funcGetTotalByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }

        /// <summary>Apaga as ligações das DU-E da lista.</summary>
        public Task<int> funcReleaseAsync(List<DueHeader> pDueHeaderList)
        {
            return funcDeleteByKeyListAsync(pDueHeaderList?.Select(r => r.Num));
        }
    }

    /// <summary>
    /// LPCO do Siscomex (tabela lpcoheader; chave LpcoNum). funcSaveAsync vem da base.
    /// </summary>
    public class clsDataLpcoHeader : clsAbsDataDocPart<LpcoHeader>
    {
        public clsDataLpcoHeader() : base("lpconum") { }
        public clsDataLpcoHeader(intDatabase pclsDatabase) : base("lpconum", pclsDatabase) { }

        /// <summary>Os LPCO das ligações.</summary>
        public Task<List<LpcoHeader>> funcGetListByDueLinkAsync(List<LpcoDueLink> pLinkList)
        {
            return funcGetListByKeyListAsync(pLinkList?.Select(r => r.LpcoNum));
        }

        /// <summary>
        /// Apaga os LPCO das ligações que já não estão ligados a nenhuma DU-E, até pLimit
        /// (0 = todos); devolve os apagados.
        /// </summary>
        public async Task<int> funcReleaseAsync(List<LpcoDueLink> pLinkList, int pLimit)
        {
            int varTotal = 0;
            clsDataLpcoDueLink varclsDataLink = _clsDatabase == null ? new clsDataLpcoDueLink() : new clsDataLpcoDueLink(_clsDatabase);
            foreach (string varLpcoNum in (pLinkList ?? new List<LpcoDueLink>()).Select(r => r.LpcoNum).Where(r => !string.IsNullOrEmpty(r)).Distinct())
            {
                if (pLimit > 0 && varTotal >= pLimit) break;
                if (await varclsDataLink.funcGetTotalAsync<LpcoDueLink>("lpconum = @LpcoNum", new { LpcoNum = varLpcoNum }) > 0) continue;
                varTotal += await funcDeleteByWhereAsync<LpcoHeader>("lpconum = @LpcoNum", new { LpcoNum = varLpcoNum });
            }
            return varTotal;
        }
    }
}
