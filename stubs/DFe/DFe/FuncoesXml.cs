// Stand-in for the document-model library's XML helpers (namespace DFe.Utils): FuncoesXml reads an XML
// file or string into a model class with XmlSerializer.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace DFe.Utils
{
    public static class FuncoesXml
    {
        /// <summary>Reads an XML string into T; the root element must be the one T's XmlRoot names.</summary>
        public static T XmlStringParaClasse<T>(string input) where T : class
        {
            using (var varReader = new StringReader(input))
            using (var varXml = XmlReader.Create(varReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                return (T)new XmlSerializer(typeof(T)).Deserialize(varXml);
        }

        /// <summary>Reads an XML file into T.</summary>
        public static T ArquivoXmlParaClasse<T>(string arquivo) where T : class
        {
            if (!File.Exists(arquivo))
                throw new FileNotFoundException("Arquivo " + arquivo + " não encontrado!", arquivo);
            return XmlStringParaClasse<T>(File.ReadAllText(arquivo));
        }
    }

    internal static class Namespaces
    {
        public const string NFe = "http://www.portalfiscal.inf.br/nfe";
        public const string CTe = "http://www.portalfiscal.inf.br/cte";
        public const string MDFe = "http://www.portalfiscal.inf.br/mdfe";
    }
}
