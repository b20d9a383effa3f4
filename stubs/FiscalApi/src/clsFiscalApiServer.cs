// Stand-in for the product's own cloud API (the base address of the parameter FiscalApi-Url).
// Only the routes the service calls, answered from the data folder:
//   dfe/<CNPJ>/*.xml        documents addressed to the company (batch scan, key lists)
//   dfe/<CNPJ>/<key>.pending  a key the cloud is still looking for: left out of the batch's answer until its document is there
//   dfeout/<CNPJ>/*.xml     documents the company issued (outbound list; the scan hands them to datasync)
//   batchscan/<BtsId>       the CNPJ of a paid batch scan (first line)
//   dfekey/<BthGuid>.json   the keys posted for a batch (the post answers the task of each key, RUNNING) and whether each result was received
//   datasync/items/*.json   items handed out to every installation; datasync/posted/ keeps what is posted
//   dfedistin/posted/       keeps the scan records an installation posts (v1/dfedistin/scaninst)
//   storage/<InsId>.json    the S3 access of an installation (sent encrypted with clsSecurity)
//   authtoken/<Guid>.json   a channel's access (Guid = the channel id) that v1/authtoken/getitem|newtoken/<Guid> answers
//                           (AuthTokenResponseModel; ClientUserId and TokenAccess sent encrypted, as the channel row keeps them)
//   questor/<InsId>.json    the Questor SYN token of an installation, {"Token": "..."} (v1/questor/token/{InsId}/{ContactId})
// The licence, trial and account routes always refuse; no route grants a feature.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using util.fiscal.io;

namespace stubs.FiscalApi
{
    public class clsFiscalApiServer : IDisposable
    {
        private static readonly string[] _RefusedList = { "dfedate", "device", "contact", "installation", "trial", "installfilial", "software", "invoice", "measure", "client", "market", "marketbanner" };
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _Folder;
        private readonly object _Lock = new object();

        public clsFiscalApiServer(string pAddress, string pFolder)
        {
            _Folder = pFolder;
            _Listener.Prefixes.Add(pAddress.TrimEnd('/') + "/");
        }

        public void Start()
        {
            _Listener.Start();
            Task.Run(async () =>
            {
                while (_Listener.IsListening)
                {
                    HttpListenerContext varContext;
                    try { varContext = await _Listener.GetContextAsync(); } catch { return; }
                    _ = Task.Run(() => funcHandle(varContext));
                }
            });
        }

        public void Dispose()
        {
            try { _Listener.Close(); } catch { }
        }

        private void funcHandle(HttpListenerContext pContext)
        {
            int varStatus = 500;
            string varBody;
            try
            {
                string[] varSeg = pContext.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
                string varIn = new StreamReader(pContext.Request.InputStream, Encoding.UTF8).ReadToEnd();
                varStatus = funcRoute(pContext.Request.HttpMethod, varSeg, varIn, out varBody);
            }
            catch (Exception ex) { varBody = ex.Message; }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {pContext.Request.HttpMethod} {pContext.Request.Url.AbsolutePath} -> {varStatus}");
            byte[] varBytes = Encoding.UTF8.GetBytes(varBody ?? "");
            pContext.Response.StatusCode = varStatus;
            pContext.Response.ContentType = "application/json; charset=utf-8";
            pContext.Response.ContentLength64 = varBytes.Length;
            pContext.Response.OutputStream.Write(varBytes, 0, varBytes.Length);
            pContext.Response.Close();
        }

