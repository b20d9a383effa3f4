using System.Collections.Generic;
using System.Threading.Tasks;

namespace data.fiscal.io
{
    /// <summary>
    /// Software da licença (tabela software; chave SoftId): cópia local do que a sincronização
    /// da licença traz; as verificações de licença leem estas tabelas.
    /// </summary>
    public class clsDataSoftware : clsAbsEngineer
    {
        public clsDataSoftware() : base() { }
        public clsDataSoftware(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O software, ou null.</summary>
        public Task<Software> funcGetItemByKeyAsync(string pSoftId)
        {
            return funcGetItemAsync<Software>("softid = @SoftId", new { SoftId = pSoftId ?? "" });
        }

        /// <summary>O software com o identificador externo (o do servidor da licença), ou null.</summary>
        public Task<Software> funcGetItemByExtIdAsync(string pSoftExtId)
        {
            return funcGetItemAsync<Software>("softextid = @ExtId", new { ExtId = pSoftExtId ?? "" });
        }
    }

    /// <summary>
    /// Produtos (planos) da licença (tabela product; chave ProdId), cópia local da sincronização.
    /// </summary>
    public class clsDataProduct : clsAbsEngineer
    {
        public clsDataProduct() : base() { }
        public clsDataProduct(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataProduct(Configuration pclsConfig) : base() { }

        /// <summary>O produto, ou null.</summary>
        public Task<Product> funcGetItemByKeyAsync(string pProdId)
        {
            return funcGetItemAsync<Product>("prodid = @ProdId", new { ProdId = pProdId ?? "" });
        }

        /// <summary>Os produtos do software.</summary>
        public Task<List<Product>> funcGetListBySoftwareAsync(string pSoftId)
        {
            return funcGetListAsync<Product>("softid = @SoftId", new { SoftId = pSoftId ?? "" });
        }

        /// <summary>Quantos produtos há.</summary>
        public Task<long> funcGetTotalAsync()
        {
            return funcGetTotalAsync<Product>();
        }
    }

    /// <summary>
    /// Funcionalidades licenciáveis (tabela feature; chave FeatId), cópia local da sincronização.
    /// </summary>
    public class clsDataFeature : clsAbsEngineer
    {
        public clsDataFeature() : base() { }
        public clsDataFeature(intDatabase pclsDatabase) : base(pclsDatabase) { }
        /// <summary>Com a configuração lida do banco do programa: usa o mesmo banco.</summary>
        public clsDataFeature(Configuration pclsConfig) : base() { }

        /// <summary>A funcionalidade com o identificador externo (por exemplo "MON-FUNC-600"), ou null.</summary>
        public Task<Feature> funcGetItemByExtIdAsync(string pFeatExtId)
        {
            return funcGetItemAsync<Feature>("featextid = @ExtId", new { ExtId = pFeatExtId ?? "" });
        }

        /// <summary>As funcionalidades do software.</summary>
        public Task<List<Feature>> funcGetListBySoftwareAsync(string pSoftId)
        {
            return funcGetListAsync<Feature>("softid = @SoftId", new { SoftId = pSoftId ?? "" });
        }

        /// <summary>Quantas funcionalidades há.</summary>
        public Task<long> funcGetTotalAsync()
        {
            return funcGetTotalAsync<Feature>();
        }
    }

    /// <summary>
    /// Funcionalidades incluídas em cada produto (tabela featureproduct; chave SoftId + FeatId + ProdId),
    /// cópia local da sincronização.
    /// </summary>
    public class clsDataFeatureProduct : clsAbsEngineer
    {
        public clsDataFeatureProduct() : base() { }
        public clsDataFeatureProduct(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Os produtos que incluem a funcionalidade.</summary>
        public Task<List<FeatureProduct>> funcGetListByFeatureAsync(string pFeatId)
        {
            return funcGetListAsync<FeatureProduct>("featid = @FeatId", new { FeatId = pFeatId ?? "" });
        }

        /// <summary>As ligações do software.</summary>
        public Task<List<FeatureProduct>> funcGetListBySoftwareAsync(string pSoftId)
        {
            return funcGetListAsync<FeatureProduct>("softid = @SoftId", new { SoftId = pSoftId ?? "" });
        }

        /// <summary>Quantas ligações há.</summary>
        public Task<long> funcGetTotalAsync()
        {
            return funcGetTotalAsync<FeatureProduct>();
        }
    }
}
