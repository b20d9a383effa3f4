// Stand-in for the web API of Omie (app.omie.com.br, see clsChannelApisServer): only the routes the program
// calls (clsOmieService), JSON-RPC posts {call, app_key, app_secret, param:[{...}]}:
//   /api/v1/contador/xml/   ListarDocumentos {nPagina, nRegPorPagina, dEmiInicial, dEmiFinal (dd/MM/yyyy), cModelo, cOperacao}
//   /api/v1/produtos/nfe|cte|nfce|sat/   ImportarNFe|ImportarCTe|ImportarNFCe|ImportarCfeSat (the XML entity-escaped, its MD5)
// Data (<data folder>/omie):
//   <app_key>/app.json         the account: {"app_secret": "...", "cnpj": "<the company's CNPJ>"}; an app key without it
//                              or another secret is refused (HTTP 500, a fault as Omie answers)
//   <app_key>/xml/*.xml        the documents the account holds; listed by the model (<mod>), the emission day
//                              (<dhEmi>/<dEmi>) and the operation: 1 (saída) issued by the account's CNPJ, 0 (entrada) else;
//                              served entity-escaped in cXml, page by page; an empty page is the fault SOAP-ENV:Client-5113
//                              (the one clsOmieService takes for no error); the other fault numbers are this replacement's own
//   <app_key>/importados/<nfe|cte|nfce|sat>/<key>.xml and .json   what was imported (the XML, the param posted);
//                              a key imported before is refused
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace stubs.ChannelApis
{
    public class clsOmieApi : clsServiceBase
    {
        private static readonly Dictionary<string, string> _ImportList = new Dictionary<string, string>
        { { "nfe", "ImportarNFe" }, { "cte", "ImportarCTe" }, { "nfce", "ImportarNFCe" }, { "sat", "ImportarCfeSat" } };
        private readonly object _Lock = new object();

        public override int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, out string pContentType)
        {
            pContentType = "application/json; charset=utf-8";
            string varOut;
            int varStatus = funcCall(pRequest.Url.AbsolutePath.Trim('/').ToLower(), Encoding.UTF8.GetString(pBody), out varOut);
            pOut = Encoding.UTF8.GetBytes(varOut);
            return varStatus;
        }

        private static int funcFault(string pCode, string pText, out string pOut)
        {
            pOut = JsonConvert.SerializeObject(new { faultstring = "ERROR: " + pText, faultcode = "SOAP-ENV:Client-" + pCode });
            return 500;
        }

        private int funcCall(string pPath, string pBody, out string pOut)
        {
            JObject varRoot;
            try { varRoot = JObject.Parse(pBody); } catch { return funcFault("1", "Requisição inválida (JSON).", out pOut); }
            string varCall = (string)varRoot["call"] ?? "", varKey = (string)varRoot["app_key"] ?? "";
            JObject varParam = (varRoot["param"] as JArray)?.FirstOrDefault() as JObject ?? new JObject();
            string varDir = Path.Combine(Folder, Regex.Replace(varKey, "[^A-Za-z0-9_-]", "_"));
            string varAppFile = Path.Combine(varDir, "app.json");
            JObject varApp = varKey != "" && File.Exists(varAppFile) ? JObject.Parse(File.ReadAllText(varAppFile)) : null;
            if (varApp == null || (string)varApp["app_secret"] != (string)varRoot["app_secret"])
                return funcFault("101", "A chave de acesso não está preenchida ou não é válida!", out pOut);

            if (pPath == "api/v1/contador/xml" && varCall == "ListarDocumentos")
                return funcList(varDir, (string)varApp["cnpj"] ?? "", varParam, out pOut);
            string varService = pPath.StartsWith("api/v1/produtos/") ? pPath.Substring(16) : "";
            if (_ImportList.TryGetValue(varService, out string varImport) && varImport == varCall)
                return funcImport(varDir, varService, varParam, out pOut);
            return funcFault("2", $"Método [{varCall}] não encontrado em /{pPath}/.", out pOut);
        }

        private static string funcTag(string pXml, string pPattern)
        {
            Match varMatch = Regex.Match(pXml, pPattern, RegexOptions.Singleline);
            return varMatch.Success ? varMatch.Groups[1].Value : "";
        }

        private static DateTime funcDay(string pText, string pFormat)
        {
            DateTime.TryParseExact(pText, pFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime varDay);
            return varDay;
        }

        private static string funcKey(string pXml) => funcTag(pXml, "Id=\"(?:NFe|CTe|CFe)(\\d{44})\"");

        private static string funcEncode(string pXml) => pXml.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
            .Replace("'", "&apos;").Replace("\"", "&quot;").Replace("|", "&#124;");

        private static string funcDecode(string pText) => pText.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&apos;", "'")
            .Replace("&quot;", "\"").Replace("&#124;", "|").Replace("&amp;", "&");

        private int funcList(string pDir, string pCnpj, JObject pParam, out string pOut)
        {
            DateTime varFrom = funcDay((string)pParam["dEmiInicial"], "dd/MM/yyyy"), varTo = funcDay((string)pParam["dEmiFinal"], "dd/MM/yyyy");
            string varModel = (string)pParam["cModelo"] ?? "", varOper = (string)pParam["cOperacao"] ?? "";
            long varPage = Math.Max(1, (long?)pParam["nPagina"] ?? 1), varSize = Math.Max(1, (long?)pParam["nRegPorPagina"] ?? 50);
            string varXmlDir = Path.Combine(pDir, "xml");
            List<string> varList = (Directory.Exists(varXmlDir) ? Directory.GetFiles(varXmlDir, "*.xml") : new string[0])
                .OrderBy(f => f, StringComparer.Ordinal).Select(File.ReadAllText).Where(x =>
                {
                    string varEmi = funcTag(x, "<dhEmi>(\\d{4}-\\d{2}-\\d{2})"), varDEmi = funcTag(x, "<dEmi>(\\d{8})</dEmi>");
                    DateTime varDay = varEmi != "" ? funcDay(varEmi, "yyyy-MM-dd") : funcDay(varDEmi, "yyyyMMdd");
                    string varOperDoc = funcTag(x, "<emit>\\s*<CNPJ>(\\d+)</CNPJ>") == pCnpj ? "1" : "0";
                    return funcTag(x, "<mod>(\\d+)</mod>") == varModel && varDay >= varFrom && varDay <= varTo && varOperDoc == varOper;
                }).ToList();
            var varPageList = varList.Skip((int)((varPage - 1) * varSize)).Take((int)varSize)
                .Select(x => new { nChave = funcKey(x), cXml = funcEncode(x), cStatus = funcTag(x, "<infProt[^>]*>.*?<cStat>(\\d+)</cStat>") }).ToList();
            if (varPageList.Count == 0)
                return funcFault("5113", $"Não existem registros para a página [{varPage}]!", out pOut);
            pOut = JsonConvert.SerializeObject(new
            {
                nPagina = varPage,
                nTotPaginas = (varList.Count + varSize - 1) / varSize,
                nRegistros = varPageList.Count,
                nTotRegistros = varList.Count,
                documentosEncontrados = varPageList
            });
            return 200;
        }

        private int funcImport(string pDir, string pService, JObject pParam, out string pOut)
        {
            // The XML and its MD5 under the names of each call (clsOmiePostNFeModel, ...CTe, ...NFCe, ...CFeSat).
            JProperty varXmlProp = pParam.Properties().FirstOrDefault(p => Regex.IsMatch(p.Name, "^(cXml|nfceXml|satXml)"));
            JProperty varMd5Prop = pParam.Properties().FirstOrDefault(p => Regex.IsMatch(p.Name, "^(cMd5|nfceMd5|satMd5)"));
            string varSent = (string)varXmlProp?.Value ?? "";
            string varMd5 = BitConverter.ToString(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(varSent))).Replace("-", "").ToLowerInvariant();
            if (varSent == "" || (string)varMd5Prop?.Value != varMd5)
                return funcFault("3", "O MD5 informado não confere com o XML enviado.", out pOut);
            string varXml = funcDecode(varSent), varKey = funcKey(varXml);
            if (varKey == "")
                return funcFault("4", "XML inválido: chave de acesso não encontrada.", out pOut);
            string varOutDir = Path.Combine(pDir, "importados", pService);
            lock (_Lock)
            {
                Directory.CreateDirectory(varOutDir);
                if (File.Exists(Path.Combine(varOutDir, varKey + ".xml")))
                    return funcFault("5", $"O documento de chave [{varKey}] já foi importado!", out pOut);
                File.WriteAllText(Path.Combine(varOutDir, varKey + ".xml"), varXml);
                File.WriteAllText(Path.Combine(varOutDir, varKey + ".json"), pParam.ToString());
                pOut = JsonConvert.SerializeObject(new { nIdDocumento = Directory.GetFiles(varOutDir, "*.xml").Length, cChave = varKey, cCodStatus = "0", cDesStatus = "Documento importado com sucesso!" });
            }
            return 200;
        }
    }
}