        private int funcRoute(string pMethod, string[] pSeg, string pIn, out string pOut)
        {
            pOut = "";
            string varService = pSeg.Length > 1 && pSeg[0].Equals("v1", StringComparison.OrdinalIgnoreCase) ? pSeg[1].ToLower() : "";
            string varRoute = string.Join("/", pSeg.Skip(1).Take(2)).ToLower();
            bool varGet = pMethod == "GET";

            if (_RefusedList.Contains(varService))
            { pOut = "Licença recusada: o substituto da API não concede licença, plano nem recurso."; return 403; }
            if (varGet && varRoute == "dfelist/batchscan" && pSeg.Length == 5)
                return funcBatchScan(pSeg[3], pSeg[4], out pOut);
            if (!varGet && varRoute == "dfekey/list")
                return funcKeyPost(pIn, out pOut);
            if (varGet && varRoute == "dfekey/data" && pSeg.Length >= 6 && pSeg[3].Equals("batch", StringComparison.OrdinalIgnoreCase))
                return funcKeyData(pSeg[4], pSeg[5], out pOut);
            if (!varGet && varRoute == "dfekey/received")
                return funcKeyReceived(pIn, out pOut);
            if (varGet && varRoute == "dfedistout/list" && pSeg.Length == 8)
                return funcOutList(pSeg[5], pSeg[6], pSeg[7], out pOut);
            if (varGet && varRoute == "dfedistout/scan" && pSeg.Length == 7)
                return funcOutScan(pSeg[5], pSeg[6], out pOut);
            if (!varGet && varRoute == "datasync/list")
                return funcSyncPost(pIn, out pOut);
            if (!varGet && varRoute == "dfedistin/scaninst")
                return funcScanInstPost(pIn, out pOut);
            if (varGet && varRoute == "datasync/list" && pSeg.Length == 6)
                return funcSyncGet(pSeg[5], out pOut);
            if (varGet && varRoute == "storage/install03" && pSeg.Length == 4)
                return funcStorage(pSeg[3], out pOut);
            if (varGet && (varRoute == "authtoken/getitem" || varRoute == "authtoken/newtoken") && pSeg.Length == 4)
                return funcAuthToken(pSeg[3], out pOut);
            if (varGet && varRoute == "questor/token" && pSeg.Length == 5 && File.Exists(Path.Combine(_Folder, "questor", pSeg[3] + ".json")))
            { pOut = File.ReadAllText(Path.Combine(_Folder, "questor", pSeg[3] + ".json")); return 200; }
            return 404;
        }

        // Documents of a folder in file-name order; the position (1-based) is the NSU.
        private List<string> funcDocList(string pSub, string pCnpj)
        {
            string varDir = Path.Combine(_Folder, pSub, pCnpj);
            if (!Directory.Exists(varDir)) return new List<string>();
            return Directory.GetFiles(varDir, "*.xml").OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).Select(File.ReadAllText).ToList();
        }

        private static string funcGetKey(string pXml)
        {
            Match varMatch = Regex.Match(pXml, "Id=\"(?:NFe|CTe|MDFe)(\\d{44})\"");
            return varMatch.Success ? varMatch.Groups[1].Value : "";
        }

        private static string funcGetTag(string pXml, string pTag)
        {
            Match varMatch = Regex.Match(pXml, "<" + pTag + ">([^<]*)</" + pTag + ">");
            return varMatch.Success ? varMatch.Groups[1].Value : "";
        }

        private int funcBatchScan(string pBtsId, string pStart, out string pOut)
        {
            pOut = "";
            string varFile = Path.Combine(_Folder, "batchscan", pBtsId);
            if (!File.Exists(varFile)) return 404;
            List<string> varDocs = funcDocList("dfe", File.ReadAllLines(varFile)[0].Trim());
            int varStart = Math.Max(0, int.Parse(pStart));
            var varPage = varDocs.Skip(varStart).Take(50).Select((x, i) => new { docZip = clsCompress.funcZipTextToString(x), NSUNum = (varStart + i + 1).ToString() }).ToList();
            pOut = JsonConvert.SerializeObject(new
            {
                DFeBtsId = pBtsId,
                DFeStatCode = varPage.Count > 0 ? "138" : "137",
                DFeStatDesc = varPage.Count > 0 ? "Documento(s) localizado(s)" : "Nenhum documento localizado",
                DFeLastNSU = (varStart + varPage.Count).ToString(),
                DFeMaxNSU = varDocs.Count.ToString(),
                DocList = varPage
            });
            return 200;
        }

        private string funcKeyFile(string pGuid) => Path.Combine(_Folder, "dfekey", pGuid + ".json");

        private JObject funcKeyLoad(string pGuid)
        {
            string varFile = funcKeyFile(pGuid);
            return File.Exists(varFile) ? JObject.Parse(File.ReadAllText(varFile)) : null;
        }

        private void funcKeySave(string pGuid, JObject pBatch)
        {
            Directory.CreateDirectory(Path.Combine(_Folder, "dfekey"));
            File.WriteAllText(funcKeyFile(pGuid), pBatch.ToString());
        }

