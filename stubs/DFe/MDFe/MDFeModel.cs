// Stand-in for the document-model library's MDF-e classes (namespaces MDFe.Classes...): XmlSerializer models
// of mdfeProc and MDFe in the namespace http://www.portalfiscal.inf.br/mdfe, with the fields the service and
// the DAMDFE read (identification, emitter, documents by unloading town, totals, additional information,
// protocol). Unknown elements are ignored when reading.
using System.Collections.Generic;
using System.Xml.Serialization;
using DFe.Utils;

namespace MDFe.Classes.Retorno
{
    /// <summary>Authorised MDF-e: the document and its protocol.</summary>
    [XmlRoot("mdfeProc", Namespace = Namespaces.MDFe)]
    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeProcMDFe
    {
        [XmlAttribute("versao")]
        public string Versao { get; set; }

        [XmlElement("MDFe")]
        public global::MDFe.Classes.Informacoes.MDFe MDFe { get; set; }

        [XmlElement("protMDFe")]
        public MDFeProtMDFe ProtMDFe { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeProtMDFe
    {
        [XmlElement("infProt")]
        public MDFeProtInfProt InfProt { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeProtInfProt
    {
        [XmlElement("chMDFe")]
        public string ChMDFe { get; set; }

        [XmlElement("dhRecbto")]
        public string DhRecbto { get; set; }

        [XmlElement("nProt")]
        public string NProt { get; set; }

        [XmlElement("cStat")]
        public int CStat { get; set; }

        [XmlElement("xMotivo")]
        public string XMotivo { get; set; }
    }
}

namespace MDFe.Classes.Informacoes
{
    [XmlRoot("MDFe", Namespace = Namespaces.MDFe)]
    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFe
    {
        [XmlElement("infMDFe")]
        public MDFeInfMDFe InfMDFe { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeInfMDFe
    {
        [XmlAttribute("versao")]
        public string Versao { get; set; }

        /// <summary>"MDFe" followed by the 44-digit access key.</summary>
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlElement("ide")]
        public MDFeIde Ide { get; set; }

        [XmlElement("emit")]
        public MDFeEmit Emit { get; set; }

        [XmlElement("infDoc")]
        public MDFeInfDoc InfDoc { get; set; }

        [XmlElement("tot")]
        public MDFeTot Tot { get; set; }

        [XmlElement("infAdic")]
        public MDFeInfAdic InfAdic { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeIde
    {
        /// <summary>
        /// This stub keeps tpAmb as its raw text ("2" for homologation), where the library's model
        /// reads it into an enum.
        /// </summary>
        [XmlElement("tpAmb")]
        public string TpAmb { get; set; }

        [XmlElement("mod")]
        public string Mod { get; set; }

        [XmlElement("serie")]
        public string Serie { get; set; }

        [XmlElement("nMDF")]
        public long NMDF { get; set; }

        /// <summary>
        /// This stub keeps dhEmi as the XML text, so the DAMDFE prints it unformatted; the
        /// library's model reads it into a DateTime.
        /// </summary>
        [XmlElement("dhEmi")]
        public string DhEmi { get; set; }

        [XmlElement("UFIni")]
        public string UFIni { get; set; }

        [XmlElement("UFFim")]
        public string UFFim { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeEmit
    {
        [XmlElement("CNPJ")]
        public string CNPJ { get; set; }

        [XmlElement("CPF")]
        public string CPF { get; set; }

        [XmlElement("IE")]
        public string IE { get; set; }

        [XmlElement("xNome")]
        public string XNome { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeInfDoc
    {
        [XmlElement("infMunDescarga")]
        public List<MDFeInfMunDescarga> InfMunDescarga { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeInfMunDescarga
    {
        [XmlElement("cMunDescarga")]
        public string CMunDescarga { get; set; }

        [XmlElement("xMunDescarga")]
        public string XMunDescarga { get; set; }

        [XmlElement("infCTe")]
        public List<MDFeInfCTe> InfCTe { get; set; }

        [XmlElement("infNFe")]
        public List<MDFeInfNFe> InfNFe { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeInfCTe
    {
        [XmlElement("chCTe")]
        public string ChCTe { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeInfNFe
    {
        [XmlElement("chNFe")]
        public string ChNFe { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeTot
    {
        [XmlElement("qCTe")]
        public int? QCTe { get; set; }

        [XmlElement("qNFe")]
        public int? QNFe { get; set; }

        [XmlElement("vCarga")]
        public decimal VCarga { get; set; }

        [XmlElement("cUnid")]
        public string CUnid { get; set; }

        [XmlElement("qCarga")]
        public decimal QCarga { get; set; }
    }

    [XmlType(Namespace = Namespaces.MDFe)]
    public class MDFeInfAdic
    {
        [XmlElement("infAdFisco")]
        public string InfAdFisco { get; set; }

        [XmlElement("infCpl")]
        public string InfCpl { get; set; }
    }
}
