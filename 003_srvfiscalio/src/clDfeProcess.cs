/*
 * Declares plain data classes with auto-properties and no logic. Every scalar member is a string,
 * so numbers, flags, dates and times are all held as text. No constructor creates the lists, so
 * each List property stays null until something assigns it. DFeKeyListModel and DFeKeyDoneModel
 * both carry lists of the same DFeKeyItemModel entries. SrvDFeListItemGetModel and
 * SrvDFeKeyItemGetModel nest lists of the event models declared at the end.
 */
using data.fiscal.io;
using plugin.fiscal.io;
using System.Collections.Generic;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// The header fields sit beside the item list in one object, so every entry in DFeKeyList
    /// shares the same BtdGuid, BtdInsId and BtdCntId.
    /// </summary>
    public class DFeKeyListModel
    {
        public string BtdGuid { get; set; }
        public string BtdExtId { get; set; }
        public string BtdAction { get; set; }
        public string BtdFilial { get; set; }
        public string BtdInsId { get; set; }
        public string BtdCntId { get; set; }
        public string BtdQueSrv { get; set; }
        public string BtdQueUsr { get; set; }
        public string BtdForce { get; set; }
        /// <summary>
        /// Null on a new instance, so code that iterates it must assign it or check it first.
        /// </summary>
        public List<DFeKeyItemModel> DFeKeyList { get; set; }
    }

    public class DFeKeyItemModel
    {
        public string BtiDocKey { get; set; }
        public string BtiHasVal { get; set; }
        public string BtiReScan { get; set; }
    }

    public class DFeKeyDoneModel
    {
        public string BtdFilial { get; set; }
        public string BtdCrType { get; set; }
        public string BtdInsId { get; set; }
        public string BtdCntId { get; set; }

        public List<DFeKeyItemModel> DFeKeyList { get; set; }
    }

    public class SrvDFeTaskReceivedModel
    {
        public string BtdGuid { get; set; }
        public string TaskId { get; set; }
    }

    public class SrvDFeListItemGetModel
    {
        public string TaskId { get; set; }
        public string BtdGuid { get; set; }

        public string DocKey { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public string XmlWJur { get; set; }
        public string XmlNotV { get; set; }
        public string XmlLink { get; set; }

        /// <summary>
        /// Keep the spellings of Coockie here and of Messsage below, because serializers that bind
        /// by property name expect exactly these names.
        /// </summary>
        public string Coockie { get; set; }
        public string UriPage { get; set; }
        public string Session { get; set; }
        public string PubQuery { get; set; }

        public string Address { get; set; }
        public string PortNum { get; set; }
        public string TaskNsu { get; set; }

        public List<SrvDFeEvtItemGetModel> EvtList { get; set; }
        /// <summary>
        /// Uses its own item type rather than SrvDFeEvtItemGetModel, so these entries carry item
        /// and date fields that the general event list lacks.
        /// </summary>
        public List<SrvDFeEvt790700ItemGetModel> Evt790700List { get; set; }
    }

    public class SrvDFeKeyItemGetModel
    {
        public string TaskId { get; set; }

        public string Messsage { get; set; }

        public string GzipXml { get; set; }
        public List<SrvDFeEvtItemGetModel> EvtList { get; set; }
    }

    public class SrvDFeEvtItemGetModel
    {
        public string Chave { get; set; }
        public string tpEvento { get; set; }
        public string nSeqEvento { get; set; }
        /// <summary>
        /// Date and time sit in separate strings, as DtEmi/HrEmi and DtAut/HrAut, so a caller that
        /// needs one timestamp must combine them.
        /// </summary>
        public string DtEmi { get; set; }
        public string HrEmi { get; set; }
        public string xEvento { get; set; }
        public string DtAut { get; set; }
        public string HrAut { get; set; }
        public string Protc { get; set; }


        public string cStat { get; set; }
        public string xMotivo { get; set; }
        public string Cnpj { get; set; }
        public string cOrgao { get; set; }
        public string xJust { get; set; }
        public string xObs { get; set; }
    }

    /// <summary>
    /// Shares Chave, tpEvento and nSeqEvento with SrvDFeEvtItemGetModel by name only and does not
    /// inherit from it.
    /// </summary>
    public class SrvDFeEvt790700ItemGetModel
    {
        public string Chave { get; set; }
        public string tpEvento { get; set; }
        public string nSeqEvento { get; set; }

        public string nDue { get; set; }
        public string nItem { get; set; }
        public string nItemDue { get; set; }
        public string qItem { get; set; }
        public string dtEmbarque { get; set; }
        public string hrEmbarque { get; set; }
        public string dtAverbacao { get; set; }
        public string hrAverbacao { get; set; }
        public string motAlteracao { get; set; }
    }
}
