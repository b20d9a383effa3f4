// Stand-in for the document-model library's NF-e / NFC-e classes (namespaces NFe.Classes...): XmlSerializer
// models of nfeProc, NFe and procEventoNFe in the namespace http://www.portalfiscal.inf.br/nfe, with the
// fields the service and the DANFE read (identification, emitter, recipient, items, taxes, totals,
// transport, additional information, protocol). Unknown elements are ignored when reading.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Xml.Serialization;
using DFe.Utils;
using NFe.Classes.Informacoes;
using NFe.Classes.Informacoes.Destinatario;
using NFe.Classes.Informacoes.Detalhe;
using NFe.Classes.Informacoes.Detalhe.ProdEspecifico;
using NFe.Classes.Informacoes.Detalhe.Tributacao;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual;
using NFe.Classes.Informacoes.Emitente;
using NFe.Classes.Informacoes.Identificacao;
using NFe.Classes.Informacoes.Observacoes;
using NFe.Classes.Informacoes.Total;
using NFe.Classes.Informacoes.Transporte;
using NFe.Classes.Protocolo;

namespace NFe.Classes
{
    /// <summary>Authorised NF-e: the document and its protocol.</summary>
    [XmlRoot("nfeProc", Namespace = Namespaces.NFe)]
    [XmlType(Namespace = Namespaces.NFe)]
    public class nfeProc
    {
        [XmlAttribute]
        public string versao { get; set; }

        [XmlElement("NFe")]
        public NFe NFe { get; set; }

        public protNFe protNFe { get; set; }
    }

    [XmlRoot("NFe", Namespace = Namespaces.NFe)]
    [XmlType(Namespace = Namespaces.NFe)]
    public class NFe
    {
        public infNFe infNFe { get; set; }

        public infNFeSupl infNFeSupl { get; set; }
    }

    /// <summary>NFC-e supplement: QR code text and the query address.</summary>
    [XmlType(Namespace = Namespaces.NFe)]
    public class infNFeSupl
    {
        public string qrCode { get; set; }

        public string urlChave { get; set; }
    }
}

