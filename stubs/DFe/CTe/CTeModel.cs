// Stand-in for the document-model library's CT-e classes (namespaces CTe.Classes...): XmlSerializer models of
// cteProc, CTe and procEventoCTe in the namespace http://www.portalfiscal.inf.br/cte, with the fields the
// service and the DACTE read (identification, taker, emitter, sender, recipient, shipper, receiver, values,
// cargo and documents, protocol). Unknown elements are ignored when reading.
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using CTe.Classes.Informacoes;
using CTe.Classes.Informacoes.Destinatario;
using CTe.Classes.Informacoes.Emitente;
using CTe.Classes.Informacoes.Expedidor;
using CTe.Classes.Informacoes.Identificacao;
using CTe.Classes.Informacoes.Recebedor;
using CTe.Classes.Informacoes.Remetente;
using CTe.Classes.Informacoes.Tomador;
using CTe.Classes.Informacoes.Valores;
using CTe.Classes.Protocolo;
using DFe.Utils;

namespace CTe.Classes
{
    /// <summary>Authorised CT-e: the document and its protocol.</summary>
    [XmlRoot("cteProc", Namespace = Namespaces.CTe)]
    [XmlType(Namespace = Namespaces.CTe)]
    public class cteProc
    {
        [XmlAttribute]
        public string versao { get; set; }

        [XmlElement("CTe")]
        public CTe CTe { get; set; }

        public protCTe protCTe { get; set; }
    }

    [XmlRoot("CTe", Namespace = Namespaces.CTe)]
    [XmlType(Namespace = Namespaces.CTe)]
    public class CTe
    {
        public infCte infCte { get; set; }
    }
}

