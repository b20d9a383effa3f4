/*
 * Asks the national NFSe web service about the events of one document key and records a single
 * outcome against the event. funcExecuteAsync loads the certificate, resolves the
 * "NFSeGetStatusNacional" endpoint for the branch's state and calls "<address>/<key>/eventos" with
 * an empty body. The XML reply goes through funcDistInProcessResultAsync under the "Consulta
 * Status" title, and one message from that result is stored through funcSaveDumnyEventAsync.
 */
using data.fiscal.io;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsNFSeStatusWbs : clsAbsDFeService, intDocEvent
    {
        private clsNFSeWebService _clsApiService;
        private data.fiscal.io.Event _Event { get; set; }
        private string _ScanTitle = "Consulta Status";

        public clsNFSeStatusWbs(FilialView pFilial, data.fiscal.io.Event pEvent)
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
            _Event = pEvent;
        }

        public async Task<clsReturn> funcExecuteAsync(string pEvtDate, string pBatchNum)
        {
            clsReturn varclsReturnFunc = new clsReturn();

            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, false);
            // Any message, not only an error, ends the run before the endpoint lookup.
            if (varclsReturnFunc.HasMessage())
                return varclsReturnFunc;

            _clsApiService = new clsNFSeWebService(_Filial, _Certificado);
            string varBatchNumber = string.Empty;

            clsReturn varclsReturnWS = await _clsApiService.funcGetWebServiceAsync("NFSeGetStatusNacional", ((Filial)_Filial).Estado, "NFSe");
            if (varclsReturnWS.HasMessage())
                return varclsReturnWS;

            WebService varclsWebService = varclsReturnWS.GetObject<WebService>("WebService");
            // Address "A" and key "123" give "A/123/eventos"; the event date argument plays no
            // part.
            string varURL = varclsWebService.WBSADR + "/" + _Event.Chave + "/eventos";

            varclsReturnFunc = await _clsApiService.funcRequestAsync(varURL, varclsWebService, "");
            if (varclsReturnFunc.HasError)
                return varclsReturnFunc;

            XmlDocument varXmlDocRetorno = (XmlDocument)varclsReturnFunc.GetObject("DocResponse");

            // An empty batch number is passed here whatever the caller supplied.
            clsReturn varclsRetResult = await _clsApiService.funcDistInProcessResultAsync(varXmlDocRetorno, _ScanTitle, varBatchNumber);
            varclsReturnFunc.AddRange(varclsRetResult);

            //Salva no banco o retorno
            clsXMLNFSeDoc varclsXMLNFeDoc = new clsXMLNFSeDoc(await new clsDataConfig().funcGetItemByKeyAsync("", true), false);
            // An S message wins over W, and W over E, with the first of each type taken. With none
            // of them, no event is saved and only the service result is returned.
            var varMsgErr = varclsRetResult.Messages.FirstOrDefault(r => clsFunction.IsEqual(r.Type, "S"));
            if (varMsgErr == null)
                varMsgErr = varclsRetResult.Messages.FirstOrDefault(r => clsFunction.IsEqual(r.Type, "W"));
            if (varMsgErr == null)
                varMsgErr = varclsRetResult.Messages.FirstOrDefault(r => clsFunction.IsEqual(r.Type, "E"));
            if (varMsgErr != null)
                await varclsXMLNFeDoc.funcSaveDumnyEventAsync(_Event, varMsgErr.Number, varMsgErr.Message, null);

            return varclsReturnFunc;
        }
    }
}
