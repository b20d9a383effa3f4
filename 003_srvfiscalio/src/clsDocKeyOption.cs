using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Opções de gravação de um documento conhecido apenas pela chave de acesso, através de
    /// intXmlObject.funcSaveDocKeyAsync.
    /// </summary>
    public class clsDocKeyOption
    {
        /// <summary>
        /// Filial à qual a chave pertence.
        /// </summary>
        public FilialView ParFilial { get; set; }
        /// <summary>
        /// Chave do documento que referencia esta (documento raiz).
        /// </summary>
        public string ParRootKey { get; set; }
        /// <summary>
        /// Dados do documento montados a partir da chave.
        /// </summary>
        public Document ParDocData { get; set; }
        /// <summary>
        /// Canal de entrada; nulo quando não há canal.
        /// </summary>
        public Channel ParChannel { get; set; }
        /// <summary>
        /// Origem da chave.
        /// </summary>
        public string ParDFeSource { get; set; }
        /// <summary>
        /// Lote de processamento.
        /// </summary>
        public string ParBatchNum { get; set; }
        /// <summary>
        /// NSU da distribuição da SEFAZ.
        /// </summary>
        public string ParNSUGov { get; set; }
        /// <summary>
        /// Não agenda a consulta de status na SEFAZ.
        /// </summary>
        public bool ParNotStQuery { get; set; }
        /// <summary>
        /// Não exige que o emitente seja conhecido.
        /// </summary>
        public bool ParSkipEmit { get; set; }
        /// <summary>
        /// Devolve o documento gravado no retorno ("Object").
        /// </summary>
        public bool ParRetObject { get; set; }
    }
}
