using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Base for the PDF generators (DANFE, DACTE, DAMDFE, events). Each subclass supplies
    /// funcGenerateAsync / funcGetReportAsync; this class holds the file path of the PDF, the copy
    /// to the output folders and the reading of the XML into the document-library classes.
    /// </summary>
    public abstract class clsAbsPdfObject
    {
        #region PROPRIEDADES

        /// <summary>
        /// XML handler of the document model; gives the local path of the stored XML.
        /// </summary>
        protected intXmlObject _XmlObject;

        protected clsDFeCodes _clsDFeCodes = new clsDFeCodes();

        #endregion

        #region MÉTODOS VIRTUAIS

        /// <summary>
        /// Generates the PDF and returns its path under "FILEPATH". Models without a generator
        /// throw NotImplementedException, which the callers report as a warning.
        /// </summary>
        public virtual Task<clsReturn> funcGenerateAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the prepared report under "Object", for printing.
        /// </summary>
        public virtual Task<clsReturn> funcGetReportAsync(FilialView pclsFilial, string pChave, Document pclsDoc)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region MÉTODOS

        /// <summary>
        /// Path of the PDF of a key: the branch's folder (by CNPJ) and the key with ".pdf".
        /// Only builds the path; funcPdfExist tells whether the file is there.
        /// </summary>
        public string funcGetFilePath(FilialView pclsFilial, string pChave)
        {
            string varCNPJ = clsFunction.funcGetValue(pclsFilial?.CNPJ, clsDataGeral.funcGetFilialDummnyIdnt());
            return clsFunction.funcFixFilePath(new clsFileManager().funcGetFolderPath(varCNPJ) + @"\" + pChave + ".pdf");
        }

        /// <summary>
        /// One lock per PDF file: the send tasks of a document run side by side and each rebuilds
        /// the same file, so a task holds it from the generation until it has sent the file.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _FileLockList = new ConcurrentDictionary<string, SemaphoreSlim>();

        public static async Task<SemaphoreSlim> funcLockFileAsync(string pFilePath)
        {
            SemaphoreSlim varLock = _FileLockList.GetOrAdd(pFilePath, r => new SemaphoreSlim(1, 1));
            await varLock.WaitAsync();
            return varLock;
        }

        public bool funcPdfExist(FilialView pclsFilial, string pChave)
        {
            return File.Exists(funcGetFilePath(pclsFilial, pChave));
        }

        /// <summary>
        /// Generates the PDF and copies it to every destination folder and file name the folder
        /// template gives (as the XML and EDI downloads do).
        /// </summary>
        public async Task<clsReturn> funcDownloadAsync(FilialView pclsFilial, string pChave, string pFolderPath, Document pclsDoc)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            try
            {
                varclsReturnFunc = await funcGenerateAsync(pclsFilial, pChave, pclsDoc);
                if (varclsReturnFunc.HasError)
                    return varclsReturnFunc;

                string varFilePathOrigin = varclsReturnFunc.GetValue("FILEPATH");
                if (!File.Exists(varFilePathOrigin))
                {
                    string varMessage = "Arquivo PDF não encontrado " + varFilePathOrigin;
                    varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage));
                    return varclsReturnFunc;
                }

                string varRootDestin = pFolderPath + "\\";
                var varDestList = await clsSrvGeral.funcGetFolderPathAsync(null, varRootDestin, varFilePathOrigin, pChave, pclsFilial.CNPJ, "PDF", pclsDoc);
                foreach (string varDestItem in varDestList)
                {
                    var varFileNameList = await clsSrvGeral.funcGetFileNameAsync(null, varRootDestin, varFilePathOrigin, pChave, pclsFilial.CNPJ, "PDF", pclsDoc);
                    foreach (var varFileName in varFileNameList)
                    {
                        string varFilePathDest = clsFunction.funcFixFilePath(varDestItem + "\\" + varFileName);
                        File.Copy(varFilePathOrigin, varFilePathDest, true);
                    }
                }
            }
            catch (Exception e)
            {
                string varMessage = "Não foi possível gerar o PDF para o documento " + pChave;
                varclsReturnFunc.AddMessage(new clsMessage("E", "9999", varMessage, e));
            }
            return varclsReturnFunc;
        }

        /// <summary>
        /// Reads the XML file into a document-library class. The first read takes the file as it
        /// is; the retry reads it again looking for the class's root element anywhere in the file
        /// (a proc inside a wrapper or an envelope), without control characters.
        /// </summary>
        protected T GetDoc<T>(string pXmlPath, bool pRetry = false) where T : class
        {
            if (!pRetry)
                return global::DFe.Utils.FuncoesXml.ArquivoXmlParaClasse<T>(pXmlPath);

            XmlRootAttribute varRoot = (XmlRootAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlRootAttribute));
            string varRootName = clsFunction.funcGetValue(varRoot?.ElementName, typeof(T).Name);
            XmlDocument varXmlDoc = new XmlDocument();
            varXmlDoc.LoadXml(funcRemoveCaracter(File.ReadAllText(pXmlPath)));
            XmlNode varNode = varXmlDoc.GetElementsByTagName(varRootName).Cast<XmlNode>().FirstOrDefault()
                              ?? varXmlDoc.GetElementsByTagName("*").Cast<XmlNode>().FirstOrDefault(r => clsFunction.IsEqual(r.LocalName, varRootName, true));
            if (varNode == null)
                throw new Exception("Elemento " + varRootName + " não encontrado no XML " + pXmlPath);
            return global::DFe.Utils.FuncoesXml.XmlStringParaClasse<T>(varNode.OuterXml);
        }

        /// <summary>
        /// The event printed for an event file key "chave-tpEvento-nSeqEvento": its type
        /// (Cancel, CCe, Suframa, NFeAverbConf, CTeDesSrv, NFeManDest), code, sequence and
        /// description. Other events are not to be printed (IsToExec false).
        /// </summary>
        protected clsEvtAction funcGetEvtAction(string pChave)
        {
            string[] varParts = clsFunction.funcGetValue(pChave, "").Split('-');
            clsEvtAction varclsEvtAction = new clsEvtAction
            {
                EvtCode = varParts.Length > 1 ? varParts[1] : string.Empty,
                EvtSeqc = varParts.Length > 2 ? varParts[2] : string.Empty
            };
            string varModel = clsFunction.funcGetDFeModel(clsFunction.funcGetDFeKey(pChave));
            varclsEvtAction.EvtDesc = _clsDFeCodes.GetEventDesc(varModel, varclsEvtAction.EvtCode);

            if (_clsDFeCodes.IsDocCancel(varclsEvtAction.EvtCode))
                varclsEvtAction.EvtType = "Cancel";
            else if (_clsDFeCodes.IsCorrectionLetter(varclsEvtAction.EvtCode))
                varclsEvtAction.EvtType = "CCe";
            else if (_clsDFeCodes.IsEventSuframa(varclsEvtAction.EvtCode))
                varclsEvtAction.EvtType = "Suframa";
            else if (_clsDFeCodes.IsNFeAverbConfirm(varclsEvtAction.EvtCode))
                varclsEvtAction.EvtType = "NFeAverbConf";
            else if (_clsDFeCodes.IsCTeDisagree(varclsEvtAction.EvtCode))
                varclsEvtAction.EvtType = "CTeDesSrv";
            else if (_clsDFeCodes.IsEventManifest(varclsEvtAction.EvtCode))
                varclsEvtAction.EvtType = "NFeManDest";
            varclsEvtAction.IsToExec = !clsFunction.IsEmpty(varclsEvtAction.EvtType);
            return varclsEvtAction;
        }

        /// <summary>
        /// True when the report could not be built (no report, or no page prepared), so the XML
        /// should be read again in retry mode.
        /// </summary>
        protected bool DoRetry(FastReport.Report pReport)
        {
            try
            {
                return pReport == null || !pReport.Prepare();
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Drops control characters (other than line breaks and tabs) that the report and the
        /// XML reader reject.
        /// </summary>
        protected string funcRemoveCaracter(string pText)
        {
            if (pText == null) return pText;
            StringBuilder varBuilder = new StringBuilder(pText.Length);
            foreach (char varChar in pText)
            {
                if (!char.IsControl(varChar) || varChar == '\r' || varChar == '\n' || varChar == '\t')
                    varBuilder.Append(varChar);
            }
            return varBuilder.ToString();
        }

        #endregion
    }
}
