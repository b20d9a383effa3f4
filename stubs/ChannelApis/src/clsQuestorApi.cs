// Stand-in for the web API of Questor SYN (syn.questor.com.br, see clsChannelApisServer): only the route the program
// calls (clsQuestorService): POST /api/v2/docfiscal/inserir with "Authorization: Bearer <token>" and
// {cnpjCliente, entradaSaidaEnum, tipoDocFiscal, dataDocumento, permissao:[...], xmls:[...]}, answered
// {success, message:[...], data}.
// Data (<data folder>/questor):
//   tokens.txt                        the tokens the service knows, one a line; any other is refused (HTTP 401)
//   inserir/<cnpjCliente>/<key>.xml   each XML inserted, beside <key>.json (the request without its XML);
//                                     a key inserted before for that client is refused (success false)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace stubs.ChannelApis
{
    public class clsQuestorApi : clsServiceBase
    {
        private readonly object _Lock = new object();

        public override int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, out string pContentType)
        {
            pContentType = "application/json; charset=utf-8";
            int varStatus = funcInsert(pRequest, Encoding.UTF8.GetString(pBody), out object varAnswer);
            pOut = varAnswer == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(varAnswer));
            return varStatus;
        }

        private static object funcAnswer(bool pSuccess, string pMessage, object pData = null) => new { success = pSuccess, message = new[] { pMessage }, data = pData };

        private int funcInsert(HttpListenerRequest pRequest, string pBody, out object pAnswer)
        {
            pAnswer = null;
            if (pRequest.HttpMethod != "POST" || !pRequest.Url.AbsolutePath.TrimEnd('/').Equals("/api/v2/docfiscal/inserir", StringComparison.OrdinalIgnoreCase))
                return 404;
            string varAuth = pRequest.Headers["Authorization"] ?? "", varTokenFile = Path.Combine(Folder, "tokens.txt");
            string varToken = varAuth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? varAuth.Substring(7).Trim() : "";
            if (varToken == "" || !File.Exists(varTokenFile) || !File.ReadAllLines(varTokenFile).Any(l => l.Trim() == varToken))
            { pAnswer = funcAnswer(false, "Token inválido ou expirado."); return 401; }

            JObject varDoc;
            try { varDoc = JObject.Parse(pBody); } catch { pAnswer = funcAnswer(false, "Requisição inválida."); return 400; }
            string varClient = Regex.Replace((string)varDoc["cnpjCliente"] ?? "", "[^0-9]", "");
            string[] varXmlList = (varDoc["xmls"] as JArray)?.Select(x => (string)x).ToArray() ?? new string[0];
            if (varClient == "" || varXmlList.Length == 0)
            { pAnswer = funcAnswer(false, "Informe cnpjCliente e ao menos um XML."); return 400; }

            string varDir = Path.Combine(Folder, "inserir", varClient);
            varDoc.Remove("xmls");
            lock (_Lock)
            {
                Directory.CreateDirectory(varDir);
                string[] varKeyList = varXmlList.Select(x => Regex.Match(x ?? "", "Id=\"(?:NFe|CTe|CFe|MDFe)(\\d{44})\"").Groups[1].Value).ToArray();
                string varBad = varKeyList.FirstOrDefault(k => k == "" || File.Exists(Path.Combine(varDir, k + ".xml")));
                if (varBad != null)
                { pAnswer = funcAnswer(false, varBad == "" ? "XML sem chave de acesso." : $"Documento {varBad} já inserido para o cliente {varClient}."); return 200; }
                for (int i = 0; i < varKeyList.Length; i++)
                {
                    File.WriteAllText(Path.Combine(varDir, varKeyList[i] + ".xml"), varXmlList[i]);
                    File.WriteAllText(Path.Combine(varDir, varKeyList[i] + ".json"), varDoc.ToString());
                }
                int varCount = Directory.GetFiles(Path.Combine(Folder, "inserir"), "*.xml", SearchOption.AllDirectories).Length;
                pAnswer = funcAnswer(true, "Documento(s) inserido(s) com sucesso.", varKeyList.Select((k, i) => new { docFiscalId = varCount - varKeyList.Length + i + 1 }));
            }
            return 200;
        }
    }
}
