namespace data.fiscal.io
{
    /// <summary>
    /// Textos complementares dos documentos (tabela docheadtext; chave Chave).
    /// funcSaveAsync (inserir ou atualizar) vem da base.
    /// </summary>
    public class clsDataDocHeadText : clsAbsDataDocPart<DocHeadText>
    {
        public clsDataDocHeadText() : base("chave") { }
        public clsDataDocHeadText(intDatabase pclsDatabase) : base("chave", pclsDatabase) { }
    }
}