        // The keys are queued for the batch and answered with the task made for each (RUNNING);
        // their results are read through dfekey/data/batch.
        private int funcKeyPost(string pIn, out string pOut)
        {
            JObject varModel = JObject.Parse(pIn);
            string varGuid = (string)varModel["BtdGuid"];
            var varList = new JArray();
            lock (_Lock)
            {
                JObject varBatch = funcKeyLoad(varGuid) ?? new JObject { ["BtdFilial"] = varModel["BtdFilial"], ["Items"] = new JArray() };
                JArray varItems = (JArray)varBatch["Items"];
                foreach (JToken varKey in (JArray)varModel["DFeKeyList"] ?? new JArray())
                {
                    string varDocKey = (string)varKey["BtiDocKey"];
                    JToken varItem = varItems.FirstOrDefault(r => (string)r["DocKey"] == varDocKey);
                    if (varItem != null) { varItem["Received"] = false; }
                    else { varItems.Add(varItem = new JObject { ["DocKey"] = varDocKey, ["TaskNsu"] = varItems.Count + 1, ["TaskId"] = varGuid + "-" + (varItems.Count + 1), ["Received"] = false }); }
                    varList.Add(new JObject { ["TaskId"] = varItem["TaskId"], ["BtdGuid"] = varGuid, ["DocKey"] = varDocKey, ["TaskNsu"] = varItem["TaskNsu"].ToString(), ["Status"] = "RUNNING", ["Message"] = "Tarefa criada" });
                }
                funcKeySave(varGuid, varBatch);
            }
            pOut = varList.ToString();
            return 200;
        }

        private int funcKeyData(string pGuid, string pLstNsu, out string pOut)
        {
            pOut = "[]";
            JObject varBatch;
            lock (_Lock) { varBatch = funcKeyLoad(pGuid); }
            if (varBatch == null) return 404;
            List<string> varDocs = funcDocList("dfe", (string)varBatch["BtdFilial"]);
            long varLstNsu = long.Parse(pLstNsu);
            var varList = new JArray();
            foreach (JToken varItem in varBatch["Items"].Where(r => !(bool)r["Received"] && (long)r["TaskNsu"] > varLstNsu).Take(100))
            {
                string varKey = (string)varItem["DocKey"];
                string varXml = varDocs.FirstOrDefault(r => funcGetKey(r) == varKey);
                if (varXml == null && File.Exists(Path.Combine(_Folder, "dfe", (string)varBatch["BtdFilial"], varKey + ".pending"))) continue;
                varList.Add(new JObject
                {
                    ["TaskId"] = varItem["TaskId"], ["BtdGuid"] = pGuid, ["DocKey"] = varKey, ["TaskNsu"] = varItem["TaskNsu"].ToString(),
                    ["Status"] = varXml != null ? "FINISHED" : "FINERROR",
                    ["Message"] = varXml != null ? "Documento localizado" : "Documento não localizado para o CNPJ " + varBatch["BtdFilial"],
                    ["XmlWJur"] = varXml != null ? clsCompress.funcZipTextToString(varXml) : ""
                });
            }
            pOut = varList.ToString();
            return 200;
        }

        private int funcKeyReceived(string pIn, out string pOut)
        {
            pOut = "";
            lock (_Lock)
            {
                foreach (var varGroup in JArray.Parse(pIn).GroupBy(r => (string)r["BtdGuid"]))
                {
                    JObject varBatch = funcKeyLoad(varGroup.Key);
                    if (varBatch == null) continue;
                    foreach (JToken varItem in varBatch["Items"].Where(r => varGroup.Any(g => (string)g["TaskId"] == (string)r["TaskId"])))
                        varItem["Received"] = true;
                    funcKeySave(varGroup.Key, varBatch);
                }
            }
            return 200;
        }

