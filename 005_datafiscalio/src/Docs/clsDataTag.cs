using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Etiquetas (tabela tag; chave Code).
    /// </summary>
    public class clsDataTag : clsAbsEngineer
    {
        public clsDataTag() : base() { }
        public clsDataTag(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>A etiqueta com o código, ou null.</summary>
        public Task<Tag> funcGetItemByKeyAsync(string pCode)
        {
            return funcGetItemAsync<Tag>("code = @Code", new { Code = pCode ?? "" });
        }

        /// <summary>As etiquetas por nome; pAddEmpty acrescenta no início uma etiqueta vazia (para limpar).</summary>
        public async Task<List<Tag>> funcGetListAsync(bool pAddEmpty)
        {
            List<Tag> varList = await funcGetListAsync<Tag>("", null, "nome");
            if (pAddEmpty) varList.Insert(0, new Tag { Code = "", Nome = "" });
            return varList;
        }
    }

    /// <summary>
    /// Veículos de despacho (tabela truck; chave Code).
    /// </summary>
    public class clsDataTruck : clsAbsEngineer
    {
        public clsDataTruck() : base() { }
        public clsDataTruck(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O veículo com o código, ou null.</summary>
        public Task<Truck> funcGetItemByKeyAsync(string pCode)
        {
            return funcGetItemAsync<Truck>("code = @Code", new { Code = pCode ?? "" });
        }
    }

    /// <summary>
    /// Motoristas de despacho (tabela driver; chave Code).
    /// </summary>
    public class clsDataDriver : clsAbsEngineer
    {
        public clsDataDriver() : base() { }
        public clsDataDriver(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O motorista com o código, ou null.</summary>
        public Task<Driver> funcGetItemByKeyAsync(string pCode)
        {
            return funcGetItemAsync<Driver>("code = @Code", new { Code = pCode ?? "" });
        }
    }

    /// <summary>
    /// Unidades da federação (tabela estado; chave Code, o código IBGE).
    /// </summary>
    public class clsDataEstado : clsAbsEngineer
    {
        public clsDataEstado() : base() { }
        public clsDataEstado(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O estado com o código IBGE, ou null.</summary>
        public Task<Estado> funcGetItemByKeyAsync(string pCode)
        {
            return funcGetItemAsync<Estado>("code = @Code", new { Code = (pCode ?? "").Trim() });
        }

        /// <summary>O estado com a sigla (sem distinção de maiúsculas), ou null.</summary>
        public Task<Estado> funcGetItemBySiglaAsync(string pSigla)
        {
            return funcGetItemAsync<Estado>("UPPER(sigla) = @Sigla", new { Sigla = (pSigla ?? "").Trim().ToUpper() });
        }

        /// <summary>Todos os estados.</summary>
        public Task<List<Estado>> funcGetListAsync()
        {
            return funcGetListAsync<Estado>("", null);
        }
    }

    /// <summary>
    /// Documentos emitidos vistos na varredura de saída (tabela scanouthead; chave Filial + Chave).
    /// </summary>
    public class clsDataScanOutHead : clsAbsEngineer
    {
        public clsDataScanOutHead() : base() { }
        public clsDataScanOutHead(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Os documentos da filial.</summary>
        public Task<List<ScanOutHead>> funcGetListAsync(string pFilial)
        {
            return funcGetListAsync<ScanOutHead>("filial = @Filial", new { Filial = pFilial ?? "" });
        }

        /// <summary>Quantos documentos da filial são de um dos modelos.</summary>
        public Task<long> funcGetTotalByFilialModelAsync(string pFilial, params string[] pModelList)
        {
            Dictionary<string, object> varParams = clsDataSqlList.funcParams();
            varParams["Filial"] = pFilial ?? "";
            return funcGetTotalAsync<ScanOutHead>("filial = @Filial AND " + clsDataSqlList.funcIn("model", pModelList, varParams, "m"), varParams);
        }

        /// <summary>Quantos documentos da filial, no estado (UF), são de um dos modelos.</summary>
        public Task<long> funcGetTotalByFilialDocStateModelAsync(string pFilial, string pDocState, params string[] pModelList)
        {
            Dictionary<string, object> varParams = clsDataSqlList.funcParams();
            varParams["Filial"] = pFilial ?? "";
            varParams["DocState"] = pDocState ?? "";
            return funcGetTotalAsync<ScanOutHead>("filial = @Filial AND docstate = @DocState AND " + clsDataSqlList.funcIn("model", pModelList, varParams, "m"), varParams);
        }
    }
}
