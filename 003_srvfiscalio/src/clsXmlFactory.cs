/*
 * Chooses the concrete intXmlObject handler for a fiscal XML document. Every entry point first
 * throws when clsFunction reports an invoice lock or no storage space. It then selects a class by
 * one of three inputs: the model taken from a document key, the type that clsDFeCodes detects in
 * the XML, or a model string given for a document or an event. The configuration and reload flag
 * are passed unchanged to the constructor, and null comes back when nothing matches.
 */
using data.fiscal.io;
using System;
using System.Threading.Tasks;
using System.Xml;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Fabrica de objetos xml.
    /// </summary>
    public class clsXmlFactory
    {

        #region "Variables"

        /// <summary>
        /// Classifier used only by funcGetClassAsync to detect the XML type.
        /// </summary>
        private clsDFeCodes varclsDFeCodes = new clsDFeCodes();

        #endregion

        #region "Methods public"

        /// <summary>
        /// Retona uma instancia do objeto.
        /// </summary>
        /// <remarks>
        /// Chave pode ser primaria ou externa.
        /// </remarks>
        public intXmlObject funcGetClassByKey(Configuration pclsConfig, string pDocKey, bool pReload = false)
        {
            // Both guards throw instead of returning null, so callers see a blocked account or
            // full storage as an exception. The model is then derived from the key and tested in
            // the order NF-e, NF-Ce, CT-e, MDF-e, CF-e SAT, NFS-e, and the first match picks the
            // key-based class.
            if (clsFunction.HasInvoiceLocker)
                throw new Exception("Faturas em atraso. Efetue o pagamento junto Time Financeiro !!!");
            //----------------------------------
            if (!clsFunction.HasStorageSpace)
                throw new Exception("Limite de armazenamento atingido. Libere espaço ou contrate mais armazenamento !!!");
            //----------------------------------
            string varModel = clsFunction.funcGetDFeModel(pDocKey);
            //----------------------------------
            if (clsFunction.funcIsNFe(varModel))
                return new clsXMLNFeKey(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsNFCe(varModel))
                return new clsXMLNFCeKey(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsCTe(varModel))
                return new clsXMLCTeKey(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsMDFe(varModel))
                return new clsXMLMDFeKey(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsCFeSat(varModel))
                return new clsXMLCFeSatKey(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsNFSe(varModel))
                return new clsXMLNFSeKey(pclsConfig, pReload);
            //----------------------------------
            return null;
        }
        //-------------------------
        /// <summary>
        /// Carrega objeto com um documento válido.
        /// </summary>
        public async Task<intXmlObject> funcGetClassAsync(Configuration pclsConfig, XmlDocument pXmlDocument, bool pReload = false)
        {
            // After the guards, funcCheckXMLType classifies the document; NOT_IDENT and any enum
            // value without a case both give null.
            if (clsFunction.HasInvoiceLocker)
                throw new Exception("Faturas em atraso. Efetue o pagamento junto Time Financeiro !!!");
            //----------------------------------
            if (!clsFunction.HasStorageSpace)
                throw new Exception("Limite de armazenamento atingido. Libere espaço ou contrate mais armazenamento !!!");
            //----------------------------------
            clsDFeCodes.enTypeXML varTypeXML = varclsDFeCodes.funcCheckXMLType(pXmlDocument);
            //-------------------------
            if (varTypeXML.Equals(clsDFeCodes.enTypeXML.NOT_IDENT))
                return null;
            //-------------------------
            switch (varTypeXML)
            {
                //DFe
                case clsDFeCodes.enTypeXML.DFE_LIST: return new clsXmlDFeList(pclsConfig, pReload);
                //NFSe
                case clsDFeCodes.enTypeXML.NFSE_LIST: return new clsXmlNFSeList(pclsConfig, pReload);
                //CTe
                case clsDFeCodes.enTypeXML.CTE_DOCUMENT: return new clsXMLCTeDoc(pclsConfig, pReload);
                // CT-e types: each enum value maps to exactly one class, built with the same two
                // arguments.
                case clsDFeCodes.enTypeXML.CTE_EVENT: return new clsXMLCTeEven(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.CTE_RSEVT: return new clsXMLCTeRsEvt(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.CTE_INUT: return new clsXMLCTeInut(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.CTE_BATCH: return new clsXMLCTeBatch(pclsConfig, pReload);
                //NFe
                case clsDFeCodes.enTypeXML.NFE_DFE_ITEM: return new clsXMLNFeDFe(pclsConfig, pReload);
                // The NF-e document class here is the same one funcGetDocClass returns for an NF-e
                // model.
                case clsDFeCodes.enTypeXML.NFE_DOCUMENT: return new clsXMLNFeDoc(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFE_EVENT: return new clsXMLNFeEven(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFE_RSEVT: return new clsXMLNFeRsEvt(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFE_INUT: return new clsXMLNFeInut(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFE_BATCH: return new clsXMLNFeBatch(pclsConfig, pReload);
                //NFCe
                case clsDFeCodes.enTypeXML.NFCE_DFE_ITEM: return new clsXMLNFCeDFe(pclsConfig, pReload);
                // NF-Ce types; NFCE_BATCH is handled further down, and case order has no effect in
                // a switch.
                case clsDFeCodes.enTypeXML.NFCE_DOCUMENT: return new clsXMLNFCeDoc(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFCE_EVENT: return new clsXMLNFCeEven(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFCE_RSEVT: return new clsXMLNFCeRsEvt(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.NFCE_INUT: return new clsXMLNFCeInut(pclsConfig, pReload);
                //MDFe
                case clsDFeCodes.enTypeXML.MDFE_BATCH: return new clsXMLMDFeBatch(pclsConfig, pReload);
                // MDF-e types, each mapped to its own class.
                case clsDFeCodes.enTypeXML.MDFE_DOCUMENT: return new clsXMLMDFeDoc(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.MDFE_EVENT: return new clsXMLMDFeEven(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.MDFE_RSEVT: return new clsXMLMDFeRsEvt(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.MDFE_INUT: return new clsXMLMDFeInut(pclsConfig, pReload);
                //CF-e SAT
                case clsDFeCodes.enTypeXML.CFESAT_DOCUMENT: return new clsXMLCFeSatDoc(pclsConfig, pReload);
                // CF-e SAT types, each mapped to its own class.
                case clsDFeCodes.enTypeXML.CFESAT_EVENT: return new clsXMLCFeSatEven(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.CFESAT_RSEVT: return new clsXMLCFeSatRsEvt(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.CFESAT_INUT: return new clsXMLCFeSatInut(pclsConfig, pReload);
                case clsDFeCodes.enTypeXML.CFESAT_BATCH: return new clsXMLCFeSatBatch(pclsConfig, pReload);
                //NFCe
                case clsDFeCodes.enTypeXML.NFCE_BATCH: return new clsXMLNFCeBatch(pclsConfig, pReload);
                //NFSe
                case clsDFeCodes.enTypeXML.NFSE_DOCUMENT: return new clsXMLNFSeDoc(pclsConfig, pReload);
                // NFS-e events; NFS-e lists are matched near the top of the switch.
                case clsDFeCodes.enTypeXML.NFSE_EVENT: return new clsXMLNFSeEven(pclsConfig, pReload);
                //---------------------------------------------
                default: return null;
            }
        }
        //-----------------------------

        /// <summary>
        /// Retona uma instancia do documento.
        /// </summary>
        public intXmlObject funcGetDocClass(Configuration pclsConfig, string pModel, bool pReload = false)
        {
            // Same guards, then the document class for the given model, tested in the same order
            // as funcGetClassByKey; an unknown model gives null.
            if (clsFunction.HasInvoiceLocker)
                throw new Exception("Faturas em atraso. Efetue o pagamento junto Time Financeiro !!!");
            //----------------------------------
            if (!clsFunction.HasStorageSpace)
                throw new Exception("Limite de armazenamento atingido. Libere espaço ou contrate mais armazenamento !!!");
            //----------------------------------
            if (clsFunction.funcIsNFe(pModel))
                return new clsXMLNFeDoc(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsNFCe(pModel))
                return new clsXMLNFCeDoc(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsCTe(pModel))
                return new clsXMLCTeDoc(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsMDFe(pModel))
                return new clsXMLMDFeDoc(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsCFeSat(pModel))
                return new clsXMLCFeSatDoc(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsNFSe(pModel))
                return new clsXMLNFSeDoc(pclsConfig, pReload);
            //----------------------------------

            return null;
        }
        //-------------------------
        /// <summary>
        /// Retona uma instancia do evento.
        /// </summary>
        public intXmlObject funcGetEventClass(Configuration pclsConfig, string pModel, bool pReload = false)
        {
            // Same guards and model order, returning the event class for the model, or null.
            if (clsFunction.HasInvoiceLocker)
                throw new Exception("Faturas em atraso. Efetue o pagamento junto Time Financeiro !!!");
            //----------------------------------
            if (!clsFunction.HasStorageSpace)
                throw new Exception("Limite de armazenamento atingido. Libere espaço ou contrate mais armazenamento !!!");
            //----------------------------------
            if (clsFunction.funcIsNFe(pModel))
                return new clsXMLNFeEven(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsNFCe(pModel))
                return new clsXMLNFCeEven(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsCTe(pModel))
                return new clsXMLCTeEven(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsMDFe(pModel))
                return new clsXMLMDFeEven(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsCFeSat(pModel))
                return new clsXMLCFeSatEven(pclsConfig, pReload);
            //----------------------------------
            if (clsFunction.funcIsNFSe(pModel))
                return new clsXMLNFSeEven(pclsConfig, pReload);
            //----------------------------------

            return null;
        }

        #endregion

    }
}