namespace CTe.Classes.Informacoes
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class infCte
    {
        [XmlAttribute]
        public string versao { get; set; }

        /// <summary>"CTe" followed by the 44-digit access key.</summary>
        [XmlAttribute]
        public string Id { get; set; }

        public ide ide { get; set; }

        /// <summary>Taker of a CT-e OS (model 67), which has no toma3/toma4 in ide.</summary>
        public tomaCteOs toma { get; set; }

        public emit emit { get; set; }

        public rem rem { get; set; }

        public exped exped { get; set; }

        public receb receb { get; set; }

        public dest dest { get; set; }

        public vPrest vPrest { get; set; }

        public infCTeNorm infCTeNorm { get; set; }
    }

    /// <summary>Normal CT-e: cargo and the documents carried.</summary>
    [XmlType(Namespace = Namespaces.CTe)]
    public class infCTeNorm
    {
        public infCarga infCarga { get; set; }

        public infDoc infDoc { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class infCarga
    {
        public decimal vCarga { get; set; }

        public string proPred { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class infDoc
    {
        [XmlElement("infNFe")]
        public List<infNFeCTe> infNFe { get; set; }
    }

    /// <summary>NF-e carried, by access key.</summary>
    [XmlType("infNFe", Namespace = Namespaces.CTe)]
    public class infNFeCTe
    {
        public string chave { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Tipos
{
    /// <summary>Taker of the service (toma4: someone other than the parties).</summary>
    public enum toma
    {
        /// <summary>
        /// Only "4" is defined here, unlike the library's enum, which also lists the parties 0 to
        /// 3. Any other value makes XmlSerializer throw when reading.
        /// </summary>
        [XmlEnum("4")]
        Outros
    }
}

namespace CTe.Classes.Informacoes.Identificacao
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class ide
    {
        public string CFOP { get; set; }

        public string natOp { get; set; }

        public string mod { get; set; }

        public string serie { get; set; }

        public long nCT { get; set; }

        public string dhEmi { get; set; }

        public string tpAmb { get; set; }

        public string xMunIni { get; set; }

        public string UFIni { get; set; }

        public string xMunFim { get; set; }

        public string UFFim { get; set; }

        /// <summary>
        /// Only toma4 is read here. A taker given as toma3 is dropped, while the library's ide also
        /// carries toma3.
        /// </summary>
        public toma4 toma4 { get; set; }
    }

    /// <summary>Taker who is none of the parties.</summary>
    [XmlType(Namespace = Namespaces.CTe)]
    public class toma4
    {
        public global::CTe.Classes.Informacoes.Tipos.toma toma { get; set; }

        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string IE { get; set; }

        public string xNome { get; set; }

        public enderToma enderToma { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Tomador
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class tomaCteOs
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string IE { get; set; }

        public string xNome { get; set; }

        public enderToma enderToma { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class enderToma
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public long? cMun { get; set; }

        public string xMun { get; set; }

        public long? CEP { get; set; }

        public string UF { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Emitente
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class emit
    {
        public string CNPJ { get; set; }

        public string IE { get; set; }

        public string xNome { get; set; }

        public string xFant { get; set; }

        public enderEmit enderEmit { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class enderEmit
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public long? cMun { get; set; }

        public string xMun { get; set; }

        public long? CEP { get; set; }

        public string UF { get; set; }

        public string fone { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Remetente
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class rem
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string IE { get; set; }

        public string xNome { get; set; }

        public string fone { get; set; }

        public enderReme enderReme { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class enderReme
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public long? cMun { get; set; }

        public string xMun { get; set; }

        public long? CEP { get; set; }

        public string UF { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Destinatario
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class dest
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string IE { get; set; }

        public string xNome { get; set; }

        public string fone { get; set; }

        public enderDest enderDest { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class enderDest
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public long? cMun { get; set; }

        public string xMun { get; set; }

        public long? CEP { get; set; }

        public string UF { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Expedidor
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class exped
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string xNome { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Recebedor
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class receb
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string xNome { get; set; }
    }
}

namespace CTe.Classes.Informacoes.Valores
{
    /// <summary>Value of the service.</summary>
    [XmlType(Namespace = Namespaces.CTe)]
    public class vPrest
    {
        public decimal vTPrest { get; set; }

        public decimal vRec { get; set; }
    }
}

namespace CTe.Classes.Protocolo
{
    [XmlType(Namespace = Namespaces.CTe)]
    public class protCTe
    {
        [XmlAttribute]
        public string versao { get; set; }

        public infProt infProt { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class infProt
    {
        public string tpAmb { get; set; }

        public string chCTe { get; set; }

        public string dhRecbto { get; set; }

        public string nProt { get; set; }

        public int cStat { get; set; }

        public string xMotivo { get; set; }
    }
}

namespace CTe.Classes.Servicos.Consulta
{
    /// <summary>Registered CT-e event: the signed request and the authority's answer.</summary>
    [XmlRoot("procEventoCTe", Namespace = Namespaces.CTe)]
    [XmlType(Namespace = Namespaces.CTe)]
    public class procEventoCTe
    {
        [XmlAttribute]
        public string versao { get; set; }

        public eventoCTe eventoCTe { get; set; }

        public retEventoCTe retEventoCTe { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class eventoCTe
    {
        public infEventoEnv infEvento { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class infEventoEnv
    {
        public string CNPJ { get; set; }

        public string chCTe { get; set; }

        public string dhEvento { get; set; }

        public string tpEvento { get; set; }

        public int nSeqEvento { get; set; }

        public detEvento detEvento { get; set; }
    }

    /// <summary>Event detail; its content depends on the event type, kept as XML.</summary>
    [XmlType(Namespace = Namespaces.CTe)]
    public class detEvento
    {
        [XmlAttribute]
        public string versaoEvento { get; set; }

        [XmlAnyElement]
        [Browsable(false)]
        public XmlElement[] Any { get; set; }

        /// <summary>Text of the detail's fields, "name: value" separated by " | ".</summary>
        [XmlIgnore]
        public string Texto
        {
            get
            {
                if (Any == null) return string.Empty;
                return string.Join(" | ", Any.SelectMany(e => e.SelectNodes("descendant-or-self::*[not(*)]").Cast<XmlElement>())
                    .Select(e => e.LocalName + ": " + e.InnerText));
            }
        }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class retEventoCTe
    {
        public infEventoRet infEvento { get; set; }
    }

    [XmlType(Namespace = Namespaces.CTe)]
    public class infEventoRet
    {
        public int cStat { get; set; }

        public string xMotivo { get; set; }

        public string nProt { get; set; }

        public string dhRegEvento { get; set; }
    }
}
