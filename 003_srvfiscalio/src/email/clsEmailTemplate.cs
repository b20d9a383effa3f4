/*
 * Builds HTML e-mail bodies from templates that contain ##NAME## placeholders.
 * funcGetTemplateAsync maps an event code or a document kind to a template file and downloads it
 * through the configured proxy. When the download yields nothing, it falls back to the embedded
 * resource. The fill methods then replace placeholders: the row block between ##BGN## and ##END##
 * is copied once per document item or file name, with alternating row shading. Event templates get
 * document, branch, contact and reason values. The property names of clsEmailDocItem, upper-cased,
 * are the row placeholders.
 */
using data.fiscal.io;
using srv.fiscal.io.Properties;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io.email
{
    public class clsEmailTemplate
    {
        /// <summary>
        /// Supplies the contact e-mail and name written into event templates.
        /// </summary>
        private Configuration varclsConfig;
        private clsDFeCodes _clsDFeCodes = new clsDFeCodes();

        //
        // Construtor
        // 
        public clsEmailTemplate(Configuration pclsConfig)
        {
            varclsConfig = pclsConfig;
        }

        //
        // Obter o template
        //
        public async Task<string> funcGetTemplateAsync(string pDocType)
        {
            // Unknown types return null at once; pDocType must not be null, because Equals is
            // called on it.
            string varTemplate = string.Empty;

            if (pDocType.Equals("210200"))
            {
                varTemplate = "event_210200.html";
            }
            else if (pDocType.Equals("210220"))
            {
                varTemplate = "event_210220.html";
            }
            else if (pDocType.Equals("210240"))
            {
                varTemplate = "event_210240.html";
            }
            else if (pDocType.Equals("610110"))
            {
                varTemplate = "event_610110.html";
            }
            else if (pDocType.Equals("610111"))
            {
                varTemplate = "event_610111.html";
            }
            else if (pDocType.Equals("GENERIC"))
            {
                varTemplate = "doc_send.html";
            }
            else if (pDocType.Equals("XLSX"))
            {
                varTemplate = "xlsx_send.html";
            }
            else
            {
                return null;
            }

            // The download is tried first. An empty or failed download falls back to the embedded
            // resource chosen by the same codes as above.
            string varHtml = await funcGetOnlineAsync(varTemplate);
            if (!string.IsNullOrEmpty(varHtml))
            {
                return varHtml;
            }

            if (pDocType.Equals("210200"))
            {
                return srv.fiscal.io.Properties.Resources.event_210200;
            }
            else if (pDocType.Equals("210220"))
            {
                return srv.fiscal.io.Properties.Resources.event_210220;
            }
            else if (pDocType.Equals("210240"))
            {
                return srv.fiscal.io.Properties.Resources.event_210240;
            }
            else if (pDocType.Equals("610110"))
            {
                return srv.fiscal.io.Properties.Resources.event_610110;
            }
            else if (pDocType.Equals("610111"))
            {
                return srv.fiscal.io.Properties.Resources.event_610111;
            }
            else if (pDocType.Equals("GENERIC"))
            {
                return srv.fiscal.io.Properties.Resources.doc_send;
            }
            else if (pDocType.Equals("XLSX"))
            {
                return srv.fiscal.io.Properties.Resources.xlsx_send;
            }
            else
            {
                return null;
            }
        }

        //
        // Obter o HTML
        //
        private string funcGetTopic(string pContent, string pTagBegin, string pTagEnd)
        {
            // Returns the text from the first begin tag to the last end tag plus one more
            // character. For example, in 'a##BGN##x##END##' followed by a newline and 'b', begin
            // is 1, end is 9, vFinal is 9 + 7 + 1 = 17, and the result is the tags, the x and the
            // newline.
            int vInitial = pContent.IndexOf(pTagBegin);
            if (vInitial == 0)
                return string.Empty;

            int vFinal = pContent.LastIndexOf(pTagEnd);
            if (vFinal == 0)
                return string.Empty;

            vFinal += pTagEnd.Length + 1;
            return pContent.Substring(vInitial, (vFinal - vInitial));
        }

        //
        // Preencher tabela de documentos na memoria
        //
        public string funcFillGenericData(string pTemplate, string pFormat, List<clsEmailDocItem> pDocList)
        {
            string vHtmlText = pTemplate;
            string vHtmlLineOdd = " background-color: rgb(239, 239, 239); ";
            bool vLineOdd = false;

            vHtmlText = vHtmlText.Replace("##FORMAT##", pFormat);

            // The row block keeps its tags, so each copied row carries them too; they are stripped
            // from the whole text after the block is replaced.
            string vRow = funcGetTopic(vHtmlText, "##BGN##", "##END##");
            string vRowText = string.Empty;

            // Each clsEmailDocItem property fills the token made of its upper-cased name, e.g.
            // DocNum fills ##DOCNUM##. The cast means every property must be a string, and a null
            // value removes the token.
            System.Reflection.PropertyInfo[] vProps = typeof(clsEmailDocItem).GetProperties();

            foreach (clsEmailDocItem varProps in pDocList)
            {
                string vRowNew = vRow;
                foreach (System.Reflection.PropertyInfo p in vProps)
                {
                    string varFind = "##" + p.Name.ToUpper() + "##";
                    vRowNew = vRowNew.Replace(varFind, (string)p.GetValue(varProps));
                }

                // Rows alternate shading starting unshaded: the first row is plain, the second
                // grey, the third plain.
                if (vLineOdd)
                {
                    vRowNew = vRowNew.Replace("##BACKCOLOR##", vHtmlLineOdd);
                }
                else
                {
                    vRowNew = vRowNew.Replace("##BACKCOLOR##", string.Empty);
                }

                vLineOdd = !vLineOdd;

                vRowText += vRowNew;
            }

            // The original block is replaced by all the filled rows; an empty list leaves the
            // table with no rows.
            vHtmlText = vHtmlText.Replace(vRow, vRowText);
            vHtmlText = vHtmlText.Replace("##BGN##", "");
            vHtmlText = vHtmlText.Replace("##END##", "");

            return vHtmlText;
        }

        //
        // Preencher tabela de documentos processados em XLSX
        //
        public string funcFillXlsxData(string pTemplate, string pFormat, List<string> pXmlNames)
        {
            string vHtmlText = pTemplate;
            string vHtmlLineOdd = " background-color: rgb(239, 239, 239); ";
            bool vLineOdd = false;

            // Uses the same row mechanism as funcFillGenericData, but the only row token is
            // ##FILENAME##, and ##FORMAT## is not replaced.
            string vRow = funcGetTopic(vHtmlText, "##BGN##", "##END##");
            string vRowText = string.Empty;

            foreach (string pXmlName in pXmlNames)
            {
                string varRowNew = vRow;
                // Only the file name is shown, e.g. a full path ending in nota.xml becomes
                // nota.xml.
                string varXmlName = Path.GetFileName(pXmlName);

                varRowNew = varRowNew.Replace("##FILENAME##", varXmlName);

                if (vLineOdd)
                {
                    varRowNew = varRowNew.Replace("##BACKCOLOR##", vHtmlLineOdd);
                }
                else
                {
                    varRowNew = varRowNew.Replace("##BACKCOLOR##", string.Empty);
                }

                vLineOdd = !vLineOdd;

                vRowText += varRowNew;
            }

            vHtmlText = vHtmlText.Replace(vRow, vRowText);
            vHtmlText = vHtmlText.Replace("##BGN##", "");
            vHtmlText = vHtmlText.Replace("##END##", "");

            return vHtmlText;
        }

        //
        // Preencher dados do evento
        //
        public async Task<string> funcFillEventDataAsync(string pTemplate, Document pclsDocument, Event pclsEvent)
        {
            // Returns an empty string when the document's branch is not found. The branch supplies
            // the fallback recipient values and the names.
            var varclsFilial = await new clsDataFilial().funcGetItemByKeyAsync(pclsDocument.Filial);
            if (varclsFilial == null)
            {
                return string.Empty;
            }

            string varHtmlText = pTemplate;

            string title = string.Empty;
            title = clsFunction.funcGetDocType(pclsDocument.Model);

            varHtmlText = varHtmlText.Replace("##TITLE##", title + " " + pclsDocument.Num + "-" + pclsDocument.Serie + " - Evento " + pclsEvent.xEvento);
            varHtmlText = varHtmlText.Replace("##PARNAME##", varclsFilial.NomeView);
            varHtmlText = varHtmlText.Replace("##CONTACT_EMAIL##", varclsConfig.UserEmail);
            varHtmlText = varHtmlText.Replace("##CONTACT_NAME##", varclsConfig.UserName);

            varHtmlText = varHtmlText.Replace("##XEVENTO##", pclsEvent.xEvento);
            varHtmlText = varHtmlText.Replace("##DOCNUM##", pclsDocument.Num + "-" + pclsDocument.Serie);
            varHtmlText = varHtmlText.Replace("##EMIT_ID##", pclsDocument.EmitID);
            varHtmlText = varHtmlText.Replace("##EMIT_NOME##", pclsDocument.EmitNome);

            // When the document has no recipient id or name, the branch's CNPJView and NomeView
            // are used instead.
            if (!string.IsNullOrEmpty(pclsDocument.TomaID))
                varHtmlText = varHtmlText.Replace("##TOMA_ID##", pclsDocument.TomaID);
            else
                varHtmlText = varHtmlText.Replace("##TOMA_ID##", varclsFilial.CNPJView);

            if (!string.IsNullOrEmpty(pclsDocument.TomaNome))
                varHtmlText = varHtmlText.Replace("##TOMA_NOME##", pclsDocument.TomaNome);
            else
                varHtmlText = varHtmlText.Replace("##TOMA_NOME##", varclsFilial.NomeView);

            varHtmlText = varHtmlText.Replace("##DOCKEY##", pclsDocument.Chave);
            
            varHtmlText = varHtmlText.Replace("##XEVENTO##", pclsEvent.xEvento);
            varHtmlText = varHtmlText.Replace("##EVENTAPRDATETIME##", pclsEvent.DtAut + " " + pclsEvent.HrAut);

            var vTpEventoCheck = _clsDFeCodes.GetCTeDisagree();
            var vTpEventoCheckCanc = _clsDFeCodes.GetCTeDisagreeCanc();

            // For the cancellation of a CT-e disagreement, the reason is built from ProtRef. The
            // wording adds the event's DtAut only when the disagreement event with that key, type
            // and protocol is found.
            if (clsFunction.IsEqual(pclsEvent.tpEvento, vTpEventoCheckCanc))
            {
                var varEvtCheck = await new clsDataEvent().funcGetItemByChaveTpEvtProtcAsync(pclsEvent.Chave, vTpEventoCheck, pclsEvent.ProtRef);
                string varInfo = string.Empty;

                if (varEvtCheck != null)
                {
                    varInfo = "O desacordo de serviço de protocolo [" + pclsEvent.ProtRef + "]"
                            + " registrado no dia [" + pclsEvent.DtAut + "] foi cancelado.";
                }
                else
                {
                    varInfo = "O desacordo de serviço de protocolo [" + pclsEvent.ProtRef + "] foi cancelado.";
                }
                varHtmlText = varHtmlText.Replace("##REASON##", varInfo);
            }
            else if (!string.IsNullOrEmpty(pclsEvent.xObs))
            {
                // Otherwise the reason is the first non-empty value of xObs, xJust and xMotivo; if
                // all three are empty, ##REASON## stays in the text.
                varHtmlText = varHtmlText.Replace("##REASON##", pclsEvent.xObs);
            }
            else if (!string.IsNullOrEmpty(pclsEvent.xJust))
            {
                varHtmlText = varHtmlText.Replace("##REASON##", pclsEvent.xJust);
            }
            else if (!string.IsNullOrEmpty(pclsEvent.xMotivo))
            {
                varHtmlText = varHtmlText.Replace("##REASON##", pclsEvent.xMotivo);
            }

            varHtmlText = varHtmlText.Replace("##DOCNUM##", pclsDocument.Num + "-" + pclsDocument.Serie);
            varHtmlText = varHtmlText.Replace("##FILIAL##", varclsFilial.Nome);
            varHtmlText = varHtmlText.Replace("##NFEAPRDATETIME##", pclsDocument.DtAut + " " + pclsDocument.HrAut);

            return varHtmlText;
        }

        //
        // Get template from internet
        //
        protected async Task<string> funcGetOnlineAsync(string pTemplate)
        {
            try
            {
                // DownloadString runs synchronously; only the proxy lookup is awaited.
                WebClient varWebClient = new WebClient();
                varWebClient.Proxy = await clsProxyService.funcGetWebProxyAsync();
                // Any exception, from the proxy lookup or the download, yields an empty string,
                // which makes funcGetTemplateAsync use the embedded resource.
                return varWebClient.DownloadString(@"https://zalsaria/monitordfe/" + pTemplate);
            }
            catch
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Row data for funcFillGenericData. Each property name, upper-cased, is a row token, so a new
    /// property needs a matching ##NAME## in the template and must be a string.
    /// </summary>
    public class clsEmailDocItem
    {
        public string DocNum { get; set; }
        public string Serie { get; set; }
        public string Tipo { get; set; }
        public string tpEvento { get; set; }
        public string nSeqEvento { get; set; }
        public string EmitID { get; set; }
        public string EmitNome { get; set; }
        public string DtAut { get; set; }
        public string HrAut { get; set; }
    }

    /// <summary>
    /// Pairs a Uid string with a Limilabs IMail message; it has no logic of its own.
    /// </summary>
    public class clsMailInfo
    {
        public string Uid;
        public Limilabs.Mail.IMail Email;
    }
}
