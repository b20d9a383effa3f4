// Stand-in for the web API of Bling (see clsChannelApisServer): only the routes the program calls
// (clsBlingService, clsReceiverByBling), answered from <data folder>/bling:
//   tokens          the access tokens the account accepts (the Bearer the program sends), one a line
//   nfe/*.xml       the account's NF-e, nfce/*.xml its NFC-e, nfse/*.xml its NFS-e
// A document's key is the number of its Id attribute (infNFe Id="NFe...", infNFSe Id="NFS..."), else
// its file name without .xml; its date is the day of its first dhEmi (or dEmi), else the file's date.
//   GET api.bling.com.br/Api/v3/{nfe|nfce|nfse}?pagina=&limite=&dataEmissaoInicial=&dataEmissaoFinal=[&tipo=0|1]
//       {"data":[{id, tipo, situacao, numero, dataEmissao, dataOperacao, chaveAcesso}]}: the documents of
//       that folder issued between the two days (both included; tipo = the NF-e's tpNF), in file-name
//       order, page pagina of limite (at most 100); an empty "data" after the last page
//   GET www.bling.com.br/relatorios/{nfe|nfce|nfse}.xml.php?chaveAcesso=<key>   the XML of the key (404 unknown)
// A request whose Bearer is not in tokens is refused with 401 and Bling's invalid_token error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace stubs.ChannelApis
{
    public class clsBlingApi : clsServiceBase
    {
        private static readonly string[] _TypeList = { "nfe", "nfce", "nfse" };

        public override int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, out string pContentType)
        {
            pOut = new byte[0];
            pContentType = "application/json; charset=utf-8";
            string varPath = pRequest.Url.AbsolutePath.Trim('/').ToLower();
            bool varApi = clsChannelApisServer.funcHost(pRequest).StartsWith("api.", StringComparison.OrdinalIgnoreCase);
            string varType = varApi ? (varPath.StartsWith("api/v3/") ? varPath.Substring(7) : "") : Regex.Match(varPath, "^relatorios/(\\w+)\\.xml\\.php$").Groups[1].Value;
            if (pRequest.HttpMethod != "GET" || !_TypeList.Contains(varType)) return 404;

            if (!funcIsTokenValid(Folder, pRequest))
            {
                pOut = Encoding.UTF8.GetBytes("{\"error\":{\"type\":\"invalid_token\",\"message\":\"invalid_token\",\"description\":\"The access token provided is invalid\"}}");
                return 401;
            }

            List<clsDocFile> varDocs = clsDocFile.funcGetList(Path.Combine(Folder, varType));
            if (!varApi)
            {
                clsDocFile varDoc = varDocs.FirstOrDefault(r => r.Key == pRequest.QueryString["chaveAcesso"]);
                if (varDoc == null) return 404;
                pOut = File.ReadAllBytes(varDoc.File);
                pContentType = "application/xml; charset=utf-8";
                return 200;
            }

            string varBegin = (pRequest.QueryString["dataEmissaoInicial"] ?? "").PadRight(10).Substring(0, 10);
            string varEnd = (pRequest.QueryString["dataEmissaoFinal"] ?? "9999-12-31").PadRight(10).Substring(0, 10);
            string varTipo = pRequest.QueryString["tipo"];
            int varPage = Math.Max(1, int.TryParse(pRequest.QueryString["pagina"], out int varValue) ? varValue : 1);
            int varLimit = Math.Min(100, Math.Max(1, int.TryParse(pRequest.QueryString["limite"], out varValue) ? varValue : 100));
            var varList = varDocs.Select((r, i) => new { Doc = r, Id = i + 1 })
                .Where(r => string.CompareOrdinal(r.Doc.Date, varBegin) >= 0 && string.CompareOrdinal(r.Doc.Date, varEnd) <= 0 && (string.IsNullOrEmpty(varTipo) || r.Doc.Tipo == varTipo))
                .Skip((varPage - 1) * varLimit).Take(varLimit)
                .Select(r => new { id = r.Id, tipo = int.Parse(r.Doc.Tipo), situacao = 5, numero = r.Doc.Number, dataEmissao = r.Doc.Date + " 00:00:00", dataOperacao = r.Doc.Date + " 00:00:00", chaveAcesso = r.Doc.Key });
            pOut = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { data = varList }));
            return 200;
        }

        /// <summary>The Bearer of the request is one of the lines of pFolder/tokens.</summary>
        internal static bool funcIsTokenValid(string pFolder, HttpListenerRequest pRequest)
        {
            string varAuth = pRequest.Headers["Authorization"] ?? "";
            string varFile = Path.Combine(pFolder, "tokens");
            return varAuth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && File.Exists(varFile)
                && File.ReadAllLines(varFile).Select(r => r.Trim()).Where(r => r.Length > 0).Contains(varAuth.Substring(7).Trim());
        }
    }

    /// <summary>A document file of a replacement's folder: its key, day of issue (yyyy-MM-dd), NF-e tpNF and number.</summary>
    internal class clsDocFile
    {
        public string File, Key, Date, Tipo, Number;

        public static List<clsDocFile> funcGetList(string pFolder)
        {
            if (!Directory.Exists(pFolder)) return new List<clsDocFile>();
            return Directory.GetFiles(pFolder, "*.xml").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).Select(funcRead).ToList();
        }

        private static string funcGetTag(string pXml, string pTag)
        {
            Match varMatch = Regex.Match(pXml, "<(?:\\w+:)?" + pTag + ">([^<]*)<");
            return varMatch.Success ? varMatch.Groups[1].Value.Trim() : "";
        }

        public static clsDocFile funcRead(string pFile)
        {
            string varXml = System.IO.File.ReadAllText(pFile);
            Match varKey = Regex.Match(varXml, "Id=\"(?:NFe|CTe|MDFe|NFS)(\\d+)\"");
            string varDate = funcGetTag(varXml, "dhEmi");
            if (varDate.Length < 10) varDate = funcGetTag(varXml, "dEmi");
            string varTipo = funcGetTag(varXml, "tpNF");
            string varNumber = funcGetTag(varXml, "nNF");
            return new clsDocFile
            {
                File = pFile,
                Key = varKey.Success ? varKey.Groups[1].Value : Path.GetFileNameWithoutExtension(pFile),
                Date = varDate.Length >= 10 ? varDate.Substring(0, 10) : System.IO.File.GetLastWriteTime(pFile).ToString("yyyy-MM-dd"),
                Tipo = varTipo == "0" ? "0" : "1",
                Number = varNumber.Length > 0 ? varNumber : funcGetTag(varXml, "nNFSe")
            };
        }
    }
}
