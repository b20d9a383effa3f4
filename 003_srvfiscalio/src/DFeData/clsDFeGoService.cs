/*
 * Asks the Goiás tax authority (state code 52) which keys a branch issued for one model in a date
 * window, then stores each key as a document issued by that branch. funcGetResultAsync finds the
 * endpoint row for the model's document type and sends it a SOAP 1.2 request built by
 * funcGetRequest. It then collects the 44-digit keys from the reply into the "KeyList" value.
 * funcGetXmlDataAsync takes that result as its input, so it runs after funcGetResultAsync, and
 * saves each key through the XML handler chosen for it. Both methods report progress through
 * funcLog, which reuses one shared event-args instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Xml;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io.DFeData
{
    /// <summary>
    /// Outbound scan of the Goiás tax authority (UF 52) for one branch and one model (55, 65, 57):
    /// funcGetResultAsync asks the state's service (WebService row "DFeOutGoias" for the model's
    /// document type) for the keys the branch issued in a date window; funcGetXmlDataAsync saves
    /// those keys as issued documents, whose XML is then fetched as for the other states.
    /// Progress is reported through EventDFeData.
    /// </summary>
    public class clsDFeGoService
    {
        /// <summary>
        /// Service name looked up together with the state code "52" and the document type derived
        /// from _Model.
        /// </summary>
        private const string consService = "DFeOutGoias";

        private Configuration _clsConfig;
        private FilialView _clsFilial;
        private X509Certificate2 _Certificado;
        private string _Model;
        private clsXmlHelper _clsXmlHelper = new clsXmlHelper();
        /// <summary>
        /// One instance is reused for every log line, so a listener that keeps a reference sees its
        /// text replaced by the next message.
        /// </summary>
        private EventDFeDataEventArgs _clsArguments = new EventDFeDataEventArgs();

        public event EventDFeDataHandler EventDFeData;

        public clsDFeGoService(Configuration pclsConfig, FilialView pclsFilial, X509Certificate2 pclsCert, string pModel)
        {
            _clsConfig = pclsConfig;
            _clsFilial = pclsFilial;
            _Certificado = pclsCert;
            _Model = pModel;
        }

        /// <summary>
        /// The keys issued by the branch between the two dates (value "KeyList", List&lt;string&gt;),
        /// with the filter sent under "WebFilter" for the error report.
        /// </summary>
        public async Task<clsReturn> funcGetResultAsync(DateTime pDateBegin, DateTime pDateEndOf, string pBatchNum, bool pFirstScan)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // The document type derived from the model selects which WebService row is used.
                string varDocType = clsFunction.funcGetDocType(_Model, false);
                string varFilter = string.Format("CNPJ {0} modelo {1} de {2:yyyy-MM-dd} a {3:yyyy-MM-dd}", _clsFilial.CNPJ, _Model, pDateBegin, pDateEndOf);
                // The filter is added before any call, so failed results also carry it for the
                // error report.
                varclsReturnFunc.AddValue(new clsValue("WebFilter", varFilter));
                funcLog(NLog.LogLevel.Info, "Consultando a SEFAZ-GO : " + varFilter);

                clsDFeWebService varclsWebService = new clsDFeWebService(_clsFilial, _Certificado);
                clsReturn varclsRetWbs = await varclsWebService.funcGetWebServiceAsync(consService, "52", varDocType);
                // Any message from the lookup ends the scan, not only errors, because the row may
                // be missing.
                if (varclsRetWbs.HasMessage())
                {
                    varclsReturnFunc.AddRange(varclsRetWbs.Messages);
                    return varclsReturnFunc;
                }
                WebService varclsWbs = varclsRetWbs.GetObject<WebService>("WebService");

                // The request is relayed with the row's address; only an error result stops here,
                // and warnings are ignored.
                clsReturn varclsRetRequest = await varclsWebService.funcRequestAsync(funcGetRequest(varclsWbs, pDateBegin, pDateEndOf), varclsWbs);
                if (varclsRetRequest.HasError)
                {
                    varclsReturnFunc.AddRange(varclsRetRequest.Messages);
                    return varclsReturnFunc;
                }

                XmlDocument varDocResponse = varclsRetRequest.GetObject<XmlDocument>("DocResponse");
                // cStat and xMotivo are read wherever they occur in the reply, and both stay empty
                // when the reply has none.
                string varStat = _clsXmlHelper.Get(varDocResponse, "", "cStat", clsXmlHelper.enReturn.Id);
                string varMotivo = _clsXmlHelper.Get(varDocResponse, "", "xMotivo", clsXmlHelper.enReturn.Id);

                // Every 44-digit text under a ch* element is a key found in the window.
                List<string> varKeyList = varDocResponse == null ? new List<string>() : varDocResponse.GetElementsByTagName("*").Cast<XmlNode>()
                    .Where(r => r.LocalName.StartsWith("ch", StringComparison.OrdinalIgnoreCase) && r.ChildNodes.Count == 1 && r.FirstChild is XmlText)
                    .Select(r => r.InnerText.Trim())
                    .Where(r => r.Length == 44 && r.All(char.IsDigit))
                    .Distinct().ToList();

                // With no keys, an empty status or status 137 or 138 still counts as success and
                // gives an empty KeyList. Any other status becomes an error carrying xMotivo, or a
                // default text when xMotivo is blank.
                if (varKeyList.Count == 0 && !clsFunction.IsEmpty(varStat) && !clsFunction.IsEqual(varStat, "137", "138", false))
                {
                    varclsReturnFunc.AddMessage(new clsMessage("E", varStat, "SEFAZ-GO : " + clsFunction.funcGetValue(varMotivo, "Sem mensagem de retorno")));
                    return varclsReturnFunc;
                }

                funcLog(NLog.LogLevel.Info, varKeyList.Count + " documento(s) encontrado(s)");
                // funcGetXmlDataAsync reads this value back by name as a List<string>.
                varclsReturnFunc.AddValue(new clsValue("KeyList", varKeyList));
                varclsReturnFunc.ActionDone = true;
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Saves each key of the result as a document issued by the branch (cStat 100 when
        /// unknown), so the XML download of the other states takes it from there.
        /// </summary>
        public async Task<clsReturn> funcGetXmlDataAsync(clsReturn pclsResult, DateTime pDateBegin, DateTime pDateEndOf)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                // A missing or differently typed KeyList gives null, so an empty result is
                // returned with no error and ActionDone left false.
                List<string> varKeyList = pclsResult?.GetObject("KeyList") as List<string>;
                if (varKeyList == null || varKeyList.Count == 0)
                    return varclsReturnFunc;

                clsDataDoc varclsDataDoc = new clsDataDoc();
                clsDFeCodes varclsDFeCodes = new clsDFeCodes();
                clsXmlFactory varclsFactory = new clsXmlFactory();
                foreach (string varKey in varKeyList)
                {
                    // Keys that no handler accepts are skipped without a message.
                    intXmlObject varclsHandler = varclsFactory.funcGetClassByKey(_clsConfig, varKey, false);
                    if (varclsHandler == null)
                        continue;

                    // The stored document for this key, if any, is reused, and the emitter fields
                    // are overwritten with the branch's own data.
                    Document varclsDoc = varclsDataDoc.funcGetDocFromKey(_clsFilial.CNPJ, varKey);
                    varclsDoc.EmitID = _clsFilial.CNPJ;
                    varclsDoc.EmitNome = _clsFilial.Nome;
                    varclsDoc.Emitida = "X";
                    // An existing status is kept and only a blank one becomes "100". This must
                    // happen before Canceled and xMotivo, which are derived from cStat.
                    if (clsFunction.IsEmpty(varclsDoc.cStat))
                        varclsDoc.cStat = "100";
                    varclsDoc.Canceled = varclsDFeCodes.GetCanceled(varclsDoc);
                    varclsDoc.xMotivo = varclsDFeCodes.GetStatusDesc(varclsDoc);

                    clsReturn varclsRetSave = await varclsHandler.funcSaveDocKeyAsync(new clsDocKeyOption
                    {
                        ParFilial = _clsFilial,
                        ParRootKey = varKey,
                        ParDocData = varclsDoc,
                        ParDFeSource = "Sefaz",
                        ParNotStQuery = false,
                        ParSkipEmit = false
                    });
                    // The first failed save stops the loop, and keys saved before it stay saved.
                    if (varclsRetSave.HasError)
                    {
                        varclsReturnFunc.AddRange(varclsRetSave.Messages);
                        return varclsReturnFunc;
                    }
                }
                // The count is the length of the whole list, so it includes keys skipped for lack
                // of a handler.
                funcLog(NLog.LogLevel.Info, string.Format("[ {0:dd.MM.yyyy} e {1:dd.MM.yyyy} ] {2} chave(s) gravada(s)", pDateBegin, pDateEndOf, varKeyList.Count));
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// SOAP 1.2 request: {WBSTAG} in the namespace WBSACT holding the filter (tpAmb, CNPJ,
        /// model, first and last day).
        /// </summary>
        private XmlDocument funcGetRequest(WebService pclsWbs, DateTime pDateBegin, DateTime pDateEndOf)
        {
            // SOAP 1.2 envelope namespace, used with the soap12 prefix for both Envelope and Body.
            const string consSoap = "http://www.w3.org/2003/05/soap-envelope";
            XmlDocument varDoc = new XmlDocument();
            varDoc.AppendChild(varDoc.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement varEnvelope = varDoc.CreateElement("soap12", "Envelope", consSoap);
            varDoc.AppendChild(varEnvelope);
            XmlElement varBody = varDoc.CreateElement("soap12", "Body", consSoap);
            varEnvelope.AppendChild(varBody);
            // The operation element is named by WBSTAG, or consDFeEmit when that is blank. It
            // takes the WBSACT namespace, or no namespace when that is null, and the filter fields
            // below share it.
            XmlElement varOper = varDoc.CreateElement(clsFunction.funcGetValue(pclsWbs.WBSTAG, "consDFeEmit"), pclsWbs.WBSACT ?? "");
            varBody.AppendChild(varOper);
            // Children are written in this fixed order. Only the date part of each DateTime is
            // sent, so the time of day in pDateBegin and pDateEndOf has no effect.
            foreach (var varItem in new[] {
                new KeyValuePair<string, string>("tpAmb", pclsWbs.WBSENV),
                new KeyValuePair<string, string>("CNPJ", _clsFilial.CNPJ),
                new KeyValuePair<string, string>("mod", _Model),
                new KeyValuePair<string, string>("dataInicial", pDateBegin.ToString("yyyy-MM-dd")),
                new KeyValuePair<string, string>("dataFinal", pDateEndOf.ToString("yyyy-MM-dd")) })
            {
                XmlElement varNode = varDoc.CreateElement(varItem.Key, pclsWbs.WBSACT ?? "");
                // A null value, such as a missing CNPJ or environment, is written as an empty
                // element instead of being left out.
                varNode.InnerText = varItem.Value ?? "";
                varOper.AppendChild(varNode);
            }
            return varDoc;
        }

        private void funcLog(NLog.LogLevel pLevel, string pMessage)
        {
            _clsArguments.LogType = pLevel;
            _clsArguments.LogMessage = pMessage;
            // With no subscribers the message is dropped. Listeners run synchronously on the
            // calling thread.
            EventDFeData?.Invoke(this, _clsArguments);
        }
    }
}
