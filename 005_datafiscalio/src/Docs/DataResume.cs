namespace data.fiscal.io
{
    /// <summary>
    /// Quantidade e valor somados por uma consulta de resumo (colunas "Quant" e "Value").
    /// Resultado de clsDataDoc.funcGetQuantValueByFullSqlAsync; não é tabela.
    /// </summary>
    public class DataResume
    {
        public long Quant { get; set; }
        public decimal Value { get; set; }
    }

    /// <summary>
    /// Quantidade por item (modelo do documento, tipo de evento...). Não é tabela.
    /// </summary>
    public class DataQuant
    {
        public string Item { get; set; }
        public long Quant { get; set; }
    }
}
