namespace srv.fiscal.io
{
    /// <summary>
    /// Situação de um documento lida fora do XML (portal da SEFAZ): chave, status, motivo e
    /// indicador de cancelamento.
    /// </summary>
    public class clsDocStatOption
    {
        public string Chave { get; set; }
        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string Canceled { get; set; }
    }
}
