// Stand-in for Amazon S3 (the InsAwsServiceUrl the cloud API names for CLOUDSYNC DATABASE):
// path-style object calls of AWSSDK.S3 into a folder, <folder>/<bucket>/<key>. A bucket is a
// folder that exists. PUT (plain or aws-chunked body), GET, HEAD, DELETE, and the multipart
// upload TransferUtility uses for large files. Signatures are not checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace stubs.S3
{
    public class clsS3Server : IDisposable
    {
        private const string consXmlNs = "http://s3.amazonaws.com/doc/2006-03-01/";
        private readonly HttpListener _Listener = new HttpListener();
        private readonly string _Folder;

        public clsS3Server(string pAddress, string pFolder)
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
            HttpListenerRequest varRequest = pContext.Request;
            HttpListenerResponse varResponse = pContext.Response;
            try
            {
                string[] varPath = varRequest.Url.AbsolutePath.TrimStart('/').Split(new[] { '/' }, 2);
                string varBucket = Uri.UnescapeDataString(varPath[0]);
                string varKey = varPath.Length > 1 ? Uri.UnescapeDataString(varPath[1]) : "";
                string varBucketDir = Path.Combine(_Folder, varBucket);
                string varFile = Path.Combine(varBucketDir, varKey.Replace('/', Path.DirectorySeparatorChar));
                string varUploadId = varRequest.QueryString["uploadId"];

                // Real S3 serves bucket-level calls (an empty key) and accepts keys with a ..
                // segment; this stub answers both with 404 NoSuchBucket, as it does for a bucket
                // folder that does not exist.
                if (varBucket == "" || varKey == "" || varKey.Split('/').Contains("..") || !Directory.Exists(varBucketDir))
                    funcError(varResponse, 404, "NoSuchBucket", varBucket);
                else if (varRequest.HttpMethod == "POST" && varRequest.Url.Query.Contains("uploads"))
                {
                    string varId = Guid.NewGuid().ToString("N");
                    Directory.CreateDirectory(funcPartDir(varId));
                    funcXml(varResponse, new XElement(XName.Get("InitiateMultipartUploadResult", consXmlNs),
                        new XElement(XName.Get("Bucket", consXmlNs), varBucket), new XElement(XName.Get("Key", consXmlNs), varKey), new XElement(XName.Get("UploadId", consXmlNs), varId)));
                }
                else if (varRequest.HttpMethod == "PUT" && varUploadId != null)
                {
                    byte[] varData = funcReadBody(varRequest);
                    // An unknown upload id makes this write throw, giving 500 InternalError, where
                    // S3 answers 404 NoSuchUpload.
                    File.WriteAllBytes(Path.Combine(funcPartDir(varUploadId), int.Parse(varRequest.QueryString["partNumber"]).ToString("D5")), varData);
                    varResponse.AddHeader("ETag", funcETag(varData));
                    varResponse.StatusCode = 200;
                }
                else if (varRequest.HttpMethod == "POST" && varUploadId != null)
                {
                    funcReadBody(varRequest);
                    // S3 joins only the parts the completion body lists and checks their ETags;
                    // this stub ignores the body and joins every stored part.
                    byte[] varData = Directory.GetFiles(funcPartDir(varUploadId)).OrderBy(f => f, StringComparer.Ordinal).SelectMany(File.ReadAllBytes).ToArray();
                    funcWrite(varFile, varData);
                    Directory.Delete(funcPartDir(varUploadId), true);
                    // S3 gives a multipart object the MD5 of its parts' MD5s plus a -N suffix as
                    // its ETag; here it is the MD5 of the whole data, as for a plain PUT.
                    funcXml(varResponse, new XElement(XName.Get("CompleteMultipartUploadResult", consXmlNs),
                        new XElement(XName.Get("Bucket", consXmlNs), varBucket), new XElement(XName.Get("Key", consXmlNs), varKey), new XElement(XName.Get("ETag", consXmlNs), funcETag(varData))));
                }
                else if (varRequest.HttpMethod == "DELETE" && varUploadId != null)
                {
                    // S3 answers 404 NoSuchUpload for an unknown upload id; this stub answers 204.
                    if (Directory.Exists(funcPartDir(varUploadId))) Directory.Delete(funcPartDir(varUploadId), true);
                    varResponse.StatusCode = 204;
                }
                else if (varRequest.HttpMethod == "PUT")
                {
                    byte[] varData = funcReadBody(varRequest);
                    funcWrite(varFile, varData);
                    varResponse.AddHeader("ETag", funcETag(varData));
                    varResponse.StatusCode = 200;
                }
                else if (varRequest.HttpMethod == "DELETE")
                {
                    if (File.Exists(varFile)) File.Delete(varFile);
                    varResponse.StatusCode = 204;
                }
                else if (!File.Exists(varFile))
                    funcError(varResponse, 404, "NoSuchKey", varKey);
                else
                {
                    // A Range header is ignored and the whole object comes back with 200, where S3
                    // answers 206 with just that range.
                    byte[] varData = File.ReadAllBytes(varFile);
                    varResponse.StatusCode = 200;
                    varResponse.ContentType = "application/octet-stream";
                    varResponse.AddHeader("ETag", funcETag(varData));
                    varResponse.AddHeader("Last-Modified", File.GetLastWriteTimeUtc(varFile).ToString("R"));
                    varResponse.ContentLength64 = varData.Length;
                    if (varRequest.HttpMethod == "GET") varResponse.OutputStream.Write(varData, 0, varData.Length);
                }
            }
            catch (Exception ex)
            {
                try { funcError(varResponse, 500, "InternalError", ex.Message); } catch { }
            }
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {varRequest.HttpMethod} {varRequest.Url.PathAndQuery} -> {varResponse.StatusCode}");
            try { varResponse.Close(); } catch { }
        }

        private string funcPartDir(string pUploadId) => Path.Combine(_Folder, ".uploads", Path.GetFileName(pUploadId));

        private static void funcWrite(string pFile, byte[] pData)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pFile));
            File.WriteAllBytes(pFile, pData);
        }

        private static string funcETag(byte[] pData)
        {
            using (MD5 varMd5 = MD5.Create())
                return "\"" + BitConverter.ToString(varMd5.ComputeHash(pData)).Replace("-", "").ToLower() + "\"";
        }

        // The body as sent; an aws-chunked body ("size;chunk-signature=...\r\n data \r\n", ending
        // with a chunk of size 0 and optional trailers) is decoded to its data.
        private static byte[] funcReadBody(HttpListenerRequest pRequest)
        {
            MemoryStream varBody = new MemoryStream();
            pRequest.InputStream.CopyTo(varBody);
            byte[] varRaw = varBody.ToArray();
            string varSha = pRequest.Headers["x-amz-content-sha256"] ?? "";
            if (!varSha.StartsWith("STREAMING-") && !(pRequest.Headers["Content-Encoding"] ?? "").Contains("aws-chunked"))
                return varRaw;
            MemoryStream varData = new MemoryStream();
            int varPos = 0;
            while (varPos < varRaw.Length)
            {
                int varEnd = funcIndexOfCrLf(varRaw, varPos);
                string varHead = Encoding.ASCII.GetString(varRaw, varPos, varEnd - varPos);
                int varSize = Convert.ToInt32(varHead.Split(';')[0].Trim(), 16);
                if (varSize == 0) break;
                varData.Write(varRaw, varEnd + 2, varSize);
                varPos = varEnd + 2 + varSize + 2;
            }
            return varData.ToArray();
        }

        private static int funcIndexOfCrLf(byte[] pData, int pStart)
        {
            for (int i = pStart; i < pData.Length - 1; i++)
                if (pData[i] == '\r' && pData[i + 1] == '\n') return i;
            return pData.Length;
        }

        private static void funcXml(HttpListenerResponse pResponse, XElement pElement)
        {
            byte[] varBytes = Encoding.UTF8.GetBytes(new XDocument(pElement).ToString());
            pResponse.StatusCode = 200;
            pResponse.ContentType = "application/xml";
            pResponse.ContentLength64 = varBytes.Length;
            pResponse.OutputStream.Write(varBytes, 0, varBytes.Length);
        }

        private static void funcError(HttpListenerResponse pResponse, int pStatus, string pCode, string pResource)
        {
            byte[] varBytes = Encoding.UTF8.GetBytes(new XDocument(new XElement("Error", new XElement("Code", pCode), new XElement("Message", pCode), new XElement("Resource", pResource))).ToString());
            pResponse.StatusCode = pStatus;
            pResponse.ContentType = "application/xml";
            pResponse.ContentLength64 = varBytes.Length;
            pResponse.OutputStream.Write(varBytes, 0, varBytes.Length);
        }
    }
}
