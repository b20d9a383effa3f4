// Stand-in for the tax authorities' web services: the documents and events they hold. Every *.xml in
// the data folder is one held item (nfeProc, cteProc, mdfeProc, a national NFS-e, procEventoNFe/CTe/MDFe,
// an NFS-e event); events the stand-in accepts are written there too. Each family (nfe, cte, mdfe, nfse)
// numbers the items of each interested CNPJ by NSU in "<family>-<cnpj>.nsu" ("NSU;file" lines): a new
// item gets the next number the first time that CNPJ asks, and a line whose file is gone is a gap.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace SefazWS
{
    internal class clsHeldItem
    {
        public string File;
        public string Family;
        public bool IsEvent;
        public string Key;
        public string TpEvento;
        public string Seq;
        public string Author;
        public string Emit;
        public string Mod;
        public DateTime DhEmi;
        public HashSet<string> Parties = new HashSet<string>();
        public XmlDocument Xml;
    }

    internal class clsSefazData
    {
        public static readonly object Lock = new object();
        private readonly string _Folder;

        public clsSefazData(string pFolder)
        {
            _Folder = pFolder;
            Directory.CreateDirectory(_Folder);
        }

        public List<clsHeldItem> funcLoad()
        {
            List<clsHeldItem> varList = new List<clsHeldItem>();
            foreach (string varFile in Directory.GetFiles(_Folder, "*.xml").OrderBy(r => System.IO.File.GetLastWriteTimeUtc(r)).ThenBy(r => r, StringComparer.Ordinal))
            {
                try
                {
                    clsHeldItem varItem = funcRead(varFile);
                    if (varItem != null) varList.Add(varItem);
                }
                catch (XmlException) { }
            }
            return varList;
        }

        private static clsHeldItem funcRead(string pFile)
        {
            XmlDocument varXml = new XmlDocument { PreserveWhitespace = true };
            varXml.Load(pFile);
            clsHeldItem varItem = new clsHeldItem { File = Path.GetFileName(pFile), Xml = varXml };
            string varRoot = varXml.DocumentElement.LocalName;
            XmlElement varInf = null;
            foreach (string[] varPair in new[] { new[] { "infCte", "cte" }, new[] { "infMDFe", "mdfe" }, new[] { "infNFSe", "nfse" }, new[] { "infNFe", "nfe" } })
            {
                if (varRoot.StartsWith("procEvento") || varRoot.StartsWith("evento")) break;
                varInf = funcFirst(varXml.DocumentElement, varPair[0]);
                if (varInf == null) continue;
                varItem.Family = varPair[1];
                varItem.Key = new string(varInf.GetAttribute("Id").Where(char.IsDigit).ToArray());
                break;
            }
            if (varInf != null)
            {
                XmlElement varEmit = funcFirst(varXml.DocumentElement, varItem.Family == "nfse" ? "prest" : "emit") ?? funcFirst(varXml.DocumentElement, "emit");
                varItem.Emit = funcText(varEmit, "CNPJ") ?? funcText(varEmit, "CPF");
                varItem.Mod = funcText(varInf, "mod");
                DateTime.TryParse(funcText(varInf, "dhEmi") ?? funcText(varInf, "dhProc") ?? "", CultureInfo.InvariantCulture, DateTimeStyles.None, out varItem.DhEmi);
            }
            else
            {
                varItem.IsEvent = true;
                varItem.Family = varRoot.EndsWith("CTe") ? "cte" : varRoot.EndsWith("MDFe") ? "mdfe" : funcFirst(varXml.DocumentElement, "chNFSe") != null ? "nfse" : funcFirst(varXml.DocumentElement, "chNFe") != null ? "nfe" : null;
                if (varItem.Family == null) return null;
                varItem.Key = funcText(varXml.DocumentElement, varItem.Family == "nfse" ? "chNFSe" : varItem.Family == "nfe" ? "chNFe" : varItem.Family == "cte" ? "chCTe" : "chMDFe");
                if (varItem.Family == "nfse")
                {
                    XmlElement varPed = funcFirst(varXml.DocumentElement, "infPedReg");
                    XmlElement varTp = varPed?.ChildNodes.OfType<XmlElement>().FirstOrDefault(r => r.LocalName.Length == 7 && r.LocalName[0] == 'e');
                    varItem.TpEvento = varTp?.LocalName.Substring(1);
                    varItem.Author = funcText(varPed, "CNPJAutor") ?? funcText(varPed, "CPFAutor");
                }
                else
                {
                    XmlElement varInfEvt = funcFirst(varXml.DocumentElement, "infEvento");
                    varItem.TpEvento = funcText(varInfEvt, "tpEvento");
                    varItem.Author = funcText(varInfEvt, "CNPJ") ?? funcText(varInfEvt, "CPF");
                }
                varItem.Seq = funcText(varXml.DocumentElement, "nSeqEvento") ?? "1";
            }
            foreach (XmlElement varElem in varXml.GetElementsByTagName("*").OfType<XmlElement>().Where(r => r.LocalName == "CNPJ" || r.LocalName == "CPF" || r.LocalName == "CNPJAutor"))
                varItem.Parties.Add(varElem.InnerText.Trim());
            return varItem;
        }

        public static XmlElement funcFirst(XmlNode pNode, string pName)
        {
            if (pNode == null) return null;
            if (pNode is XmlElement && pNode.LocalName == pName) return (XmlElement)pNode;
            return (pNode as XmlElement ?? (pNode as XmlDocument)?.DocumentElement)?.GetElementsByTagName("*").OfType<XmlElement>().FirstOrDefault(r => r.LocalName == pName);
        }

        public static string funcText(XmlNode pNode, string pName)
        {
            XmlElement varElem = funcFirst(pNode, pName);
            return varElem == null ? null : varElem.InnerText.Trim();
        }

        public static clsHeldItem funcGetDoc(List<clsHeldItem> pList, string pFamily, string pKey)
        {
            return pList.FirstOrDefault(r => !r.IsEvent && r.Family == pFamily && r.Key == pKey);
        }

        public static List<clsHeldItem> funcGetEvents(List<clsHeldItem> pList, string pFamily, string pKey)
        {
            return pList.Where(r => r.IsEvent && r.Family == pFamily && r.Key == pKey).ToList();
        }

        /// <summary>A document concerns the CNPJs named in it; an event, its author and those of its document.</summary>
        public static bool funcIsInterested(List<clsHeldItem> pList, clsHeldItem pItem, string pCnpj)
        {
            if (pItem.Parties.Contains(pCnpj)) return true;
            clsHeldItem varDoc = pItem.IsEvent ? funcGetDoc(pList, pItem.Family, pItem.Key) : null;
            return varDoc != null && varDoc.Parties.Contains(pCnpj);
        }

        /// <summary>The NF-e is given whole to its issuer and to a party that manifested on it; others get its summary.</summary>
        public static bool funcMayGetWhole(List<clsHeldItem> pList, clsHeldItem pDoc, string pCnpj)
        {
            if (pDoc.Family != "nfe" || pDoc.Emit == pCnpj) return true;
            return funcGetEvents(pList, "nfe", pDoc.Key).Any(r => r.Author == pCnpj && r.TpEvento != null && r.TpEvento.StartsWith("2102"));
        }

        private string funcIndexPath(string pFamily, string pCnpj)
        {
            return Path.Combine(_Folder, pFamily + "-" + pCnpj + ".nsu");
        }

        /// <summary>The NSU lines of a family for a CNPJ, after numbering the items held for it that have none.</summary>
        public List<KeyValuePair<long, string>> funcGetIndex(List<clsHeldItem> pList, string pFamily, string pCnpj)
        {
            string varPath = funcIndexPath(pFamily, pCnpj);
            List<KeyValuePair<long, string>> varIndex = System.IO.File.Exists(varPath)
                ? System.IO.File.ReadAllLines(varPath).Select(r => r.Split(';')).Where(r => r.Length >= 2)
                    .Select(r => new KeyValuePair<long, string>(long.Parse(r[0]), r[1])).ToList()
                : new List<KeyValuePair<long, string>>();
            HashSet<string> varListed = new HashSet<string>(varIndex.Select(r => r.Value));
            foreach (clsHeldItem varItem in pList.Where(r => r.Family == pFamily && !varListed.Contains(r.File) && funcIsInterested(pList, r, pCnpj)))
                varIndex.Add(funcAppend(varPath, varIndex, varItem.File));
            return varIndex;
        }

        /// <summary>Gives an item held already a new NSU for the CNPJ (a whole NF-e after a manifestation).</summary>
        public void funcRedeliver(List<clsHeldItem> pList, string pFamily, string pCnpj, string pFile)
        {
            funcAppend(funcIndexPath(pFamily, pCnpj), funcGetIndex(pList, pFamily, pCnpj), pFile);
        }

        private static KeyValuePair<long, string> funcAppend(string pPath, List<KeyValuePair<long, string>> pIndex, string pFile)
        {
            KeyValuePair<long, string> varLine = new KeyValuePair<long, string>((pIndex.Count == 0 ? 0 : pIndex.Max(r => r.Key)) + 1, pFile);
            System.IO.File.AppendAllText(pPath, varLine.Key + ";" + varLine.Value + "\n");
            return varLine;
        }

        public bool funcFileExists(string pFile)
        {
            return System.IO.File.Exists(Path.Combine(_Folder, pFile));
        }

        public void funcSave(string pFile, string pXml)
        {
            System.IO.File.WriteAllText(Path.Combine(_Folder, pFile), pXml, new UTF8Encoding(false));
        }

        /// <summary>Next protocol number: type 1, the organ's code, the year and a counter kept in the folder.</summary>
        public string funcNextProtocol(string pOrgao)
        {
            string varPath = Path.Combine(_Folder, "protocolo.seq");
            long varSeq = (System.IO.File.Exists(varPath) ? long.Parse(System.IO.File.ReadAllText(varPath).Trim()) : 0) + 1;
            System.IO.File.WriteAllText(varPath, varSeq.ToString());
            return "1" + (pOrgao ?? "91").PadLeft(2, '0').Substring(0, 2) + DateTime.Now.ToString("yy") + varSeq.ToString("D10");
        }

        /// <summary>Null when the element carries an XML-DSig signature that verifies with its own certificate, else the reason.</summary>
        public static string funcCheckSignature(XmlElement pSigned)
        {
            XmlElement varSig = pSigned.ChildNodes.OfType<XmlElement>().FirstOrDefault(r => r.LocalName == "Signature");
            if (varSig == null) return "Evento sem assinatura digital";
            XmlDocument varDoc = new XmlDocument { PreserveWhitespace = true };
            varDoc.LoadXml(pSigned.OuterXml);
            XmlElement varSigCopy = varDoc.DocumentElement.ChildNodes.OfType<XmlElement>().First(r => r.LocalName == "Signature");
            string varCert = funcText(varSigCopy, "X509Certificate");
            if (string.IsNullOrEmpty(varCert)) return "Certificado da assinatura não informado";
            try
            {
                SignedXml varSx = new SignedXml(varDoc);
                varSx.LoadXml(varSigCopy);
                // Passing true to CheckSignature checks only the signature against the certificate
                // it carries, not that certificate's validity or chain; the tax authorities also
                // reject events signed with a certificate that is expired or outside the chain
                // they trust.
                return varSx.CheckSignature(new X509Certificate2(Convert.FromBase64String(varCert)), true) ? null : "Assinatura difere do calculado";
            }
            catch (Exception ex)
            {
                return "Assinatura inválida: " + ex.Message;
            }
        }

        public static string funcZip(string pText)
        {
            using (MemoryStream varMs = new MemoryStream())
            {
                using (GZipStream varGz = new GZipStream(varMs, CompressionMode.Compress))
                {
                    byte[] varBytes = Encoding.UTF8.GetBytes(pText);
                    varGz.Write(varBytes, 0, varBytes.Length);
                }
                return Convert.ToBase64String(varMs.ToArray());
            }
        }

        public static string funcUnzip(string pBase64)
        {
            using (GZipStream varGz = new GZipStream(new MemoryStream(Convert.FromBase64String(pBase64)), CompressionMode.Decompress))
            using (StreamReader varReader = new StreamReader(varGz, Encoding.UTF8))
                return varReader.ReadToEnd();
        }
    }
}
