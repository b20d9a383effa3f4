/*
 * Contract for the XML side of document handling: saving XML objects, document keys, placeholder
 * events, binary files, partners and links, downloading, and passing documents and events to
 * output channels. Most calls are asynchronous and report through clsReturn, while a few return a
 * bool, a Document or a Partner directly. Many calls take a FilialView first, which limits the
 * work to one filial.
 */
using data.fiscal.io;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public interface intXmlObject
    {
        Task<clsReturn> funcSaveDumnyEventAsync(Event pEvent, string pStat, string pMotivo, string pFeature = null);       
        Task<clsReturn> funcSaveXmlObjAsync(clsXmlObjOption pXmlObjOption);
        Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pDocKeyOption);
        Task<clsReturn> funcDownloadAsync(FilialView pclsFilial, string pChave, string pFolderPath, Document pclsDoc);
        /// <summary>
        /// pChannels defaults to null for both interface tasks.
        /// </summary>
        Task<clsReturn> funcTaskInterfaceDocAsync(FilialView pclsFilial, Document pDocument, IEnumerable<Channel> pChannels = null);
        Task<clsReturn> funcTaskInterfaceEventAsync(FilialView pclsFilial, Event pEvent, bool pDocHasXML, bool pDocIsValid, bool pDocIsApproved, IEnumerable<Channel> pChannels = null);
        bool funcDocIsValid(Document pDocument);
        bool funcDocIsApproved(Document pDocument);

        Task<clsReturn> funcTaskDownloadXmlAsync(FilialView pclsFilial, Document pclsDoc, bool pReload, string pBatchNum, bool pNFeInBot = false);
        /// <summary>
        /// This overload takes only a document, a reload flag and a batch number; the other
        /// overload adds a filial and a pNFeInBot flag that defaults to false.
        /// </summary>
        Task<clsReturn> funcTaskDownloadXmlAsync(Document pclsDoc, bool pReload, string pBatchNum);
        Task<clsReturn> funcAddTaskToDownloadWithoutManAsync(FilialView pclsFilial, string pDocKey, string pBatchNum);
        Task<bool> funcSaveBinaryFileDocAsync(FilialView pclsFilial, XmlDocument pXmlDoc, Document pDocument, bool pIsDFe);
        Task<bool> funcSaveBinaryFileEventAsync(FilialView pclsFilial, XmlDocument pXmlDoc, Event pEvent);
        /// <summary>
        /// pFileType defaults to "XML", and the result is a plain string rather than a clsReturn.
        /// </summary>
        Task<string> funcGetBinaryFileAsync(FilialView pclsFilial, string pChave, Document pclsDoc, string pFileType = "XML");
        Task<Partner> funcSavePartnerAsync(XmlDocument pXmlDoc, string pTagPartner, string pTagEnder);

        Partner funcGetPartner(XmlDocument pXmlDocument, string pPartnerTag);

        Task<clsReturn> funcSaveEventListFromDowSec(string pDocKey, List<Event> pEventList, List<Event790700> pEvent790700List, string pBatchNum);

        Task<clsReturn> funcAnalizeMainDocumentAsync(Event pEventHeader, clsXmlObjOption pOptions);

        Task<clsReturn> funcSaveDocLinkAsync(string pDocKey, string pRefKey);
        Task<Document> funcCheckDocEventLinkAsync(Document pclsDoc);
    }
}
