using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace data.fiscal.io
{
    /// <summary>
    /// Arquivos guardados no banco (tabela docbinary; chave DocName): XML e PDF dos documentos
    /// quando Configuration.DbaFileStore é "DBASRV", arquivos SPED, plug-ins, imagens de banners,
    /// JSON e arquivos da DU-E.
    /// </summary>
    public class clsDataDocBinary : clsAbsEngineer
    {
        public clsDataDocBinary() : base() { }
        public clsDataDocBinary(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>Nome do arquivo de um caminho com "\" ou "/".</summary>
        public static string funcGetDocName(string pFilePath)
        {
            if (string.IsNullOrEmpty(pFilePath)) return "";
            int varPos = pFilePath.LastIndexOfAny(new[] { '\\', '/' });
            return varPos < 0 ? pFilePath : pFilePath.Substring(varPos + 1);
        }

        /// <summary>Grava o conteúdo com o nome (inclui ou substitui); devolve as linhas gravadas.</summary>
        public async Task<int> funcPutAsync(string pDocName, byte[] pContent)
        {
            if (string.IsNullOrEmpty(pDocName)) return 0;
            await funcSaveAsync(new DocBinary { DocName = pDocName, Content = pContent ?? new byte[0] });
            return 1;
        }

        /// <summary>Grava o arquivo local pFilePath com o nome pDocName.</summary>
        public async Task<int> funcPutAsync(string pDocName, string pFilePath)
        {
            byte[] varContent = await Task.Run(() => File.ReadAllBytes(util.fiscal.io.clsFunction.funcFixFilePath(pFilePath)));
            return await funcPutAsync(pDocName, varContent);
        }

        /// <summary>Grava o XML com o nome do arquivo do caminho.</summary>
        public Task<int> funcPutAsync(string pFilePath, XmlDocument pXmlDoc)
        {
            if (pXmlDoc == null) return Task.FromResult(0);
            using (MemoryStream varStream = new MemoryStream())
            {
                pXmlDoc.Save(varStream);
                return funcPutAsync(funcGetDocName(pFilePath), varStream.ToArray());
            }
        }

        /// <summary>Grava o conteúdo do stream (desde o início) com o nome do arquivo do caminho.</summary>
        public Task<int> funcPutAsync(string pFilePath, Stream pStream)
        {
            if (pStream == null) return Task.FromResult(0);
            using (MemoryStream varStream = new MemoryStream())
            {
                if (pStream.CanSeek) pStream.Position = 0;
                pStream.CopyTo(varStream);
                return funcPutAsync(funcGetDocName(pFilePath), varStream.ToArray());
            }
        }

        /// <summary>
        /// O conteúdo guardado com o nome (pIsFilePath: o nome é o do arquivo do caminho), ou
        /// null.
        /// </summary>
        public async Task<MemoryStream> funcGetAsync(string pDocName, bool pIsFilePath)
        {
            string varDocName = pIsFilePath ? funcGetDocName(pDocName) : pDocName;
            DocBinary varItem = await funcGetItemAsync<DocBinary>("docname = @DocName", new { DocName = varDocName ?? "" });
            if (varItem == null || varItem.Content == null) return null;
            return new MemoryStream(varItem.Content);
        }

        /// <summary>
        /// Escreve o conteúdo guardado com o nome no arquivo local; devolve o caminho, ou null se
        /// o nome não está no banco.
        /// </summary>
        public async Task<string> funcGetInLocalAsync(string pDocName, string pFilePath)
        {
            DocBinary varItem = await funcGetItemAsync<DocBinary>("docname = @DocName", new { DocName = pDocName ?? "" });
            if (varItem == null || varItem.Content == null) return null;
            string varPath = util.fiscal.io.clsFunction.funcFixFilePath(pFilePath);
            string varFolder = Path.GetDirectoryName(varPath);
            if (!string.IsNullOrEmpty(varFolder)) Directory.CreateDirectory(varFolder);
            await Task.Run(() => File.WriteAllBytes(varPath, varItem.Content));
            return varPath;
        }

        /// <summary>Apaga o arquivo guardado com o nome; true se existia.</summary>
        public async Task<bool> funcDeleteAsync(string pDocName)
        {
            if (string.IsNullOrEmpty(pDocName)) return false;
            return await funcDeleteByWhereAsync<DocBinary>("docname = @DocName", new { DocName = pDocName }) > 0;
        }

        /// <summary>Apaga os arquivos com os nomes; devolve as linhas apagadas.</summary>
        public async Task<int> funcDeleteByNameListAsync(IEnumerable<string> pNameList)
        {
            int varTotal = 0;
            List<string> varList = (pNameList ?? Enumerable.Empty<string>()).Where(r => !string.IsNullOrEmpty(r)).Distinct().ToList();
            for (int i = 0; i < varList.Count; i += 500)
            {
                Dictionary<string, object> varParams = clsDataSqlList.funcParams();
                varTotal += await funcDeleteByWhereAsync<DocBinary>(clsDataSqlList.funcIn("docname", varList.Skip(i).Take(500), varParams), varParams);
            }
            return varTotal;
        }

        /// <summary>Apaga o XML (completo e resumo) e o PDF guardados dos documentos.</summary>
        public Task<int> funcReleaseDocFiscalAsync(List<Document> pDocList)
        {
            return funcDeleteByNameListAsync((pDocList ?? new List<Document>()).SelectMany(r => new[]
            {
                clsDataGeral.funcGetFileName(r.Chave, false, "XML"), clsDataGeral.funcGetFileName(r.Chave, true, "XML"), clsDataGeral.funcGetFileName(r.Chave, false, "PDF")
            }));
        }

        /// <summary>Apaga os arquivos SPED guardados (pelo DocIdnt) dos arquivos fiscais.</summary>
        public Task<int> funcReleaseAuditAsync(List<DocFiscal> pDocFiscalList)
        {
            return funcDeleteByNameListAsync(pDocFiscalList?.Select(r => r.DocIdnt));
        }

        /// <summary>Apaga os JSON guardados (GuidJsonBin) das DU-E.</summary>
        public Task<int> funcReleaseDueHeaderAsync(List<DueHeader> pDueHeaderList)
        {
            return funcDeleteByNameListAsync(pDueHeaderList?.Select(r => r.GuidJsonBin));
        }

        /// <summary>Apaga os arquivos guardados (DocLink) dos documentos ligados às DU-E, até pLimit por comando.</summary>
        public async Task<int> funcReleaseDueLinkAsync(List<DueLink> pDueLinkList, int pLimit)
        {
            List<string> varNames = (pDueLinkList ?? new List<DueLink>()).Select(r => r.DocLink).ToList();
            int varSize = pLimit > 0 ? pLimit : 500;
            int varTotal = 0;
            for (int i = 0; i < varNames.Count; i += varSize) varTotal += await funcDeleteByNameListAsync(varNames.Skip(i).Take(varSize));
            return varTotal;
        }
    }
}
