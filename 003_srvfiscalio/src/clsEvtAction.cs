namespace srv.fiscal.io
{
    /// <summary>
    /// Ação de impressão de um evento: se deve ser executada, o tipo (Cancel, CCe, Suframa,
    /// NFeAverbConf, NFeManDest, CTeDesSrv), o código, a sequência e a descrição do evento.
    /// </summary>
    public class clsEvtAction
    {
        public bool IsToExec { get; set; }
        public string EvtType { get; set; }
        public string EvtCode { get; set; }
        public string EvtSeqc { get; set; }
        public string EvtDesc { get; set; }
    }
}
