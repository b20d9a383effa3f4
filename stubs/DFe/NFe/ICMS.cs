// Stand-in for the document-model library's ICMS classes (namespaces NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual
// and ...Estadual.Tipos): the ICMS group of an item holds one of the variants below (the element name tells
// which); each variant carries origin, CST/CSOSN and the base, rate and amount fields of its layout, read by
// name (pRedBC, pRedBCST, pICMSST, vBCST, vICMSST) by the DANFE item text.
using System.Xml.Serialization;
using DFe.Utils;
using NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos;

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual
{
    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS
    {
        /// <summary>The variant present in the XML.</summary>
        [XmlElement("ICMS00", typeof(ICMS00))]
        [XmlElement("ICMS02", typeof(ICMS02))]
        [XmlElement("ICMS10", typeof(ICMS10))]
        [XmlElement("ICMS15", typeof(ICMS15))]
        [XmlElement("ICMS20", typeof(ICMS20))]
        [XmlElement("ICMS30", typeof(ICMS30))]
        [XmlElement("ICMS40", typeof(ICMS40))]
        [XmlElement("ICMS51", typeof(ICMS51))]
        [XmlElement("ICMS53", typeof(ICMS53))]
        [XmlElement("ICMS60", typeof(ICMS60))]
        [XmlElement("ICMS61", typeof(ICMS61))]
        [XmlElement("ICMS70", typeof(ICMS70))]
        [XmlElement("ICMS90", typeof(ICMS90))]
        [XmlElement("ICMSPart", typeof(ICMSPart))]
        [XmlElement("ICMSST", typeof(ICMSST))]
        [XmlElement("ICMSSN101", typeof(ICMSSN101))]
        [XmlElement("ICMSSN102", typeof(ICMSSN102))]
        [XmlElement("ICMSSN201", typeof(ICMSSN201))]
        [XmlElement("ICMSSN202", typeof(ICMSSN202))]
        [XmlElement("ICMSSN500", typeof(ICMSSN500))]
        [XmlElement("ICMSSN900", typeof(ICMSSN900))]
        public ICMSBasico TipoICMS { get; set; }
    }
}

namespace NFe.Classes.Informacoes.Detalhe.Tributacao.Estadual.Tipos
{
    /// <summary>Base of the ICMS variants.</summary>
    [XmlType(Namespace = Namespaces.NFe)]
    public abstract class ICMSBasico
    {
        /// <summary>Origin of the goods (0-8).</summary>
        public string orig { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS00 : ICMSBasico
    {
        /// <summary>
        /// CST and orig are plain strings in this stub, so the DANFE item text prints the raw XML
        /// codes; the library types these fields as enums.
        /// </summary>
        public string CST { get; set; }

        public string modBC { get; set; }

        /// <summary>
        /// Only base, rate and amount are modelled; the library's ICMS00 also has the FCP fields of
        /// the 4.00 layout.
        /// </summary>
        public decimal vBC { get; set; }

        public decimal pICMS { get; set; }

        public decimal vICMS { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS02 : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS10 : ICMSBasico
    {
        public string CST { get; set; }

        public string modBC { get; set; }

        public decimal vBC { get; set; }

        public decimal pICMS { get; set; }

        public decimal vICMS { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal vBCST { get; set; }

        public decimal pICMSST { get; set; }

        public decimal vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS15 : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS20 : ICMSBasico
    {
        public string CST { get; set; }

        public string modBC { get; set; }

        public decimal pRedBC { get; set; }

        public decimal vBC { get; set; }

        public decimal pICMS { get; set; }

        public decimal vICMS { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS30 : ICMSBasico
    {
        public string CST { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal vBCST { get; set; }

        public decimal pICMSST { get; set; }

        public decimal vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS40 : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS51 : ICMSBasico
    {
        public string CST { get; set; }

        public string modBC { get; set; }

        public decimal? pRedBC { get; set; }

        public decimal? vBC { get; set; }

        public decimal? pICMS { get; set; }

        public decimal? vICMS { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS53 : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS60 : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS61 : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS70 : ICMSBasico
    {
        public string CST { get; set; }

        public string modBC { get; set; }

        public decimal pRedBC { get; set; }

        public decimal vBC { get; set; }

        public decimal pICMS { get; set; }

        public decimal vICMS { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal vBCST { get; set; }

        public decimal pICMSST { get; set; }

        public decimal vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMS90 : ICMSBasico
    {
        public string CST { get; set; }

        public string modBC { get; set; }

        public decimal? vBC { get; set; }

        public decimal? pRedBC { get; set; }

        public decimal? pICMS { get; set; }

        public decimal? vICMS { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal? vBCST { get; set; }

        public decimal? pICMSST { get; set; }

        public decimal? vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSPart : ICMSBasico
    {
        public string CST { get; set; }

        public string modBC { get; set; }

        public decimal vBC { get; set; }

        public decimal? pRedBC { get; set; }

        public decimal pICMS { get; set; }

        public decimal vICMS { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal vBCST { get; set; }

        public decimal pICMSST { get; set; }

        public decimal vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSST : ICMSBasico
    {
        public string CST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSSN101 : ICMSBasico
    {
        public string CSOSN { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSSN102 : ICMSBasico
    {
        public string CSOSN { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSSN201 : ICMSBasico
    {
        public string CSOSN { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal vBCST { get; set; }

        public decimal pICMSST { get; set; }

        public decimal vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSSN202 : ICMSBasico
    {
        public string CSOSN { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal vBCST { get; set; }

        public decimal pICMSST { get; set; }

        public decimal vICMSST { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSSN500 : ICMSBasico
    {
        public string CSOSN { get; set; }
    }

    [XmlType(Namespace = Namespaces.NFe)]
    public class ICMSSN900 : ICMSBasico
    {
        public string CSOSN { get; set; }

        public string modBC { get; set; }

        public decimal? vBC { get; set; }

        public decimal? pRedBC { get; set; }

        public decimal? pICMS { get; set; }

        public decimal? vICMS { get; set; }

        public string modBCST { get; set; }

        public decimal? pMVAST { get; set; }

        public decimal? pRedBCST { get; set; }

        public decimal? vBCST { get; set; }

        public decimal? pICMSST { get; set; }

        public decimal? vICMSST { get; set; }
    }
}