namespace NFe.Classes.Informacoes
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class infNFe
    {
        [XmlAttribute]
        public string versao { get; set; }

        /// <summary>"NFe" followed by the 44-digit access key.</summary>
        [XmlAttribute]
        public string Id { get; set; }

        public ide ide { get; set; }

        public emit emit { get; set; }

        public dest dest { get; set; }

        [XmlElement("det")]
        public List<det> det { get; set; }

        public total total { get; set; }

        public transp transp { get; set; }

        public infAdic infAdic { get; set; }

        public compra compra { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class compra
    {
        public string xPed { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Identificacao
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class ide
    {
        public string natOp { get; set; }

        public string mod { get; set; }

        public string serie { get; set; }

        public long nNF { get; set; }

        /// <summary>Issue date of the 2.00 layout (date only).</summary>
        [XmlIgnore]
        public DateTime dEmi { get; set; }

        [XmlElement("dEmi")]
        [Browsable(false)]
        public string ProxydEmi
        {
            get { return dEmi == DateTime.MinValue ? null : dEmi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
            set { dEmi = DateTime.Parse(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>Issue date and time with offset (3.10 and later layouts).</summary>
        [XmlIgnore]
        public DateTimeOffset dhEmi { get; set; }

        [XmlElement("dhEmi")]
        [Browsable(false)]
        public string ProxydhEmi
        {
            get { return dhEmi == default(DateTimeOffset) ? null : dhEmi.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture); }
            set { dhEmi = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// tpNF and tpAmb are plain strings in this stub, which is why the DANFE compares them with
        /// "0", "1" and "2"; the library types them as enums.
        /// </summary>
        public string tpNF { get; set; }

        public string tpAmb { get; set; }
    }

    /// <summary>QR code version of the NFC-e.</summary>
    public enum VersaoQrCode
    {
        /// <summary>
        /// The stub has a single member; the library's VersaoQrCode also has later QR code
        /// versions.
        /// </summary>
        QrCodeVersao1
    }
}

namespace NFe.Classes.Informacoes.Emitente
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class emit
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string xNome { get; set; }

        public string xFant { get; set; }

        public enderEmit enderEmit { get; set; }

        public string IE { get; set; }

        public string IEST { get; set; }

        public string IM { get; set; }

        public string CNAE { get; set; }

        public string CRT { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class enderEmit
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public long? cMun { get; set; }

        public string xMun { get; set; }

        public string UF { get; set; }

        public string CEP { get; set; }

        public long? fone { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Destinatario
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class dest
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string xNome { get; set; }

        public enderDest enderDest { get; set; }

        public string IE { get; set; }

        public string IM { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class enderDest
    {
        public string xLgr { get; set; }

        public string nro { get; set; }

        public string xCpl { get; set; }

        public string xBairro { get; set; }

        public long? cMun { get; set; }

        public string xMun { get; set; }

        public string UF { get; set; }

        public string CEP { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe
{
    /// <summary>One item of the NF-e.</summary>
    [XmlType(Namespace = Namespaces.NFe)]
    public class det
    {
        [XmlAttribute]
        public int nItem { get; set; }

        public prod prod { get; set; }

        public imposto imposto { get; set; }

        public string infAdProd { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class prod
    {
        public string cProd { get; set; }

        public string xProd { get; set; }

        public string NCM { get; set; }

        public string CEST { get; set; }

        public string CFOP { get; set; }

        public string uCom { get; set; }

        public decimal qCom { get; set; }

        public decimal vUnCom { get; set; }

        public decimal vProd { get; set; }

        public string uTrib { get; set; }

        public decimal qTrib { get; set; }

        public decimal vUnTrib { get; set; }

        /// <summary>Specific product group (vehicle, ...); only the vehicle group is read.</summary>
        [XmlElement("veicProd", typeof(veicProd))]
        public List<ProdutoEspecifico> ProdutoEspecifico { get; set; }

        public string xPed { get; set; }

        public int? nItemPed { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.ProdEspecifico
{
    /// <summary>Base of the specific product groups of an item.</summary>
    public abstract class ProdutoEspecifico
    {
    }

    /// <summary>New vehicle sold.</summary>
    [XmlType(Namespace = Namespaces.NFe)]
    public class veicProd : ProdutoEspecifico
    {
        public string tpOp { get; set; }

        public string chassi { get; set; }

        public string xCor { get; set; }

        public string cilin { get; set; }

        public string pesoL { get; set; }

        public string pesoB { get; set; }

        public string nSerie { get; set; }

        public string tpComb { get; set; }

        public string nMotor { get; set; }

        public string CMT { get; set; }

        public int anoMod { get; set; }

        public int anoFab { get; set; }

        public int espVeic { get; set; }

        public string condVeic { get; set; }

        public string cMod { get; set; }

        public string cCorDENATRAN { get; set; }

        public int lota { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao
{
    /// <summary>
    /// Only the ICMS group is modelled, so the IPI, PIS and COFINS groups that the library's
    /// imposto carries are skipped when reading.
    /// </summary>
    [XmlType(Namespace = Namespaces.NFe)]
    public class imposto
    {
        public ICMS ICMS { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Total
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class total
    {
        public ICMSTot ICMSTot { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSTot
    {
        public decimal vBC { get; set; }

        public decimal vICMS { get; set; }

        public decimal vBCST { get; set; }

        public decimal vST { get; set; }

        public decimal vProd { get; set; }

        public decimal vFrete { get; set; }

        public decimal vDesc { get; set; }

        public decimal vNF { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Transporte
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class transp
    {
        public string modFrete { get; set; }

        public transporta transporta { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class transporta
    {
        public string CNPJ { get; set; }

        public string CPF { get; set; }

        public string xNome { get; set; }

        public string IE { get; set; }

        public string xMun { get; set; }

        public string UF { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Observacoes
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class infAdic
    {
        public string infAdFisco { get; set; }

        public string infCpl { get; set; }
    }
}

namespace NFe.Classes.Protocolo
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class protNFe
    {
        [XmlAttribute]
        public string versao { get; set; }

        public infProt infProt { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class infProt
    {
        public string tpAmb { get; set; }

        public string chNFe { get; set; }

        public string dhRecbto { get; set; }

        public string nProt { get; set; }

        public int cStat { get; set; }

        public string xMotivo { get; set; }
    }
}

namespace NFe.Classes.Servicos.Consulta
{
    /// <summary>Registered NF-e event: the signed request and the authority's answer.</summary>
    [XmlRoot("procEventoNFe", Namespace = Namespaces.NFe)]
    [XmlType(Namespace = Namespaces.NFe)]
    public class procEventoNFe
    {
        [XmlAttribute]
        public string versao { get; set; }

        public evento evento { get; set; }

        public retEvento retEvento { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class evento
    {
        public infEventoEnv infEvento { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class infEventoEnv
    {
        public string CNPJ { get; set; }

        public string chNFe { get; set; }

        public string dhEvento { get; set; }

        public string tpEvento { get; set; }

        public int nSeqEvento { get; set; }

        public detEvento detEvento { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class detEvento
    {
        public string descEvento { get; set; }

        public string xCorrecao { get; set; }

        public string xCondUso { get; set; }

        public string nProt { get; set; }

        public string xJust { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class retEvento
    {
        public infEventoRet infEvento { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class infEventoRet
    {
        public int cStat { get; set; }

        public string xMotivo { get; set; }

        public string nProt { get; set; }

        public string dhRegEvento { get; set; }
    }
}
