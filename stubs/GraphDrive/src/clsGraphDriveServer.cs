// Stand-in for the OneDrive part of Microsoft Graph v1.0 (https://graph.microsoft.com/v1.0/me/drive/...,
// the address in stubs/Microsoft.Graph): stubs/TlsFront points graph.microsoft.com at this machine and
// passes each request here by plain HTTP, the name in X-Forwarded-Host. Only the requests the
// cloud-drive channel sends (clouddrive/clsOneDrive and clsAbsCloudDrive through stubs/Microsoft.Graph):
//   GET    /v1.0/me/drive/root:/<path>:                          an item by its path (404 itemNotFound)
//   GET    /v1.0/me/drive/items/<id>:/<path>:                    an item by its path below another
//   GET    /v1.0/me/drive/root:/<path>:/children?$top=&$filter=folder ne null   the children of a folder
//   POST   /v1.0/me/drive/items/<id>/children                    a new folder (@microsoft.graph.conflictBehavior fail/rename/replace)
//   PUT    /v1.0/me/drive/items/<id>:/<name>:/content            uploads a file (one of that name is replaced)
//   GET    /v1.0/me/drive/items/<id>/content                     302 to a download address of its own, good once
//   PATCH  /v1.0/me/drive/items/<id>                             moves (parentReference.id) and/or renames (name)
//   DELETE /v1.0/me/drive/items/<id>
// The drive is the folder <data folder>/drive; an item's id is the hex of its path there ("root" for the
// root), so a moved item has a new id. Names take none of \ / : * ? " < > | (400, as OneDrive). Every
// request but a download must carry "Authorization: Bearer <token>", the token in <data folder>/token
// (written by the try, see clsTokenCache), else 401 InvalidAuthenticationToken.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace stubs.GraphDrive
{
    /// <summary>
    /// Serves OneDrive-style drive requests from a folder on disk. Start accepts each request on
    /// its own task. funcHandle reads the body and writes out whatever status and bytes funcServe
    /// produced. funcServe checks the host and bearer token, resolves the URL to a path below
    /// _Drive, then answers the request itself or passes POST and PATCH to funcCreateFolder and
    /// funcUpdate. Every change to the drive folder runs under _Lock, so changes never overlap.
    /// funcItem builds the item JSON from the file system alone, and ids go from path to id through
    /// funcGetId and back through funcGetPath.
    /// </summary>
    public class clsGraphDriveServer : IDisposable
    {
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _Folder;
        private readonly string _Drive;
        private readonly object _Lock = new object();
        private readonly ConcurrentDictionary<string, string> _DownloadList = new ConcurrentDictionary<string, string>();

        public clsGraphDriveServer(string pAddress, string pFolder)
        {
            _Folder = pFolder;
            _Drive = Path.Combine(pFolder, "drive");
            Directory.CreateDirectory(_Drive);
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

        public static string funcHost(HttpListenerRequest pRequest) => pRequest.Headers["X-Forwarded-Host"] ?? pRequest.Url.Host;

        private void funcHandle(HttpListenerContext pContext)
        {
            int varStatus;
            byte[] varOut;
            string varType = "application/json", varLocation = null;
            try
            {
                MemoryStream varIn = new MemoryStream();
                pContext.Request.InputStream.CopyTo(varIn);
                varStatus = funcServe(pContext.Request, varIn.ToArray(), out varOut, ref varType, out varLocation);
            }
            catch (Exception ex) { varStatus = funcError(500, "generalException", ex.Message, out varOut); }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {pContext.Request.HttpMethod} {funcHost(pContext.Request)}{pContext.Request.RawUrl} -> {varStatus}");
            pContext.Response.StatusCode = varStatus;
            if (varLocation != null) pContext.Response.RedirectLocation = varLocation;
            pContext.Response.ContentType = varType;
            pContext.Response.ContentLength64 = varOut.Length;
            pContext.Response.OutputStream.Write(varOut, 0, varOut.Length);
            pContext.Response.Close();
        }

        private static int funcError(int pStatus, string pCode, string pMessage, out byte[] pOut)
        {
            pOut = Encoding.UTF8.GetBytes(new JObject { ["error"] = new JObject { ["code"] = pCode, ["message"] = pMessage } }.ToString());
            return pStatus;
        }

        private static int funcJson(int pStatus, JToken pBody, out byte[] pOut)
        {
            pOut = Encoding.UTF8.GetBytes(pBody.ToString());
            return pStatus;
        }

        private int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, ref string pType, out string pLocation)
        {
            pLocation = null;
            string varHost = funcHost(pRequest);
            if (!string.Equals(varHost, "graph.microsoft.com", StringComparison.OrdinalIgnoreCase))
                return funcError(404, "itemNotFound", "No service for the host " + varHost, out pOut);
            string varUrl = pRequest.RawUrl.Split('?')[0];
            string varMethod = pRequest.HttpMethod.ToUpperInvariant();

            // the download address handed out by GET .../content: pre-authenticated, good once
            if (varUrl.StartsWith("/download/") && varMethod == "GET")
            {
                string varDownload;
                if (!_DownloadList.TryRemove(varUrl.Substring(10), out varDownload) || !File.Exists(funcFull(varDownload)))
                    return funcError(404, "itemNotFound", "The resource could not be found.", out pOut);
                pType = "application/octet-stream";
                pOut = File.ReadAllBytes(funcFull(varDownload));
                return 200;
            }

            string varToken = File.Exists(Path.Combine(_Folder, "token")) ? File.ReadAllText(Path.Combine(_Folder, "token")).Trim() : "";
            string varAuth = pRequest.Headers["Authorization"] ?? "";
            if (!varAuth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || varAuth.Substring(7).Trim().Length == 0)
                return funcError(401, "InvalidAuthenticationToken", "Access token is empty.", out pOut);
            if (varToken.Length == 0 || varAuth.Substring(7).Trim() != varToken)
                return funcError(401, "InvalidAuthenticationToken", "Access token validation failure.", out pOut);

            Match varMatch = Regex.Match(varUrl, @"^/v1\.0/me/drive/(?:root|items/([^/:]+))(?::/(.*?):)?(/children|/content)?$");
            if (!varMatch.Success)
                return funcError(400, "invalidRequest", "Invalid request", out pOut);
            string varRel = varMatch.Groups[1].Success ? funcGetPath(Uri.UnescapeDataString(varMatch.Groups[1].Value)) : "";
            if (varRel == null)
                return funcError(404, "itemNotFound", "The resource could not be found.", out pOut);
            foreach (string varPart in varMatch.Groups[2].Value.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString))
            {
                if (!funcIsValidName(varPart))
                    return funcError(400, "invalidRequest", "The provided name cannot contain any illegal characters.", out pOut);
                varRel = funcJoin(varRel, varPart);
            }
            string varAction = varMatch.Groups[3].Value;

            lock (_Lock)
            {
                string varFull = funcFull(varRel);
                // Names match by the host file system's rules, so on a case-sensitive one "A.xml"
                // and "a.xml" are two items, while OneDrive treats names without regard to case.
                bool varExists = Directory.Exists(varFull) || File.Exists(varFull);
                if (varMethod == "PUT" && varAction == "/content")
                {
                    if (Directory.Exists(varFull) || (varExists && pRequest.QueryString["@microsoft.graph.conflictBehavior"] == "fail"))
                        return funcError(409, "nameAlreadyExists", "The specified item name already exists.", out pOut);
                    Directory.CreateDirectory(Path.GetDirectoryName(varFull));
                    // Any size is taken in one PUT, while Graph's simple upload takes at most 4 MB
                    // and needs an upload session beyond that.
                    File.WriteAllBytes(varFull, pBody);
                    return funcJson(varExists ? 200 : 201, funcItem(varRel), out pOut);
                }
                if (!varExists)
                    return funcError(404, "itemNotFound", "The resource could not be found.", out pOut);
                if (varMethod == "GET" && varAction == "")
                    return funcJson(200, funcItem(varRel), out pOut);
                if (varMethod == "GET" && varAction == "/children")
                {
                    if (!Directory.Exists(varFull))
                        return funcError(400, "invalidRequest", "The item is not a folder.", out pOut);
                    int varTop;
                    if (!int.TryParse(pRequest.QueryString["$top"], out varTop)) varTop = 200;
                    bool varFolders = pRequest.QueryString["$filter"] == "folder ne null";
                    // Children come back in one page, cut at $top, with no @odata.nextLink, unlike
                    // Graph, which pages a longer list; any $filter other than "folder ne null" is
                    // ignored here.
                    JArray varList = new JArray(Directory.GetFileSystemEntries(varFull).OrderBy(p => p, StringComparer.Ordinal)
                        .Where(p => !varFolders || Directory.Exists(p)).Take(varTop).Select(p => funcItem(funcJoin(varRel, Path.GetFileName(p)))));
                    return funcJson(200, new JObject { ["value"] = varList }, out pOut);
                }
                if (varMethod == "GET" && varAction == "/content")
                {
                    if (!File.Exists(varFull))
                        return funcError(400, "invalidRequest", "The item is not a file.", out pOut);
                    string varKey = Guid.NewGuid().ToString("N");
                    // The key is removed when its download is served, while Graph's download
                    // address can be fetched again until it expires.
                    _DownloadList[varKey] = varRel;
                    pLocation = "https://" + varHost + "/download/" + varKey;
                    pOut = new byte[0];
                    return 302;
                }
                if (varMethod == "POST" && varAction == "/children")
                    return funcCreateFolder(varRel, JObject.Parse(Encoding.UTF8.GetString(pBody)), pRequest.QueryString["@microsoft.graph.conflictBehavior"], out pOut);
                if (varMethod == "PATCH" && varAction == "")
                    return funcUpdate(varRel, JObject.Parse(Encoding.UTF8.GetString(pBody)), out pOut);
                if (varMethod == "DELETE" && varAction == "")
                {
                    if (varRel == "")
                        return funcError(403, "accessDenied", "The root cannot be deleted.", out pOut);
                    // Deletion is final here; OneDrive moves a deleted item to its recycle bin.
                    if (Directory.Exists(varFull)) Directory.Delete(varFull, true); else File.Delete(varFull);
                    pOut = new byte[0];
                    return 204;
                }
            }
            return funcError(405, "invalidRequest", "Method not allowed", out pOut);
        }

        private int funcCreateFolder(string pParent, JObject pItem, string pConflict, out byte[] pOut)
        {
            string varName = (string)pItem["name"] ?? "";
            if (pItem["folder"] == null)
                return funcError(400, "invalidRequest", "Only folders are created here.", out pOut);
            if (!funcIsValidName(varName))
                return funcError(400, "invalidRequest", "The provided name cannot contain any illegal characters.", out pOut);
            if (!Directory.Exists(funcFull(pParent)))
                return funcError(400, "invalidRequest", "The parent is not a folder.", out pOut);
            string varConflict = (string)pItem["@microsoft.graph.conflictBehavior"] ?? pConflict ?? "fail";
            string varRel = funcJoin(pParent, varName);
            bool varExists = Directory.Exists(funcFull(varRel)) || File.Exists(funcFull(varRel));
            if (varExists && varConflict == "rename")
            {
                for (int i = 1; Directory.Exists(funcFull(varRel)) || File.Exists(funcFull(varRel)); i++)
                    varRel = funcJoin(pParent, varName + " " + i);
            }
            else if (varExists && varConflict == "replace")
            {
                if (Directory.Exists(funcFull(varRel))) Directory.Delete(funcFull(varRel), true); else File.Delete(funcFull(varRel));
            }
            else if (varExists)
                return funcError(409, "nameAlreadyExists", "The specified item name already exists.", out pOut);
            Directory.CreateDirectory(funcFull(varRel));
            return funcJson(201, funcItem(varRel), out pOut);
        }

        private int funcUpdate(string pRel, JObject pItem, out byte[] pOut)
        {
            if (pRel == "")
                return funcError(403, "accessDenied", "The root cannot be changed.", out pOut);
            string varParent = funcParent(pRel), varName = Path.GetFileName(funcFull(pRel));
            string varParentId = (string)pItem.SelectToken("parentReference.id");
            if (varParentId != null)
            {
                varParent = funcGetPath(varParentId);
                if (varParent == null || !Directory.Exists(funcFull(varParent)))
                    return funcError(404, "itemNotFound", "The destination folder could not be found.", out pOut);
            }
            if (pItem["name"] != null) varName = (string)pItem["name"];
            if (!funcIsValidName(varName))
                return funcError(400, "invalidRequest", "The provided name cannot contain any illegal characters.", out pOut);
            string varNew = funcJoin(varParent, varName);
            if (varNew == pRel)
                return funcJson(200, funcItem(pRel), out pOut);
            if ((varNew + "/").StartsWith(pRel + "/"))
                return funcError(400, "invalidRequest", "A folder cannot be moved into itself.", out pOut);
            if (Directory.Exists(funcFull(varNew)) || File.Exists(funcFull(varNew)))
                return funcError(409, "nameAlreadyExists", "The specified item name already exists.", out pOut);
            if (Directory.Exists(funcFull(pRel))) Directory.Move(funcFull(pRel), funcFull(varNew));
            else File.Move(funcFull(pRel), funcFull(varNew));
            return funcJson(200, funcItem(varNew), out pOut);
        }

        /// <summary>The drive item of a path (relative to the drive, "/" between names; "" is the root).</summary>
        private JObject funcItem(string pRel)
        {
            string varFull = funcFull(pRel);
            // The item carries only id, name, a folder or file facet, size, lastModifiedDateTime
            // and parentReference; Graph's items also carry fields such as eTag, createdDateTime
            // and webUrl.
            JObject varItem = new JObject { ["id"] = funcGetId(pRel), ["name"] = pRel == "" ? "root" : Path.GetFileName(varFull) };
            if (Directory.Exists(varFull))
            {
                varItem["folder"] = new JObject { ["childCount"] = Directory.GetFileSystemEntries(varFull).Length };
                varItem["lastModifiedDateTime"] = Directory.GetLastWriteTimeUtc(varFull).ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            else
            {
                varItem["size"] = new FileInfo(varFull).Length;
                varItem["file"] = new JObject { ["mimeType"] = pRel.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "text/xml" : "application/octet-stream" };
                varItem["lastModifiedDateTime"] = File.GetLastWriteTimeUtc(varFull).ToString("yyyy-MM-ddTHH:mm:ssZ");
            }
            if (pRel != "")
            {
                string varParent = funcParent(pRel);
                varItem["parentReference"] = new JObject
                {
                    ["id"] = funcGetId(varParent),
                    ["path"] = "/drive/root:" + string.Concat(varParent.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(p => "/" + Uri.EscapeDataString(p))),
                };
            }
            return varItem;
        }

        private static bool funcIsValidName(string pName) => pName.Length > 0 && pName != "." && pName != ".." && pName.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0;

        private static string funcJoin(string pParent, string pName) => pParent == "" ? pName : pParent + "/" + pName;

        private static string funcParent(string pRel) => pRel.Contains("/") ? pRel.Substring(0, pRel.LastIndexOf('/')) : "";

        private string funcFull(string pRel) => pRel == "" ? _Drive : Path.Combine(_Drive, pRel.Replace('/', Path.DirectorySeparatorChar));

        private static string funcGetId(string pRel) => pRel == "" ? "root" : BitConverter.ToString(Encoding.UTF8.GetBytes(pRel)).Replace("-", "");

        /// <summary>The path of an id, null when it names none.</summary>
        private static string funcGetPath(string pId)
        {
            if (pId == "root") return "";
            if (pId.Length == 0 || pId.Length % 2 != 0 || !Regex.IsMatch(pId, "^[0-9A-F]+$")) return null;
            string varRel = Encoding.UTF8.GetString(Enumerable.Range(0, pId.Length / 2).Select(i => Convert.ToByte(pId.Substring(i * 2, 2), 16)).ToArray());
            return varRel.Split('/').All(funcIsValidName) ? varRel : null;
        }
    }
}
