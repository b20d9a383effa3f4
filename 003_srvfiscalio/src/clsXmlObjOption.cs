using System.Collections.Generic;
using System.Xml;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Opções de gravação de um XML (documento, evento, lote ou lista) através de
    /// intXmlObject.funcSaveXmlObjAsync.
    /// </summary>
    public class clsXmlObjOption
    {
        /// <summary>
        /// XML a ser gravado.
        /// </summary>
        public XmlDocument ParXmlObject { get; set; }
        /// <summary>
        /// Canal de entrada do XML; nulo quando vem da SEFAZ ou da API.
        /// </summary>
        public Channel ParChannel { get; set; }
        /// <summary>
        /// Filial informada pelo chamador; restringe a busca das filiais do documento.
        /// </summary>
        public FilialView ParFilial { get; set; }
        /// <summary>
        /// Origem do XML (Sefaz, nome do canal, do plugin, ...).
        /// </summary>
        public string ParDFeSource { get; set; }
        /// <summary>
        /// Lote de processamento; prevalece sobre o lote do canal.
        /// </summary>
        public string ParBatchNum { get; set; }
        /// <summary>
        /// NSU da distribuição da SEFAZ de onde veio o XML.
        /// </summary>
        public string ParNSUGov { get; set; }
        /// <summary>
        /// Agente do evento (quem o gerou).
        /// </summary>
        public string ParEvtAgent { get; set; }
        /// <summary>
        /// Devolve o objeto gravado no retorno ("Object").
        /// </summary>
        public bool ParRetObject { get; set; }
        /// <summary>
        /// Executa a validação jurídica do XML.
        /// </summary>
        public bool ParXmlJurVal { get; set; }
        /// <summary>
        /// Não agenda a consulta de status na SEFAZ.
        /// </summary>
        public bool ParNotStQuery { get; set; }
        /// <summary>
        /// XML recebido através da API fiscal.
        /// </summary>
        public bool ParFiscIoApi { get; set; }
        /// <summary>
        /// Grava o documento como cancelado (cStat 101).
        /// </summary>
        public bool ParSetCancel { get; set; }
        /// <summary>
        /// Situações informadas pelo portal para as chaves do lote (CF-e SAT).
        /// </summary>
        public List<clsDocStatOption> ParStatList { get; set; }

        /// <summary>
        /// Cópia rasa das opções.
        /// </summary>
        public clsXmlObjOption GetClone()
        {
            return (clsXmlObjOption)this.MemberwiseClone();
        }
    }
}
