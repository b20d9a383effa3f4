namespace data.fiscal.io
{
    /// <summary>
    /// Base das classes clsData* de uma só entidade T: o código converte para esta base para
    /// comparar dois registros de T (funcIsEqual), como em clsXMLNFCeKey e clsMktBannerSyncService.
    /// </summary>
    public abstract class clsAbsDataAccess<T> : clsAbsEngineer
    {
        protected clsAbsDataAccess() : base() { }
        protected clsAbsDataAccess(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Os dois registros têm os mesmos valores em todas as colunas.</summary>
        public bool funcIsEqual(T pObject1, T pObject2)
        {
            return funcIsEqual<T>(pObject1, pObject2);
        }
    }
}