        private static readonly Dictionary<string, string> _ModelList = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "NFe", "55" }, { "NFCe", "65" }, { "CTe", "57" }, { "MDFe", "58" } };

        private List<string> funcOutDocs(string pCnpj, string pDocType)
        {
            string varModel = _ModelList.TryGetValue(pDocType, out string varValue) ? varValue : "";
            return funcDocList("dfeout", pCnpj).Where(r => funcGetKey(r).Length == 44 && funcGetKey(r).Substring(20, 2) == varModel).ToList();
        }

        private int funcOutList(string pCnpj, string pDocType, string pNsu, out string pOut)
        {
            List<string> varDocs = funcOutDocs(pCnpj, pDocType);
            long varNsu = long.Parse(pNsu);
            pOut = JsonConvert.SerializeObject(varDocs.Select((x, i) => new { Xml = x, Nsu = i + 1 }).Where(r => r.Nsu > varNsu).Take(50).Select(r =>
            {
                string varEmi = funcGetTag(r.Xml, "dhEmi"), varAut = funcGetTag(r.Xml, "dhRecbto");
                return new
                {
                    ScDocKey = funcGetKey(r.Xml), ScNsuNum = r.Nsu.ToString(),
                    ScDtEmi = varEmi.Length >= 19 ? varEmi.Substring(0, 10) : "", ScHrEmi = varEmi.Length >= 19 ? varEmi.Substring(11, 8) : "",
                    ScDtAut = varAut.Length >= 19 ? varAut.Substring(0, 10) : "", ScHrAut = varAut.Length >= 19 ? varAut.Substring(11, 8) : "",
                    ScProtc = funcGetTag(r.Xml, "nProt"), ScDcType = pDocType
                };
            }));
            return 200;
        }

        // The scan of the company's issued documents: each one found becomes a ScanOutHead item
        // of datasync (datasync/items/scanout-<CNPJ>-<DocType>.json), which the installation takes
        // with its object sync before it reads the outbound list.
        private int funcOutScan(string pCnpj, string pDocType, out string pOut)
        {
            List<string> varKeys = funcOutDocs(pCnpj, pDocType).Select(funcGetKey).ToList();
            JArray varItems = new JArray(varKeys.Select(k => new JObject
            {
                ["Action"] = "Insert", ["Object"] = "ScanOutHead", ["ObjKey"] = new JObject { ["Filial"] = pCnpj, ["Chave"] = k }.ToString(Formatting.None),
                ["Content"] = new JObject { ["Filial"] = pCnpj, ["Chave"] = k, ["Model"] = k.Substring(20, 2), ["DocState"] = k.Substring(0, 2) }
            }));
            string varDir = Path.Combine(_Folder, "datasync", "items");
            Directory.CreateDirectory(varDir);
            lock (_Lock) { File.WriteAllText(Path.Combine(varDir, "scanout-" + pCnpj + "-" + pDocType + ".json"), varItems.ToString()); }
            pOut = JsonConvert.SerializeObject(new { ScFilial = pCnpj, ScDocType = pDocType, ScTotal = varKeys.Count });
            return 200;
        }

        private void funcKeepPosted(string pSub, JObject pModel)
        {
            string varDir = Path.Combine(_Folder, pSub, "posted");
            Directory.CreateDirectory(varDir);
            lock (_Lock) { File.WriteAllText(Path.Combine(varDir, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json"), pModel.ToString()); }
        }

        private int funcSyncPost(string pIn, out string pOut)
        {
            JObject varModel = JObject.Parse(pIn);
            funcKeepPosted("datasync", varModel);
            pOut = JsonConvert.SerializeObject(new { Total = ((JArray)varModel["ItemList"])?.Count ?? 0 });
            return 200;
        }

        // The record of a scan (CNPJ, DocType, InstId, NsuPoint, LastScan, LastStat, Message); the
        // caller reads only the status.
        private int funcScanInstPost(string pIn, out string pOut)
        {
            funcKeepPosted("dfedistin", JObject.Parse(pIn));
            pOut = "";
            return 200;
        }

        // Items of datasync/items/*.json (an item or a list of items each), numbered in file order;
        // the number is the item's pointer.
        private int funcSyncGet(string pPointer, out string pOut)
        {
            string varDir = Path.Combine(_Folder, "datasync", "items");
            var varItems = new List<JObject>();
            if (Directory.Exists(varDir))
                foreach (string varFile in Directory.GetFiles(varDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
                {
                    JToken varToken = JToken.Parse(File.ReadAllText(varFile));
                    varItems.AddRange(varToken is JArray ? varToken.Children<JObject>() : new[] { (JObject)varToken });
                }
            long varPointer = long.TryParse(pPointer, out long varValue) ? varValue : 0;
            JArray varList = new JArray(varItems.Select((r, i) => { r["Pointer"] = (i + 1).ToString(); return r; }).Skip((int)Math.Max(0, varPointer)).Take(50));
            pOut = new JObject { ["UserList"] = new JArray(), ["ItemList"] = varList }.ToString();
            return 200;
        }

        private int funcStorage(string pInsId, out string pOut)
        {
            pOut = "";
            string varFile = Path.Combine(_Folder, "storage", pInsId + ".json");
            if (!File.Exists(varFile)) return 404;
            JObject varModel = JObject.Parse(File.ReadAllText(varFile));
            clsSecurity varclsSecurity = new clsSecurity();
            foreach (string varField in new[] { "InsAwsAccKey", "InsAwsAccPwd", "InsAwsBucket" })
                varModel[varField] = varclsSecurity.funcEncryptTextSymetric((string)varModel[varField]);
            varModel["InsId"] = pInsId;
            pOut = varModel.ToString();
            return 200;
        }

        private int funcAuthToken(string pGuid, out string pOut)
        {
            pOut = "";
            string varFile = Path.Combine(_Folder, "authtoken", Path.GetFileName(pGuid) + ".json");
            if (!File.Exists(varFile)) return 404;
            JObject varModel = JObject.Parse(File.ReadAllText(varFile));
            foreach (string varField in new[] { "ClientUserId", "TokenAccess" })
                varModel[varField] = new clsSecurity().funcEncryptTextSymetric((string)varModel[varField]);
            pOut = varModel.ToString();
            return 200;
        }
    }
}
