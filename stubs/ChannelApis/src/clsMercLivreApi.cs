// Stand-in for the web API of Mercado Livre (see clsChannelApisServer): only the route the program
// calls (clsMercLivreService, clsReceiverByMercLivre), answered from <data folder>/mlivre:
//   <user id>/tokens    the access tokens of that user (the Bearer the program sends), one a line
//   <user id>/*         the user's invoice files (the XMLs of its sales, returns, ...; any other file too)
// A file's date is the day of its first dhEmi (or dEmi), else the file's date (see clsDocFile).
//   GET api.mercadolibre.com/users/<user id>/invoices/sites/MLB/batch_request/period/stream?start=yyyyMMdd&end=yyyyMMdd&file_types=xml[,pdf]&simple_folder=true&...
//       a ZIP (application/zip) of the user's files of those file types dated between start and end (both
//       included), each at the top of the ZIP; 404 when the period has none. The sale, return, full,
//       others and caller.type filters are taken as "all".
// A request whose Bearer is not a token of the user in the path is refused with 401 (invalid access token).
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace stubs.ChannelApis
{
    public class clsMercLivreApi : clsServiceBase
    {
        public override int funcServe(HttpListenerRequest pRequest, byte[] pBody, out byte[] pOut, out string pContentType)
        {
            pOut = new byte[0];
            pContentType = "application/json; charset=utf-8";
            Match varRoute = Regex.Match(pRequest.Url.AbsolutePath, "^/users/([^/]+)/invoices/sites/MLB/batch_request/period/stream/?$", RegexOptions.IgnoreCase);
            if (pRequest.HttpMethod != "GET" || !varRoute.Success) return 404;

            string varUserFolder = Path.Combine(Folder, Path.GetFileName(Uri.UnescapeDataString(varRoute.Groups[1].Value)));
            if (!clsBlingApi.funcIsTokenValid(varUserFolder, pRequest))
            {
                pOut = Encoding.UTF8.GetBytes("{\"message\":\"invalid access token\",\"error\":\"not_found\",\"status\":401,\"cause\":[]}");
                return 401;
            }

            string varBegin = funcGetDay(pRequest.QueryString["start"]), varEnd = funcGetDay(pRequest.QueryString["end"]);
            string[] varTypes = (pRequest.QueryString["file_types"] ?? "xml").ToLower().Split(',').Select(r => "." + r.Trim()).ToArray();
            var varFiles = Directory.GetFiles(varUserFolder).Where(f => varTypes.Contains(Path.GetExtension(f).ToLower()))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .Where(f =>
                {
                    string varDate = Path.GetExtension(f).ToLower() == ".xml" ? clsDocFile.funcRead(f).Date : File.GetLastWriteTime(f).ToString("yyyy-MM-dd");
                    return string.CompareOrdinal(varDate, varBegin) >= 0 && string.CompareOrdinal(varDate, varEnd) <= 0;
                }).ToList();
            if (varFiles.Count == 0)
            {
                pOut = Encoding.UTF8.GetBytes("{\"message\":\"no invoices found for the period\",\"error\":\"not_found\",\"status\":404,\"cause\":[]}");
                return 404;
            }

            using (MemoryStream varZip = new MemoryStream())
            {
                using (ZipArchive varArchive = new ZipArchive(varZip, ZipArchiveMode.Create, true))
                    foreach (string varFile in varFiles)
                        using (Stream varEntry = varArchive.CreateEntry(Path.GetFileName(varFile)).Open())
                        using (FileStream varIn = File.OpenRead(varFile))
                            varIn.CopyTo(varEntry);
                pOut = varZip.ToArray();
            }
            pContentType = "application/zip";
            return 200;
        }

        /// <summary>yyyyMMdd as yyyy-MM-dd ("" when it is not a day).</summary>
        private static string funcGetDay(string pValue)
        {
            return DateTime.TryParseExact(pValue ?? "", "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out DateTime varDate) ? varDate.ToString("yyyy-MM-dd") : "";
        }
    }
}
