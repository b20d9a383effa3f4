namespace util.fiscal.io
{
    using System.Xml;

    public static class clsXmlHandler
    {
        /// <summary>
        /// Obtém um XML a partir de uma String
        /// </summary>
        /// <param name="pXmlString">String XML</param>
        public static XmlDocument funcGetStr(string pXmlString)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.PreserveWhitespace = true;
            // With no resolver, external entities and DTDs referenced by the document are not
            // fetched.
            xmlDocument.XmlResolver = null;
            try
            {
                xmlDocument.LoadXml(pXmlString);
            }
            catch (System.Exception)
            {
                if (clsFunction.IsAdmin) throw;
                return null;
            }

            return xmlDocument;
        }

        /// <summary>
        /// Obtém um XML de um Arquivo
        /// </summary>
        /// <param name="pFilePath">Caminho do Arquivo. Ex: c:\\Integra\\arquivo.xml</param>
        public static XmlDocument funcGetFile(string pFilePath)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.XmlResolver = null;
            try
            {
                xmlDocument.Load(pFilePath);
            }
            catch (System.Exception)
            {
                if (clsFunction.IsAdmin) throw;
                return null;
            }

            return xmlDocument;
        }
    }
}
