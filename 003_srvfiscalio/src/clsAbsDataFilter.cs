/*
 * Holds a set of filter criteria as plain settable state with no logic of its own: search text,
 * date fields and page size kept as strings, boolean switches for document kinds, statuses,
 * grouping, manifest replies and operation types, and lists of branches, document keys, tags and
 * audit results.
 */
using data.fiscal.io;
using System.Collections.Generic;

namespace srv.fiscal.io {

    /// <summary>
    /// Being abstract, it can only be created through a subclass, but it declares no abstract
    /// members, so a subclass has nothing it must override.
    /// </summary>
    public abstract class clsAbsDataFilter {
        //Defaut filter properties
        public string SearchTerm { get; set; }
        public string DateType { get; set; }
        /// <summary>
        /// The dates and page size are stored as raw strings with no parsing or checks here, so
        /// empty or badly formatted values are kept as given.
        /// </summary>
        public string BeginDate { get; set; }
        public string EndDate { get; set; }
        public string PageSize { get; set; }

        //Advanced filter properties
        public bool FilterByNFe { get; set; }
        public bool FilterByCTe { get; set; }
        public bool FilterByCTeOs { get; set; }
        public bool FilterByMDFe { get; set; }
        public bool FilterByNFCe { get; set; }
        public bool FilterByCFeSat { get; set; }
        public bool FilterByNFSe { get; set; }
        public bool FilterByTomaOwner { get; set; }
        public bool FilterByTercOwner { get; set; }
        public bool FilterByTomaEmitter { get; set; }
        public bool FilterByTercEmitter { get; set; }
        
        /// <summary>
        /// Nothing here makes the grouping flags exclusive. GroupByDisable and any number of the
        /// other GroupBy flags can all be true at once.
        /// </summary>
        public bool GroupByDisable { get; set; }
        public bool GroupByDate { get; set; }
        public bool GroupByYearMonth { get; set; }
        public bool GroupByState { get; set; }
        public bool GroupByPartner { get; set; }
        public bool GroupByModel { get; set; }
        public bool GroupByNatOper { get; set; }
        public bool GroupByCFOP { get; set; }
        public bool GroupByTpDoc { get; set; }
        public bool GroupByFilial { get; set; }
        public bool GroupByTomaIE { get; set; }
        /// <summary>
        /// Like every bool in this class, these default to false, so a new instance starts with all
        /// flags off.
        /// </summary>
        public bool FilterByDocApr { get; set; }
        public bool FilterByDocCan { get; set; }
        public bool FilterByDocInu { get; set; }
        public bool FilterByDocDen { get; set; }
        public bool FilterByDocRej { get; set; }
        /// <summary>
        /// Each Com/Sem pair is two separate flags, so both halves can be true together or both
        /// false.
        /// </summary>
        public bool FilterByComXml { get; set; }
        public bool FilterBySemXml { get; set; }
        public bool FilterByXmlVld { get; set; }
        public bool FilterByXmlErr { get; set; }
        public bool FilterByComLancFisc { get; set; }
        public bool FilterBySemLancFisc { get; set; }
        public bool FilterBySemSpedIcmsIpi { get; set; }

        public bool FilterByWhtManifest { get; set; }
        public bool FilterByNFeConfirm { get; set; }
        public bool FilterByNFeUnknow { get; set; }
        public bool FilterByNFeDisagree { get; set; }
        public bool FilterByNFeAcknow { get; set; }
        public bool FilterByCTeDisagree { get; set; }
        public bool FilterByNFSeConfirm { get; set; }
        public bool FilterByNFSeDisagree { get; set; }
        
        public bool FilterByOperIntMun { get; set; }
        public bool FilterByOperIntEst { get; set; }
        public bool FilterByOperExpDir { get; set; }
        public bool FilterByOperExpInd { get; set; }
        public bool FilterByOperImport { get; set; }
        public bool FilterByOperSuframa { get; set; }
        public bool FilterByComCTeDoc { get; set; }
        public bool FilterBySemCTeDoc { get; set; }
        public bool FilterByComMDFeDoc { get; set; }
        public bool FilterBySemMDFeDoc { get; set; }
        public bool FilterByComSufVistDoc { get; set; }
        public bool FilterBySemSufVistDoc { get; set; }
        public bool FilterByComSufInteDoc { get; set; }
        public bool FilterBySemSufInteDoc { get; set; }
        public bool FilterByComexAverbSemR { get; set; }
        public bool FilterByComexAverbParc { get; set; }
        public bool FilterByComexAverbDone { get; set; }
        public bool FilterByComexAverbExcs { get; set; }
        //Filtered Lists
        public List<FilialView> FilialList = new List<FilialView>();
        /// <summary>
        /// Each list is a public field initialized empty per instance, so items can be added right
        /// away. Since they are fields, any caller can also replace a whole list.
        /// </summary>
        public List<string> DocKeyList = new List<string>();
        public List<Tag> TaggerList = new List<Tag>();
        public List<string> AuditSumList = new List<string>();
        public List<DocFiscal> AuditDocList = new List<DocFiscal>();
        
    }

}
