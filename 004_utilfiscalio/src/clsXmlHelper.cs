/*
 * Reads values out of XML documents and formats dates, times and amounts in pt-BR style. The Get
 * overloads find the first element with a given tag, optionally only one whose parent has a given
 * name, and return its text or XML as chosen by enReturn. GetChildren, GetMultiple and the
 * funcGetValor lookups reuse the same search. The attribute readers return an identifier with its
 * document-type prefix removed. Most lookups catch their own exceptions, so a missing node and a
 * failed read both come back as an empty string. Creating an instance switches the calling
 * thread's culture to pt-BR.
 */
namespace util.fiscal.io
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// Método para busca especializada de informações no XML
    ///
    /// Contém método focados em GET e Função
    /// </summary>
    public class clsXmlHelper
    {
        /// <summary>
        /// Auxiliar na formatação de valores
        /// </summary>
        private CultureInfo _CurrentCulture;

        /// <summary>
        /// Construtor
        /// </summary>
        public clsXmlHelper()
        {
            // Both the formatting culture and the UI culture of the calling thread change to
            // pt-BR. Every later culture-dependent formatting on that thread is affected, not only
            // this class. If the culture cannot be created, the exception is swallowed and
            // _CurrentCulture stays null.
            try
            {
                //Define a cultura padrão pt-BR.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");

                //Pega as informações de cultura para ajustar o ponto flutuante dos valores
                _CurrentCulture = Thread.CurrentThread.CurrentCulture;
            }
            catch (CultureNotFoundException)
            {
            }
            catch (ArgumentException)
            {
            }
        }

        #region FUNÇÃO

        /// <summary>
        /// Função que trata formatações de data
        /// </summary>
        /// <param name="pValue">2008-07-25T11:31:00</param>
        /// <returns>Exemplo 2008.07.25</returns>
        public string funcGetData(object pValue)
        {
            // Null or non-string input, or fewer than eight characters left after cleaning, all
            // end in the catch and give an empty string.
            try
            {
                string vRes = funcClearDataHora((string)pValue);
                vRes = vRes.Substring(0, 8);
                // Worked example: "2008-07-25T11:31:00" cleans to "20080725113100". The first
                // eight characters, "20080725", become "2008.07.25".
                vRes = vRes.Substring(0, 4) + "." + vRes.Substring(4, 2) + "." + vRes.Substring(6, 2);
                return vRes;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Função que trata formatações de hora
        /// </summary>
        /// <param name="pValue">2008-07-25T11:31:00</param>
        /// <returns>Exemplo 11:31:00</returns>
        public string funcGetHora(object pValue)
        {
            try
            {
                // clsFunction.funcSubString is asked for offset 8, length 6, which is the part
                // after an eight-digit date. "2008-07-25T11:31:00" gives "113100", which is
                // returned as "11:31:00".
                string Vr = clsFunction.funcSubString(funcClearDataHora((string)pValue), 8, 6);
                string hh = clsFunction.funcSubString(Vr, 0, 2);
                // Each two-character part that clsFunction.IsEmpty reports as empty is replaced by
                // "00" before joining.
                if (clsFunction.IsEmpty(hh))
                {
                    hh = "00";
                }

                string mm = clsFunction.funcSubString(Vr, 2, 2);
                if (clsFunction.IsEmpty(mm))
                {
                    mm = "00";
                }

                string ss = clsFunction.funcSubString(Vr, 4, 2);
                if (clsFunction.IsEmpty(ss))
                {
                    ss = "00";
                }

                return hh + ":" + mm + ":" + ss;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <param name="pValue"></param>
        /// <returns></returns>
        public string funcGetHoraFormat(object pValue)
        {
            try
            {
                // Unlike funcGetHora, the parts are read from the start of the cleaned string, so
                // the input should hold a time only. "11:31:00" cleans to "113100" and returns
                // "11:31:00". "2008-07-25T11:31:00" would give "20:08:07".
                string vString = funcClearDataHora((string)pValue);

                string hh = clsFunction.funcSubString(vString, 0, 2);
                if (clsFunction.IsEmpty(hh))
                {
                    hh = "00";
                }

                string mm = clsFunction.funcSubString(vString, 2, 2);
                if (clsFunction.IsEmpty(mm))
                {
                    mm = "00";
                }

                string ss = clsFunction.funcSubString(vString, 4, 2);
                if (clsFunction.IsEmpty(ss))
                {
                    ss = "00";
                }

                return hh + ":" + mm + ":" + ss;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Converter de 201007251131
        /// </summary>
        /// <param name="pValue">20100725T11:31:00Z</param>
        /// <returns></returns>
        private string funcClearDataHora(string pValue)
        {
            // Every '-', 'T', ':', '.', '/' and 'Z' is removed, and all other characters stay.
            // "2010-07-25T11:31:00Z" becomes "20100725113100". Any uppercase T is stripped
            // wherever it appears, and a null value throws, which the public callers catch.
            return pValue.Replace("-", "").Replace("T", "").Replace(":", "").Replace(".", "").Replace("/", "").Replace("Z", "");
        }

        /// <summary>
        /// Função que trata formatações de valor, trocando o ponto por vírgula
        /// </summary>
        /// <param name="pValue">35.00</param>
        /// <returns>35,00</returns>
        public string funcGetValor(object pValue)
        {
            try
            {
                // A non-string argument fails the cast, and the catch returns an empty string.
                var Windows = (string)pValue;
                // The returned text is the input with every dot swapped for a comma. "35.00" gives
                // "35,00" and "1234.5" gives "1234,5".
                Windows = Windows.Replace(".", ",");
                Windows = string.Format("{0:#,####}", Windows);

                NumberFormatInfo Info = NumberFormatInfo.GetInstance(_CurrentCulture);
                Windows.Replace(Info.CurrencyDecimalSeparator, ",");
                return Windows;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Função que trata formatações de valor, trocando o ponto por vírgula
        /// </summary>
        /// <returns>35,00</returns>
        public string funcGetValor(XmlElement pXmlElement, string pRootName, string pParameter, enReturn pInnerType = enReturn.InnerTXT)
        {
            string vValor = string.Empty;
            try
            {
                // The value is found with the matching Get overload and then passed through the
                // object overload. A missing node gives an empty string from Get, and it stays
                // empty after the dot replacement.
                vValor = Get(pXmlElement, pRootName, pParameter, pInnerType);
                vValor = funcGetValor(vValor);
            }
            catch
            {
                vValor = string.Empty;
            }

            return vValor;
        }

        /// <summary>
        /// Função que trata formatações de valor, trocando o ponto por vírgula
        /// </summary>
        /// <returns>35,00</returns>
        public string funcGetValor(XmlDocument pXmlDocument, string pRootName, string pParameter, enReturn pInnerType = enReturn.InnerTXT)
        {
            string vValor = string.Empty;
            try
            {
                // Follows the same path as the XmlElement overload. Here Get also returns empty
                // for a null document.
                vValor = Get(pXmlDocument, pRootName, pParameter, pInnerType);
                vValor = funcGetValor(vValor);
            }
            catch
            {
                vValor = string.Empty;
            }

            return vValor;
        }

        #endregion

        #region GET

        /// <summary>
        /// Obtém o parâmetro ou da sua preferência no Rootname
        /// </summary>
        /// <param name="pXmlElement">xml a ser lido</param>
        /// <param name="pRootName">null ou </param>
        /// <param name="pParameter"></param>
        /// <param name="pInnerType"></param>
        public string Get(XmlElement pXmlElement, string pRootName, string pParameter, enReturn pInnerType = enReturn.InnerTXT)
        {
            // GetElementsByTagName walks the element's descendants in document order, so the first
            // match wins and later nodes with the same tag are ignored. A null element throws
            // inside the try and comes back as an empty string.
            try
            {
                using (XmlNodeList vNodeList = pXmlElement.GetElementsByTagName(pParameter))
                {
                    for (int vCount = 0; vCount < vNodeList.Count; vCount++)
                    {
                        if (string.IsNullOrEmpty(pRootName))
                        {
                            if (pInnerType == enReturn.InnerTXT)
                            {
                                // InnerText joins all descendant text with no separator. For
                                // <c><x>1</x><y>2</y></c> the result is "12".
                                return vNodeList[vCount].InnerText;
                            }
                            else if (pInnerType == enReturn.InnerXML)
                            {
                                // For <c><x>1</x></c>, InnerXml gives "<x>1</x>", while OuterXml
                                // below gives "<c><x>1</x></c>".
                                return vNodeList[vCount].InnerXml;
                            }
                            else if (pInnerType != enReturn.OuterXML)
                            {
                                continue;
                            }

                            return vNodeList[vCount].OuterXml;
                        }
                        else
                        {
                            // Both names go through ToUpper, so a root name of "b" matches a
                            // parent <B>. Name includes any namespace prefix, so a prefixed parent
                            // must be asked for with its prefix.
                            if (vNodeList[vCount].ParentNode.Name.ToUpper() == pRootName.ToUpper())
                            {
                                if (pInnerType == enReturn.InnerTXT)
                                {
                                    return vNodeList[vCount].InnerText;
                                }
                                else if (pInnerType == enReturn.InnerXML)
                                {
                                    return vNodeList[vCount].InnerXml;
                                }
                                else if (pInnerType == enReturn.OuterXML)
                                {
                                    return vNodeList[vCount].OuterXml;
                                }
                            }
                        }
                    }

                    // Reached when no node matches, including when nodes carry the tag but none
                    // has the requested parent.
                    return string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Obtém o parâmetro ou da sua preferência no Rootname
        /// </summary>
        /// <param name="pXmlDocument"></param>
        /// <param name="pRootName"></param>
        /// <param name="pParameter"></param>
        /// <param name="pInnerType"></param>
        public string Get(XmlDocument pXmlDocument, string pRootName, string pParameter, enReturn pInnerType = enReturn.InnerTXT)
        {
            try
            {
                if (pXmlDocument == null)
                {
                    return string.Empty;
                }

                // Same search as the XmlElement overload, but over the whole document. For
                // <a><b><c>1</c></b></a>, asking for c with root b returns "1".
                using (XmlNodeList vNodeList = pXmlDocument.GetElementsByTagName(pParameter))
                {
                    for (int vCount = 0; vCount < vNodeList.Count; vCount++)
                    {
                        if (string.IsNullOrEmpty(pRootName))
                        {
                            if (pInnerType == enReturn.InnerTXT)
                            {
                                return vNodeList[vCount].InnerText;
                            }
                            else if (pInnerType == enReturn.InnerXML)
                            {
                                return vNodeList[vCount].InnerXml;
                            }
                            else if (pInnerType != enReturn.OuterXML)
                            {
                                continue;
                            }

                            return vNodeList[vCount].OuterXml;
                        }
                        else
                        {
                            if (vNodeList[vCount].ParentNode.Name.ToUpper() == pRootName.ToUpper())
                            {
                                if (pInnerType == enReturn.InnerTXT)
                                {
                                    return vNodeList[vCount].InnerText;
                                }
                                else if (pInnerType == enReturn.InnerXML)
                                {
                                    return vNodeList[vCount].InnerXml;
                                }
                                else if (pInnerType == enReturn.OuterXML)
                                {
                                    return vNodeList[vCount].OuterXml;
                                }
                            }
                        }
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Obtém o parâmetro filho de outro grupo Ex:
        ///
        /// Pai
        ///     Filho
        ///     Filho
        ///     Filho
        /// </summary>
        /// <param name="pXmlDocument"></param>
        /// <param name="pGrandParent"></param>
        /// <param name="pGroup"></param>
        /// <param name="pChild"></param>
        /// <param name="pInnerType"></param>
        /// <returns></returns>
        public string GetChildren(XmlDocument pXmlDocument, string pGrandParent, string pGroup, string pChild, enReturn pInnerType = enReturn.InnerTXT)
        {
            try
            {
                if (pXmlDocument == null)
                {
                    return string.Empty;
                }

                // Each pGroup element whose parent is pGrandParent is tried in document order.
                // Inside it, Get looks for pChild under a parent named pGroup. For
                // <p><g><c>7</c></g></p>, GetChildren(doc, "p", "g", "c") returns "7".
                using (XmlNodeList vNodeList = pXmlDocument.GetElementsByTagName(pGroup))
                {
                    for (int vCount = 0; vCount < vNodeList.Count; vCount++)
                    {
                        if (string.IsNullOrEmpty(pGrandParent))
                        {
                            // With an empty pGrandParent, a message box appears once for every
                            // pGroup element found, and the method then returns an empty string.
                            // When no pGroup element exists, no box appears.
                            MessageBox.Show("Variável pGrandParent não informada", "Atenção", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                        }
                        else
                        {
                            // Only InnerTXT and its aliases are served. For InnerXML, OuterXML or
                            // GetObject no group matches, so the result is empty.
                            if (vNodeList[vCount].ParentNode.Name.ToUpper() == pGrandParent.ToUpper() && pInnerType == enReturn.InnerTXT)
                            {
                                if (vNodeList[vCount] is not XmlElement vElement) continue;
                                var vReturn = Get(vElement, pGroup, pChild, enReturn.InnerTXT);
                                // An empty result means the child is missing in this group, so
                                // the search goes on to the next matching group.
                                if (!string.IsNullOrEmpty(vReturn))
                                {
                                    return vReturn;
                                }
                            }
                        }
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <param name="pXmlDocument"></param>
        /// <param name="pRootName"></param>
        /// <param name="pParameter"></param>
        /// <param name="pInnerType"></param>
        /// <returns></returns>
        public string GetMultiple(XmlDocument pXmlDocument, string pRootName, string pParameter, enReturn pInnerType = enReturn.InnerTXT)
        {
            string vStr = string.Empty;
            try
            {
                // There is no null check here. A null document throws at once, and the catch
                // returns the still-empty vStr.
                using (XmlNodeList vNodeList = pXmlDocument.GetElementsByTagName(pParameter))
                {
                    for (int vCount = 0; vCount < vNodeList.Count; vCount++)
                    {
                        if (string.IsNullOrEmpty(pRootName))
                        {
                            if (pInnerType == enReturn.InnerTXT)
                            {
                                // Each value is followed by ';', so an empty node value leaves
                                // adjacent separators, such as "a;;b".
                                vStr += vNodeList[vCount].InnerText + ";";
                            }
                            else if (pInnerType == enReturn.InnerXML)
                            {
                                vStr += vNodeList[vCount].InnerXml + ";";
                            }
                            else if (pInnerType == enReturn.OuterXML)
                            {
                                vStr += vNodeList[vCount].OuterXml + ";";
                            }
                        }
                        else
                        {
                            if (vNodeList[vCount].ParentNode.Name.ToUpper() == pRootName.ToUpper())
                            {
                                if (pInnerType == enReturn.InnerTXT)
                                {
                                    vStr += vNodeList[vCount].InnerText + ";";
                                }
                                else if (pInnerType == enReturn.InnerXML)
                                {
                                    vStr += vNodeList[vCount].InnerXml + ";";
                                }
                                else if (pInnerType == enReturn.OuterXML)
                                {
                                    vStr += vNodeList[vCount].OuterXml + ";";
                                }
                            }
                        }
                    }
                }

                // Only the last separator is trimmed. Matches "1", "2" and "3" build "1;2;3;",
                // which is returned as "1;2;3".
                if (vStr.EndsWith(";"))
                {
                    vStr = vStr.Remove(vStr.Length - 1, 1);
                }

                return vStr;
            }
            catch
            {
                // An exception part-way through returns whatever was gathered so far, with its
                // trailing separator still in place.
                return vStr;
            }
        }

        /// <summary>
        /// Obtém o atributo da primeira Menção
        /// </summary>
        /// <param name="pXmlDoc">XML</param>
        /// <param name="pTagName">P60Rs</param>
        /// <param name="pAtribute">Id</param>
        /// <returns></returns>
        public string GetAtribute(XmlDocument pXmlDoc, string pTagName, string pAtribute)
        {
            try
            {
                using (XmlNodeList vNodeList = pXmlDoc.GetElementsByTagName(pTagName))
                {
                    for (int vCount = 0; vCount < vNodeList.Count; vCount++)
                    {
                        string vValor = string.Empty;
                        try
                        {
                            // For a node without the attribute, the indexer yields null and the
                            // following exception is caught. That node is skipped and the search
                            // moves on.
                            vValor = vNodeList[vCount].Attributes[pAtribute].Value;
                        }
                        catch
                        {
                            vValor = string.Empty;
                        }
                        if (!clsFunction.IsEmpty(vValor))
                        {
                            string vReturn = vValor;
                            // Only 3 characters are compared for most prefixes, so the "NFCE" check
                            // can never match. For "NFe" and "CTe" the first 3 characters are
                            // dropped, and for "MDFe" the first 4.
                            string vTemp = vValor.Substring(0, Math.Min(3, vValor.Length)).ToUpper();
                            if (clsFunction.IsEqual(vTemp, "NFE"))
                                vReturn = vValor.Substring(3);
                            if (clsFunction.IsEqual(vTemp, "CTE"))
                                vReturn = vValor.Substring(3);
                            if (vValor.ToUpper().StartsWith("MDFE", StringComparison.Ordinal))
                                vReturn = vValor.Substring(4);
                            if (clsFunction.IsEqual(vTemp, "NFCE"))
                                vReturn = vValor.Substring(3);
                            // Only the first node with a non-empty attribute is used. Id="NFe123"
                            // gives "123", while a value with no listed prefix, such as "ABC1", is
                            // returned whole.
                            return vReturn;
                        }
                    }
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Obtém os atributos de todas as Menções
        /// </summary>
        /// <param name="pXmlDoc">XML</param>
        /// <param name="pTagName">P60Rs</param>
        /// <param name="pAttribute">Id</param>
        /// <returns></returns>
        public string GetMultipleAttribute(XmlDocument pXmlDoc, string pTagName, string pAttribute)
        {
            var vList = new System.Collections.Generic.List<string>();

            try
            {
                using (XmlNodeList vNodeList = pXmlDoc.GetElementsByTagName(pTagName))
                {
                    for (int vCount = 0; vCount < vNodeList.Count; vCount++)
                    {
                        string vValue = string.Empty;
                        try
                        {
                            var vAttribute = vNodeList[vCount].Attributes[pAttribute];
                            // Here a missing attribute is checked for null instead of relying on
                            // the catch.
                            vValue = vAttribute is not null ? vAttribute.Value : string.Empty;
                        }
                        catch
                        {
                            vValue = string.Empty;
                        }
                        if (!clsFunction.IsEmpty(vValue))
                        {
                            var vReturn = vValue;
                            var vTemp = vValue.Substring(0, Math.Min(3, vValue.Length)).ToUpper();
                            // Worked example: "NFe1" and "CTe2" take this branch and lose three
                            // characters. "MDFe3" has vTemp "MDF", so it falls to the StartsWith
                            // test and loses four. The joined result is "1;2;3".
                            if (clsFunction.IsEqual(vTemp, "NFE") ||
                                clsFunction.IsEqual(vTemp, "CTE") ||
                                clsFunction.IsEqual(vTemp, "MDFE") ||
                                clsFunction.IsEqual(vTemp, "NFCE"))
                                vReturn = vValue.Substring(3);
                            else if (vValue.ToUpper().StartsWith("MDFE", StringComparison.Ordinal))
                                vReturn = vValue.Substring(4);
                            vList.Add(vReturn);
                        }
                    }
                }

                // When no node carries the attribute, an empty string is returned rather than a
                // lone separator. An exception anywhere discards the values already gathered.
                return (vList.Count <= 0) ? string.Empty : string.Join(";", vList);
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion

        #region FUNÇÃO

        /// <param name="xml"></param>
        /// <returns></returns>
        public static string DocumentWithoutRootDeclaration(string xml)
        {
            // Parsing is not wrapped in a try, so malformed XML throws to the caller, unlike the
            // Get methods. A null XmlResolver means no external DTD or entity is resolved.
            var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            document.LoadXml(xml);
            RemoveRootDeclaration(document);

            // CR, LF and tab are stripped from the whole serialized text, including inside element
            // values, while spaces are kept. "<?xml version=\"1.0\"?>\r\n<a>\t1</a>" becomes
            // "<a>1</a>".
            return RemoveChars(document.OuterXml, new char[] { '\r', '\n', '\t' });
        }

        /// <param name="xmlDocument"></param>
        public static void RemoveRootDeclaration(XmlDocument xmlDocument)
        {
            // Only the document's top-level children are examined, and only XmlDeclaration nodes
            // are removed. A DOCTYPE or a comment before the root stays.
            foreach (var node in xmlDocument.Cast<XmlNode>().Where(node => node.NodeType == XmlNodeType.XmlDeclaration))
            {
                xmlDocument.RemoveChild(node);
            }
        }

        /// <param name="s"></param>
        /// <param name="removeChars"></param>
        /// <returns></returns>
        public static string RemoveChars(string s, System.Collections.IList removeChars)
        {
            // removeChars may be any IList, such as a char array. A character is kept when
            // Contains finds no equal entry, so an empty list returns the input unchanged, and a
            // null string throws.
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (!removeChars.Contains(c))
                    sb.Append(c);
            return sb.ToString();
        }

        #endregion

        /// <summary>
        /// InnerXML e OuterXML (e GetObject, o nó inteiro) devolvem o XML do nó; InnerTXT e os demais nomes que as rotinas
        /// usam (Nil, RawValue, GetValue...) devolvem o texto do nó.
        /// </summary>
        public enum enReturn
        {
            /// <summary>
            /// The methods compare these numbers with ==. An int cast to any value other than 1, 2
            /// or 3 matches no branch, so Get, GetChildren and GetMultiple return empty for it.
            /// </summary>
            InnerXML = 1,
            OuterXML = 2,
            InnerTXT = 3,
            Nil = InnerTXT,
            RawValue = InnerTXT,
            GetValue = InnerTXT,
            NULL = InnerTXT,
            String = InnerTXT,
            CurrNodeVal = InnerTXT,
            AttributeValue = InnerTXT,
            Value = InnerTXT,
            Content = InnerTXT,
            InnerText = InnerTXT,
            enString = InnerTXT,
            enValueNode = InnerTXT,
            Inner = InnerTXT,
            Id = InnerTXT,
            Nothing = InnerTXT,
            CONTENT = InnerTXT,
            NODEINNERTEXT = InnerTXT,
            OnlyValue = InnerTXT,
            Node = InnerTXT,
            GetObject = OuterXML,
            Base64Decode = InnerTXT,
            Necessario = InnerTXT
        }
    }
}
