// Stand-in for the export portal (Siscomex, Portal Único): the routes clsComexApi calls, answered
// from the DU-E, LPCO and CCT files of its own data folder.
//
// Data folder:
//   due/<numero>.json   one DU-E: numero, chaveAcesso, ruc, situacao, canal, dataCriacao, declarante
//                       {numero,nome,uf}, paisImportador {codigo,nome}, unidadeLocalDespacho/Embarque and
//                       recintoAduaneiroDespacho/Embarque {codigo,descricao[,zona]}, eventos [{evento,data}],
//                       conhecimentos [{ano,sequence}], itens [{numero, exportador {numero,nome}, importador,
//                       nfe, nfeItem, cfop, quantidade, unidade, valor, descricao, lpco,
//                       remessas [{nfe,item,cfop,quantidade,unidade}]}]
//   lpco/<numero>.json  one LPCO: numero, orgao, codigoModelo, nomeModelo, situacao {id,descricao},
//                       dataRegistro, dataInicioVigencia, dataFimVigencia, importadorExportador, baseLegal,
//                       quantidade (quota), exigencias [], historico []
//   cct/<ano>-<sequence>.json  one bill of lading in the CCT: nrConhecimentoCarga, dataEmissao,
//                       tipoDocumentoTransporte, viaTransporte, entrega {id, tipo, dataRegistro, recebedor, urf}
//
// Sign-in: POST /portal/api/autenticar with a Role-Type header. Over TLS the portal reads the client
// certificate; this stand-in listens on plain http on 127.0.0.1 (the Export-Siscomex-ServerUrl setting
// points there), so it accepts the request as the code sends it and hands out a random token in
// Set-Token, X-CSRF-Token and X-CSRF-Expiration. Every other route is refused (401) unless it carries a
// token it issued, in Authorization and in the JWTPCMX_USR cookie, with its CSRF token.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Siscomex
{
    public class clsSiscomexServer : IDisposable
    {
        // A plain TcpListener, not HttpListener: the sign-in is a POST with no body and no Content-Length
        // (valid HTTP/1.1, and what HttpWebRequest sends under Mono), which Mono's HttpListener refuses (411).
        private readonly TcpListener _Listener;
        private readonly string _DataFolder;
        private readonly ConcurrentDictionary<string, string[]> _Tokens = new ConcurrentDictionary<string, string[]>();

        public string Address { get; private set; }

        /// <summary>One request: method, path, query and headers (names in any case).</summary>
        private class clsRequest
        {
            public string Method;
            public string Path;
            public string PathAndQuery;
            public NameValueCollection Query;
            public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            public NameValueCollection Answer = new NameValueCollection();
        }

        public clsSiscomexServer(string pAddress, string pDataFolder)
        {
            Uri varUri = new Uri(pAddress);
            if (varUri.Host != "127.0.0.1")
                throw new ArgumentException("only 127.0.0.1: " + pAddress);
            Address = varUri.GetLeftPart(UriPartial.Authority);
            _DataFolder = pDataFolder;
            _Listener = new TcpListener(IPAddress.Loopback, varUri.Port);
        }

        public void Start()
        {
            _Listener.Start();
            new Thread(funcLoop) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _Listener.Stop();
        }

        private void funcLoop()
        {
            while (true)
            {
                TcpClient varClient;
                try { varClient = _Listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(r => funcAnswer(varClient));
            }
        }

        private static string funcReadLine(Stream pStream)
        {
            StringBuilder varLine = new StringBuilder();
            int varByte;
            while ((varByte = pStream.ReadByte()) >= 0 && varByte != '\n')
                varLine.Append((char)varByte);
            return varLine.ToString().TrimEnd('\r');
        }

        private void funcAnswer(TcpClient pClient)
        {
            using (pClient)
            using (NetworkStream varStream = pClient.GetStream())
            {
                try
                {
                    string[] varFirst = funcReadLine(varStream).Split(' ');
                    if (varFirst.Length < 2)
                        return;
                    clsRequest varRequest = new clsRequest { Method = varFirst[0], PathAndQuery = varFirst[1] };
                    for (string varLine = funcReadLine(varStream); varLine.Length > 0; varLine = funcReadLine(varStream))
                        varRequest.Headers.Add(varLine.Substring(0, Math.Max(0, varLine.IndexOf(':'))).Trim(), varLine.Substring(varLine.IndexOf(':') + 1).Trim());
                    int varLength;
                    int.TryParse(varRequest.Headers["Content-Length"], out varLength);
                    for (int varRead = 0; varRead < varLength && varStream.ReadByte() >= 0; varRead++) { }
                    Uri varUri = new Uri(Address + varRequest.PathAndQuery);
                    varRequest.Path = varUri.AbsolutePath.TrimEnd('/');
                    varRequest.Query = System.Web.HttpUtility.ParseQueryString(varUri.Query);

                    int varStatus = 200;
                    string varBody;
                    try { varBody = funcRoute(varRequest, ref varStatus); }
                    catch (Exception ex) { varStatus = 500; varBody = funcError(ex.Message); }
                    Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + varRequest.Method + " " + varRequest.PathAndQuery + " -> " + varStatus);

                    byte[] varBytes = Encoding.UTF8.GetBytes(varBody ?? "");
                    StringBuilder varHead = new StringBuilder("HTTP/1.1 " + varStatus + " " + (varStatus == 200 ? "OK" : "Error") + "\r\n");
                    foreach (string varName in varRequest.Answer)
                        varHead.Append(varName + ": " + varRequest.Answer[varName] + "\r\n");
                    varHead.Append("Content-Type: application/json;charset=UTF-8\r\nContent-Length: " + varBytes.Length + "\r\nConnection: close\r\n\r\n");
                    byte[] varHeadBytes = Encoding.ASCII.GetBytes(varHead.ToString());
                    varStream.Write(varHeadBytes, 0, varHeadBytes.Length);
                    varStream.Write(varBytes, 0, varBytes.Length);
                }
                catch (IOException) { } // the client went away
            }
        }

        private static string funcError(string pMessage)
        {
            // Every error body carries the fixed code STUB and severity ERROR whatever went wrong,
            // so a caller can tell these answers apart from the portal's own error codes, which
            // never read STUB.
            return new JObject { ["message"] = pMessage, ["code"] = "STUB", ["severity"] = "ERROR" }.ToString();
        }

        private string funcRoute(clsRequest pRequest, ref int pStatus)
        {
            string varPath = pRequest.Path;
            string[] varParts = varPath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (varPath == "/portal/api/autenticar" && pRequest.Method == "POST")
                return funcSignIn(pRequest, ref pStatus);

            if (!funcHasSession(pRequest))
            {
                pStatus = 401;
                return funcError("Acesso negado: requisição sem sessão válida do Portal Único (faça a autenticação)");
            }

            JToken varAnswer = null;
            if (varPath == "/due/api/ext/due")
                varAnswer = funcDueLinksByNFe(pRequest.Query["nota-fiscal"]);
            else if (varPath.StartsWith("/due/api/ext/due/numero-da-due/"))
                varAnswer = funcDueApi(funcReadDue(varParts.Last()));
            else if (varPath == "/due/api/due/listar-due-consulta")
                varAnswer = funcDueList(pRequest.Query);
            else if (varPath == "/due/api/due/obterDueComItensResumidos")
                varAnswer = funcDueSite(funcReadDue(pRequest.Query["due"]));
            else if (varPath.StartsWith("/talpco/api/ext/lpco/"))
                varAnswer = funcLpcoApi(funcRead("lpco", varParts.Last()));
            else if (varPath.StartsWith("/talpco/api/lpco/") && varParts.Length == 5 && varParts[4] == "resumo")
                varAnswer = funcLpcoResumo(funcRead("lpco", varParts[3]));
            else if (varPath.StartsWith("/talpco/api/lpco/") && varParts.Length == 5 && varParts[4] == "formulario")
                varAnswer = funcLpcoFormulario(funcRead("lpco", varParts[3]));
            else if (varPath == "/talpco/api/cotasLpco/listar-cotas-lpco")
                varAnswer = funcLpcoCotas(funcRead("lpco", pRequest.Query["numLpco"]));
            else if (varPath.StartsWith("/talpco/api/exigencia-lpco/"))
                varAnswer = funcRead("lpco", varParts.Last())?["exigencias"] ?? new JArray();
            else if (varPath.StartsWith("/talpco/api/historico-lpco/"))
                varAnswer = funcRead("lpco", varParts.Last())?["historico"] ?? new JArray();
            else if (varPath.StartsWith("/cct/api/manifestacao/embarque/conhecimento/") && varParts.Length == 7)
                varAnswer = funcCctManifesto(varParts[5], varParts[6]);
            else if (varPath == "/cct/api/entrega/detalhar")
                varAnswer = funcCctEntrega(pRequest.Query["ano"], pRequest.Query["id"], pRequest.Query["tipo"]);
            else
            {
                pStatus = 404;
                return funcError("Rota desconhecida: " + varPath);
            }

            if (varAnswer == null)
            {
                pStatus = 404;
                return funcError("Não encontrado: " + pRequest.PathAndQuery);
            }
            return varAnswer.ToString();
        }

        #region Session

        private string funcSignIn(clsRequest pRequest, ref int pStatus)
        {
            if (string.IsNullOrEmpty(pRequest.Headers["Role-Type"]))
            {
                pStatus = 422;
                return funcError("Perfil (Role-Type) não informado");
            }
            string varToken = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            string varCsrf = Guid.NewGuid().ToString("N");
            long varExpiration = DateTimeOffset.UtcNow.AddMinutes(60).ToUnixTimeMilliseconds();
            _Tokens[varToken] = new[] { varCsrf, varExpiration.ToString(), pRequest.Headers["Role-Type"] };
            pRequest.Answer["Set-Token"] = varToken;
            pRequest.Answer["X-CSRF-Token"] = varCsrf;
            pRequest.Answer["X-CSRF-Expiration"] = varExpiration.ToString();
            return "";
        }

        /// <summary>A token this portal issued and has not expired, in Authorization and in the JWTPCMX_USR
        /// cookie, with its CSRF token.</summary>
        private bool funcHasSession(clsRequest pRequest)
        {
            string varToken = pRequest.Headers["Authorization"] ?? "";
            string[] varSession;
            if (!_Tokens.TryGetValue(varToken, out varSession))
                return false;
            if (long.Parse(varSession[1]) < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
                return false;
            string varCookie = (pRequest.Headers["Cookie"] ?? "").Split(';').Select(r => r.Trim()).FirstOrDefault(r => r.StartsWith("JWTPCMX_USR="));
            return pRequest.Headers["X-CSRF-Token"] == varSession[0] && varCookie == "JWTPCMX_USR=" + varToken;
        }

        #endregion

        #region Data files

        private JObject funcRead(string pKind, string pName)
        {
            if (string.IsNullOrEmpty(pName) || pName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return null;
            string varFile = Path.Combine(_DataFolder, pKind, pName + ".json");
            return File.Exists(varFile) ? funcParse(varFile) : null;
        }

        /// <summary>A data file as written: dates stay the text they are (the offset of each is kept).</summary>
        private static JObject funcParse(string pFile)
        {
            using (var varReader = new Newtonsoft.Json.JsonTextReader(new StringReader(File.ReadAllText(pFile, Encoding.UTF8))) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                return JObject.Load(varReader);
        }

        private JObject funcReadDue(string pNumero)
        {
            return funcRead("due", pNumero);
        }

        private IEnumerable<JObject> funcAllDue()
        {
            string varFolder = Path.Combine(_DataFolder, "due");
            if (!Directory.Exists(varFolder))
                return new JObject[0];
            return Directory.GetFiles(varFolder, "*.json").OrderBy(r => r).Select(r => funcParse(r));
        }

        private static IEnumerable<JObject> funcItems(JObject pDue)
        {
            return (pDue["itens"] as JArray ?? new JArray()).OfType<JObject>();
        }

        /// <summary>The NF-e keys a DU-E names: the export invoices of its items and their remittances.</summary>
        private static bool funcHasNFe(JObject pDue, string pChave)
        {
            return funcItems(pDue).Any(r => (string)r["nfe"] == pChave ||
                (r["remessas"] as JArray ?? new JArray()).Any(m => (string)m["nfe"] == pChave));
        }

        /// <summary>Date of a DU-E event (Registro, Averbação, ...), empty when it has not happened.</summary>
        private static string funcEventDate(JObject pDue, string pEvento)
        {
            return (string)(pDue["eventos"] as JArray ?? new JArray()).LastOrDefault(r => (string)r["evento"] == pEvento)?["data"] ?? "";
        }

        /// <summary>UF of the issuer, from the state code that opens the NF-e key (35 = SP, ...).</summary>
        private static string funcUf(string pChave)
        {
            string[] varUf = { "11RO", "12AC", "13AM", "14RR", "15PA", "16AP", "17TO", "21MA", "22PI", "23CE", "24RN", "25PB", "26PE", "27AL", "28SE", "29BA",
                "31MG", "32ES", "33RJ", "35SP", "41PR", "42SC", "43RS", "50MS", "51MT", "52GO", "53DF" };
            string varCode = (pChave ?? "").Length >= 2 ? pChave.Substring(0, 2) : "";
            return varUf.Where(r => r.StartsWith(varCode)).Select(r => r.Substring(2)).FirstOrDefault() ?? "";
        }

        private static decimal funcDec(JToken pValue)
        {
            decimal varValue;
            decimal.TryParse((string)pValue ?? "0", NumberStyles.Any, CultureInfo.InvariantCulture, out varValue);
            return varValue;
        }

        #endregion

        #region DU-E

        /// <summary>GET /due/api/ext/due/?nota-fiscal=: one link per DU-E that names the NF-e.</summary>
        private JToken funcDueLinksByNFe(string pChave)
        {
            return new JArray(funcAllDue().Where(r => funcHasNFe(r, pChave)).Select(r => new JObject
            {
                ["title"] = "DU-E " + r["numero"],
                ["rel"] = r["numero"],
                ["href"] = Address + "/due/api/ext/due/numero-da-due/" + r["numero"],
                ["method"] = "GET",
                ["type"] = "application/json"
            }));
        }

        /// <summary>GET /due/api/due/listar-due-consulta: by chaveNfe, or by identDeclarante and the creation
        /// period periodoInicial..periodoFinal (yyyyMMdd, both days included).</summary>
        private JToken funcDueList(NameValueCollection pQuery)
        {
            IEnumerable<JObject> varList = funcAllDue();
            if (!string.IsNullOrEmpty(pQuery["chaveNfe"]))
                varList = varList.Where(r => funcHasNFe(r, pQuery["chaveNfe"]));
            if (!string.IsNullOrEmpty(pQuery["identDeclarante"]))
            {
                DateTime varIni = DateTime.ParseExact(pQuery["periodoInicial"], "yyyyMMdd", CultureInfo.InvariantCulture);
                DateTime varFim = DateTime.ParseExact(pQuery["periodoFinal"], "yyyyMMdd", CultureInfo.InvariantCulture);
                varList = varList.Where(r => (string)r["declarante"]?["numero"] == pQuery["identDeclarante"] &&
                    DateTimeOffset.Parse((string)r["dataCriacao"], CultureInfo.InvariantCulture).Date >= varIni &&
                    DateTimeOffset.Parse((string)r["dataCriacao"], CultureInfo.InvariantCulture).Date <= varFim);
            }
            return new JObject
            {
                ["mensagens"] = new JArray(),
                ["listaDueCover"] = new JArray(varList.Select(r => new JObject
                {
                    ["id"] = r["numero"],
                    ["numero"] = r["numero"],
                    ["ruc"] = new JObject { ["numero"] = r["ruc"] },
                    ["paisImportador"] = r["paisImportador"],
                    ["dataCriacao"] = r["dataCriacao"],
                    ["niDeclarante"] = r["declarante"],
                    ["niExportador"] = new JArray(funcItems(r).Select(i => i["exportador"]).GroupBy(i => (string)i["numero"]).Select(g => g.First())),
                    ["situacaoDue"] = r["situacao"],
                    ["unidadeLocalDespacho"] = r["unidadeLocalDespacho"],
                    ["unidadeLocalEmbarque"] = r["unidadeLocalEmbarque"],
                    ["canalBD"] = r["canal"],
                    ["temBloqueio"] = false,
                    ["controleAdministrativo"] = funcItems(r).Any(i => i["lpco"] != null) ? "COM_LPCO" : "SEM_LPCO"
                }))
            };
        }

        /// <summary>GET /due/api/ext/due/numero-da-due/{n}: the DU-E as the public API gives it.</summary>
        private JToken funcDueApi(JObject pDue)
        {
            if (pDue == null)
                return null;
            return new JObject
            {
                ["numero"] = pDue["numero"],
                ["chaveDeAcesso"] = pDue["chaveAcesso"],
                ["ruc"] = pDue["ruc"],
                ["canal"] = pDue["canal"],
                ["situacao"] = pDue["situacao"],
                ["bloqueio"] = "false",
                ["formaDeExportacao"] = "POR_CONTA_PROPRIA",
                ["dataDeCriacao"] = pDue["dataCriacao"],
                ["dataDeRegistro"] = funcEventDate(pDue, "Registro"),
                ["valorTotalMercadoria"] = funcItems(pDue).Sum(r => funcDec(r["valor"])).ToString(CultureInfo.InvariantCulture),
                ["situacaoDoTratamentoAdministrativo"] = funcItems(pDue).Any(i => i["lpco"] != null) ? "COM_LPCO" : "SEM_LPCO",
                ["declarante"] = new JObject { ["numeroDoDocumento"] = pDue["declarante"]?["numero"], ["nome"] = pDue["declarante"]?["nome"], ["uf"] = pDue["declarante"]?["uf"] },
                ["paisImportador"] = pDue["paisImportador"],
                ["unidadeLocalDeDespacho"] = pDue["unidadeLocalDespacho"],
                ["unidadeLocalDeEmbarque"] = pDue["unidadeLocalEmbarque"],
                ["recintoAduaneiroDeDespacho"] = pDue["recintoAduaneiroDespacho"],
                ["recintoAduaneiroDeEmbarque"] = pDue["recintoAduaneiroEmbarque"],
                ["situacoesDaCarga"] = new JArray(),
                ["eventosDoHistorico"] = new JArray((pDue["eventos"] as JArray ?? new JArray()).Select(r => new JObject { ["evento"] = r["evento"], ["dataEHoraDoEvento"] = r["data"] })),
                ["itens"] = new JArray(funcItems(pDue).Select(r => new JObject
                {
                    ["numero"] = r["numero"],
                    ["exportador"] = new JObject { ["numeroDoDocumento"] = r["exportador"]?["numero"], ["nome"] = r["exportador"]?["nome"], ["tipoDoDocumento"] = "CNPJ" },
                    ["nomeImportador"] = r["importador"],
                    ["descricaoDaMercadoria"] = r["descricao"],
                    ["valorDaMercadoriaNaCondicaoDeVenda"] = r["valor"],
                    ["itemDaNotaFiscalDeExportacao"] = new JObject
                    {
                        ["numeroDoItem"] = r["nfeItem"],
                        ["notaFiscal"] = new JObject { ["chaveDeAcesso"] = r["nfe"], ["modelo"] = "55", ["ufDoEmissor"] = funcUf((string)r["nfe"]) },
                        ["cfop"] = r["cfop"],
                        ["descricao"] = r["descricao"],
                        ["quantidadeEstatistica"] = r["quantidade"],
                        ["unidadeComercial"] = r["unidade"]
                    },
                    ["itensDaNotaDeRemessa"] = new JArray((r["remessas"] as JArray ?? new JArray()).Select(m => new JObject
                    {
                        ["numeroDoItem"] = m["item"],
                        ["notaFiscal"] = new JObject { ["chaveDeAcesso"] = m["nfe"], ["modelo"] = "55", ["ufDoEmissor"] = funcUf((string)m["nfe"]) },
                        ["cfop"] = m["cfop"],
                        ["quantidadeConsumida"] = m["quantidade"],
                        ["unidadeComercial"] = m["unidade"]
                    })),
                    ["itensDeNotaComplementar"] = new JArray(),
                    ["tratamentosAdministrativos"] = r["lpco"] == null ? new JArray() : new JArray(new JObject { ["codigoLPCO"] = r["lpco"] })
                }))
            };
        }

        /// <summary>GET /due/api/due/obterDueComItensResumidos?due=: the DU-E as the portal's own pages read it,
        /// with its CCT bills of lading and their delivery events.</summary>
        private JToken funcDueSite(JObject pDue)
        {
            if (pDue == null)
                return null;
            JArray varHistorico = new JArray((pDue["eventos"] as JArray ?? new JArray()).Select(r => new JObject
            {
                ["evento"] = r["evento"],
                ["dataHoraEvento"] = r["data"],
                ["timestamp"] = r["data"],
                ["tipoEvento"] = "EVENTO_DA_DUE"
            }));
            List<string> varConhecimentos = new List<string>();
            foreach (JToken varRef in pDue["conhecimentos"] as JArray ?? new JArray())
            {
                varConhecimentos.Add("ConsultaDTO[ano=" + varRef["ano"] + "&sequence=" + varRef["sequence"] + "]");
                JObject varEntrega = funcRead("cct", varRef["ano"] + "-" + varRef["sequence"])?["entrega"] as JObject;
                if (varEntrega == null)
                    continue;
                JObject varFiltro = new JObject { ["ano"] = varRef["ano"], ["id"] = varEntrega["id"], ["tipo"] = varEntrega["tipo"] };
                varHistorico.Add(new JObject
                {
                    ["evento"] = "Entrega da carga",
                    ["timestamp"] = varEntrega["dataRegistro"],
                    ["tipoEvento"] = "EVENTO_DO_CCT",
                    ["informacoesAdicionaisUrl"] = Address + "/cct/#/entrega/detalhar?filtros=" + varFiltro.ToString(Newtonsoft.Json.Formatting.None)
                });
            }
            return new JObject
            {
                ["id"] = pDue["numero"],
                ["numero"] = pDue["numero"],
                ["chaveAcesso"] = pDue["chaveAcesso"],
                ["ruc"] = new JObject { ["numero"] = pDue["ruc"] },
                ["canal"] = pDue["canal"],
                ["situacaoDue"] = pDue["situacao"],
                ["temBloqueio"] = "false",
                ["formaExportacao"] = "POR_CONTA_PROPRIA",
                ["niDeclarante"] = pDue["declarante"],
                ["paisImportador"] = pDue["paisImportador"],
                ["unidadeLocalDespacho"] = pDue["unidadeLocalDespacho"],
                ["unidadeLocalEmbarque"] = pDue["unidadeLocalEmbarque"],
                ["recintoAduaneiroDespacho"] = pDue["recintoAduaneiroDespacho"],
                ["recintoAduaneiroEmbarque"] = pDue["recintoAduaneiroEmbarque"],
                ["listaHistorico"] = varHistorico,
                ["listaSituacoesCarga"] = new JArray(),
                ["transitoAduaneiro"] = new JObject { ["conhecimentoCargaInternacional"] = string.Join(", ", varConhecimentos) },
                ["listaInfoItemDue"] = new JArray(funcItems(pDue).Select(r => new JObject
                {
                    ["id"] = r["numero"],
                    ["identificadorItem"] = r["numero"],
                    ["niExportador"] = r["exportador"],
                    ["descricaoMercadoria"] = r["descricao"],
                    ["valorTotal"] = r["valor"],
                    ["itemNotaFiscalExportacao"] = new JObject
                    {
                        ["numeroItem"] = r["nfeItem"],
                        ["cfop"] = r["cfop"],
                        ["descricao"] = r["descricao"],
                        ["qtEstatistica"] = r["quantidade"],
                        ["unidadeComercial"] = r["unidade"],
                        ["notaFiscal"] = new JObject { ["chaveAcesso"] = r["nfe"], ["modelo"] = "55", ["ufEmissor"] = funcUf((string)r["nfe"]) }
                    },
                    ["listaTratamentoAdm"] = r["lpco"] == null ? new JArray() : new JArray(new JObject { ["codigoLPCO"] = r["lpco"], ["numeroItemDue"] = r["numero"] })
                }))
            };
        }

        #endregion

        #region LPCO

        /// <summary>The DU-E items the LPCO is linked to (items that name it), with the DU-E they belong to.</summary>
        private IEnumerable<KeyValuePair<JObject, JObject>> funcLpcoItems(string pLpco)
        {
            return funcAllDue().SelectMany(d => funcItems(d).Where(i => (string)i["lpco"] == pLpco).Select(i => new KeyValuePair<JObject, JObject>(d, i)));
        }

        private static string funcBrl(string pDate)
        {
            return string.IsNullOrEmpty(pDate) ? "" : DateTimeOffset.Parse(pDate, CultureInfo.InvariantCulture).ToString("dd/MM/yyyy");
        }

        /// <summary>GET /talpco/api/ext/lpco/{n}: the LPCO with the DU-E items linked to it.</summary>
        private JToken funcLpcoApi(JObject pLpco)
        {
            if (pLpco == null)
                return null;
            return new JObject
            {
                ["numero"] = pLpco["numero"],
                ["codigoModelo"] = pLpco["codigoModelo"],
                ["orgao"] = pLpco["orgao"],
                ["situacao"] = pLpco["situacao"],
                ["dataSituacaoAtual"] = pLpco["dataRegistro"],
                ["dataRegistro"] = pLpco["dataRegistro"],
                ["dataInicioVigencia"] = pLpco["dataInicioVigencia"],
                ["dataFimVigencia"] = pLpco["dataFimVigencia"],
                ["importadorExportador"] = pLpco["importadorExportador"],
                ["listaVinculos"] = new JArray(funcLpcoItems((string)pLpco["numero"]).Select(r => new JObject
                {
                    ["numeroDocumento"] = r.Key["numero"],
                    ["numeroDocumentoItem"] = r.Value["numero"],
                    ["dataVinculo"] = funcBrl((string)r.Key["dataCriacao"]),
                    ["dataDesembaraco"] = funcBrl(funcEventDate(r.Key, "Desembaraço")),
                    ["dataAverbacao"] = funcBrl(funcEventDate(r.Key, "Averbação"))
                }))
            };
        }

        private JToken funcLpcoResumo(JObject pLpco)
        {
            if (pLpco == null)
                return null;
            return new JObject
            {
                ["numeroLpco"] = pLpco["numero"],
                ["descricaoSituacao"] = pLpco["situacao"]?["descricao"],
                ["codigoModelo"] = pLpco["codigoModelo"],
                ["nomeModelo"] = pLpco["nomeModelo"],
                ["dataInicioVigencia"] = pLpco["dataInicioVigencia"],
                ["dataFimVigencia"] = pLpco["dataFimVigencia"],
                ["baseLegal"] = pLpco["baseLegal"],
                ["validoMultiplasOperacoes"] = funcLpcoItems((string)pLpco["numero"]).Select(r => (string)r.Key["numero"]).Distinct().Count() > 1 ? "true" : "false"
            };
        }

        private JToken funcLpcoFormulario(JObject pLpco)
        {
            if (pLpco == null)
                return null;
            return new JObject
            {
                ["numeroLpco"] = pLpco["numero"],
                ["descricaoSituacao"] = pLpco["situacao"]?["descricao"],
                ["modelo"] = new JObject { ["codigo"] = pLpco["codigoModelo"], ["nome"] = pLpco["nomeModelo"], ["orgaoAnuente"] = pLpco["orgao"] },
                ["campoInterveniente"] = new JObject { ["valor"] = pLpco["importadorExportador"] }
            };
        }

        /// <summary>GET /talpco/api/cotasLpco/listar-cotas-lpco?numLpco=: the quota left, the LPCO quantity less
        /// what the linked DU-E items used.</summary>
        private JToken funcLpcoCotas(JObject pLpco)
        {
            if (pLpco == null)
                return null;
            var varItems = funcLpcoItems((string)pLpco["numero"]).ToList();
            decimal varUsado = varItems.Sum(r => funcDec(r.Value["quantidade"]));
            return new JArray(new JObject
            {
                ["titulo"] = pLpco["nomeModelo"],
                ["dues"] = new JArray(varItems.Select(r => (string)r.Key["numero"]).Distinct().Select(r => new JObject { ["numeroDue"] = r })),
                ["saldoQuantidadeComercial"] = (funcDec(pLpco["quantidade"]) - varUsado).ToString(CultureInfo.InvariantCulture),
                ["saldoQuantidadeEstatistica"] = (funcDec(pLpco["quantidade"]) - varUsado).ToString(CultureInfo.InvariantCulture)
            });
        }

        #endregion

        #region CCT

        /// <summary>GET /cct/api/manifestacao/embarque/conhecimento/{ano}/{sequence}</summary>
        private JToken funcCctManifesto(string pAno, string pSequence)
        {
            JObject varCct = funcRead("cct", pAno + "-" + pSequence);
            if (varCct == null)
                return null;
            return new JObject
            {
                ["dadosGerais"] = new JObject
                {
                    ["tipoDocumentoTransporteChave"] = varCct["tipoDocumentoTransporte"],
                    ["viaTransporteChave"] = varCct["viaTransporte"],
                    ["modalData"] = varCct["dataEmissao"]
                },
                ["conhecimento"] = new JObject
                {
                    ["chaveConhecimento"] = new JObject { ["ano"] = pAno, ["sequence"] = pSequence },
                    ["nrConhecimentoCarga"] = varCct["nrConhecimentoCarga"],
                    ["dataEmissaoConhecimento"] = varCct["dataEmissao"]
                }
            };
        }

        /// <summary>GET /cct/api/entrega/detalhar?ano&amp;id&amp;tipo: the delivery of that year with that id.</summary>
        private JToken funcCctEntrega(string pAno, string pId, string pTipo)
        {
            string varFolder = Path.Combine(_DataFolder, "cct");
            if (!Directory.Exists(varFolder))
                return null;
            JObject varEntrega = Directory.GetFiles(varFolder, pAno + "-*.json")
                .Select(r => funcParse(r)["entrega"] as JObject)
                .FirstOrDefault(r => r != null && (string)r["id"] == pId && (string)r["tipo"] == pTipo);
            if (varEntrega == null)
                return null;
            return new JObject
            {
                ["tipoOperacaoCarga"] = varEntrega["tipo"],
                ["local"] = new JObject { ["urf"] = new JObject { ["codigo"] = varEntrega["urf"] } },
                ["recebedor"] = new JObject { ["descricao"] = varEntrega["recebedor"] },
                ["dataRegistro"] = DateTimeOffset.Parse((string)varEntrega["dataRegistro"], CultureInfo.InvariantCulture).ToUnixTimeMilliseconds()
            };
        }

        #endregion
    }
}
