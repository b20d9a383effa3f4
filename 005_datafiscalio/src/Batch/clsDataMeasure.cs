using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Medições de uso dos objetos (tabela objectmeasure; chave ObmId).
    /// </summary>
    public class clsDataObjectMeasure : clsAbsEngineer
    {
        public clsDataObjectMeasure() : base() { }
        public clsDataObjectMeasure(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataObjectMeasure(Configuration pclsConfig) : base() { }

        /// <summary>A medição, ou null.</summary>
        public Task<ObjectMeasure> funcGetItemByKeyAsync(string pObmId)
        {
            return funcGetItemAsync<ObjectMeasure>("obmid = @ObmId", new { ObmId = pObmId ?? "" });
        }

        /// <summary>A primeira medição da métrica com o identificador externo, ou null.</summary>
        public Task<ObjectMeasure> funcGetItemByMeaExtIdAsync(string pMeaExtId)
        {
            return funcGetItemAsync<ObjectMeasure>("meaextid = @MeaExtId", new { MeaExtId = pMeaExtId ?? "" });
        }

        /// <summary>As medições da métrica com o identificador externo.</summary>
        public Task<List<ObjectMeasure>> funcGetListByMeaExtIdAsync(string pMeaExtId)
        {
            return funcGetListAsync<ObjectMeasure>("meaextid = @MeaExtId", new { MeaExtId = pMeaExtId ?? "" });
        }

        /// <summary>As medições da métrica.</summary>
        public Task<List<ObjectMeasure>> funcGetListByMeaIdAsync(string pMeaId)
        {
            return funcGetListAsync<ObjectMeasure>("meaid = @MeaId", new { MeaId = pMeaId ?? "" });
        }

        /// <summary>Todas as medições.</summary>
        public Task<List<ObjectMeasure>> funcGetListAsync()
        {
            return funcGetListAsync<ObjectMeasure>("", null);
        }
    }

    /// <summary>
    /// Faixas de preço das medições (tabela measureprice; chave MepId).
    /// </summary>
    public class clsDataMeasurePrice : clsAbsEngineer
    {
        /// <summary>Dados para achar o preço: a métrica, as faixas de download do escopo e a quantidade total.</summary>
        public class clsPriceInput
        {
            public string MeaId { get; set; }
            public List<MeaDownItem> MeaDownList { get; set; }
            public long Quantity { get; set; }
        }

        public clsDataMeasurePrice() : base() { }
        public clsDataMeasurePrice(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataMeasurePrice(Configuration pclsConfig) : base() { }

        /// <summary>Todas as faixas de preço.</summary>
        public Task<List<MeasurePrice>> funcGetListAsync()
        {
            return funcGetListAsync<MeasurePrice>("", null);
        }

        /// <summary>
        /// O preço da métrica para a quantidade: entre as faixas das tabelas de preço (MdhId) das
        /// faixas de download informadas, a de menor MepMaxPlan que comporta a quantidade; acima
        /// de todas, a maior. Null se não há faixa.
        /// </summary>
        public async Task<MeasurePrice> funcGetItemByKeyAsync(clsPriceInput pclsInput)
        {
            if (pclsInput == null) return null;
            List<MeasurePrice> varList = await funcGetListAsync<MeasurePrice>("meaid = @MeaId", new { MeaId = pclsInput.MeaId ?? "" });
            List<string> varMdhList = (pclsInput.MeaDownList ?? new List<MeaDownItem>()).Select(r => r.MdhId).Where(r => !clsFunction.IsEmpty(r)).ToList();
            if (varMdhList.Count > 0) varList = varList.Where(r => varMdhList.Contains(r.MdhId)).ToList();
            List<MeasurePrice> varOrdered = varList.OrderBy(r => clsFunction.funcConvStrToLong(r.MepMaxPlan)).ToList();
            return varOrdered.FirstOrDefault(r => clsFunction.funcConvStrToLong(r.MepMaxPlan) >= pclsInput.Quantity) ?? varOrdered.LastOrDefault();
        }
    }

    /// <summary>
    /// Faixas de medição de downloads (tabela meadownitem; chave MdiId).
    /// </summary>
    public class clsDataMeaDownItem : clsAbsEngineer
    {
        /// <summary>
        /// Escopo de eventos de download a medir: tipo de documento, origem (UF), com valor,
        /// tipo de certificado (A1/A3), se veio da varredura, e a quantidade.
        /// </summary>
        public class clsEvtEscope
        {
            public string IdxKey { get; set; }
            public string DcType { get; set; }
            public string Source { get; set; }
            public string HasVal { get; set; }
            public string CerType { get; set; }
            public bool OnScan { get; set; }
            public long Quantity { get; set; }
        }

        public clsDataMeaDownItem() : base() { }
        public clsDataMeaDownItem(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataMeaDownItem(Configuration pclsConfig) : base() { }

        /// <summary>Todas as faixas.</summary>
        public Task<List<MeaDownItem>> funcGetListAsync()
        {
            return funcGetListAsync<MeaDownItem>("", null);
        }

        /// <summary>
        /// As faixas que atendem ao escopo: tipo de documento, origem e valor iguais (faixa vazia
        /// vale para todos), o certificado marcado (MdiCertA1/MdiCertA3) e a varredura.
        /// </summary>
        public async Task<List<MeaDownItem>> funcGetListAsync(clsEvtEscope pclsScope)
        {
            if (pclsScope == null) return new List<MeaDownItem>();
            List<MeaDownItem> varList = await funcGetListAsync();
            return varList.Where(r =>
                (clsFunction.IsEmpty(r.MdiDcType) || string.Equals(r.MdiDcType, pclsScope.DcType, System.StringComparison.OrdinalIgnoreCase)) &&
                (clsFunction.IsEmpty(r.MdiSource) || string.Equals(r.MdiSource, pclsScope.Source, System.StringComparison.OrdinalIgnoreCase)) &&
                (clsFunction.IsEmpty(r.MdiHasVal) || string.Equals(r.MdiHasVal, pclsScope.HasVal, System.StringComparison.OrdinalIgnoreCase)) &&
                (clsFunction.IsEmpty(pclsScope.CerType) || !clsFunction.IsEmpty(string.Equals(pclsScope.CerType, "A3", System.StringComparison.OrdinalIgnoreCase) ? r.MdiCertA3 : r.MdiCertA1)) &&
                (clsFunction.IsEmpty(r.MdiOnScan) == !pclsScope.OnScan)).ToList();
        }
    }
}
