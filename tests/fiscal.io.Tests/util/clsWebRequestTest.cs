/*
 * Runs a local HttpListener that answers one GET with a session cookie and a form with hidden
 * fields. It answers one POST by echoing the cookie and body inside lblErro. clsWebRequest must
 * fetch the page, build post data from the hidden fields, post it back with the cookie, and read
 * the error text. The server task handles exactly two requests in order, so the client must send
 * the GET before the POST.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using util.fiscal.io;
using Xunit;

namespace fiscal.io.Tests.util
{
    public class clsWebRequestTest
    {
        [Fact]
        public async Task Post_ResendsHiddenFieldsWithTheSessionCookie()
        {
            // Binding port 0 lets the system pick a free port, which is read and then released for
            // the HttpListener prefix.
            var varTcp = new TcpListener(IPAddress.Loopback, 0);
            varTcp.Start();
            int varPort = ((IPEndPoint)varTcp.LocalEndpoint).Port;
            varTcp.Stop();
            string varUrl = "http://127.0.0.1:" + varPort + "/portal/";

            using (var varListener = new HttpListener())
            {
                varListener.Prefixes.Add(varUrl);
                varListener.Start();
                Task varServer = Task.Run(async () =>
                {
                    var varGet = await varListener.GetContextAsync();
                    // The client must send this session cookie back on the POST.
                    varGet.Response.Headers.Add("Set-Cookie", "ASP.NET_SessionId=abc; path=/");
                    // __VIEWSTATE holds an encoded ampersand that must arrive form-encoded as %26;
                    // the assert expects the empty __EVENTTARGET to be left out.
                    funcWrite(varGet.Response, "<form id='form1'><input type='hidden' name='__VIEWSTATE' value='v&amp;1'/>" +
                        "<input type='hidden' name='__EVENTTARGET' value=''/><div id='lblErro'></div></form>");
                    var varPost = await varListener.GetContextAsync();
                    string varBody = new StreamReader(varPost.Request.InputStream).ReadToEnd();
                    // Echoes the cookie value and the raw body as cookie|body inside lblErro,
                    // which funcGetErrorComSat reads back.
                    funcWrite(varPost.Response, "<span id='lblErro'>" + varPost.Request.Cookies["ASP.NET_SessionId"]?.Value + "|" + varBody + "</span>");
                });

                var varclsWebRequest = new clsWebRequest(null, 10, null);
                clsReturn varclsGet = await varclsWebRequest.funcGetAsync(varUrl, null, true);
                Assert.False(varclsGet.HasError);
                // &x=1 is appended to show that extra fields pass through unchanged.
                string varPostData = varclsWebRequest.funcGetPostData(varclsGet.GetValue("HtmlCode"), false, true) + "&x=1";

                clsReturn varclsPost = await varclsWebRequest.funcPostAsync(varclsWebRequest.funcGetPageRet(varclsGet), varclsWebRequest.funcGetCookie(varclsGet), true, varPostData);
                // Awaiting the server task surfaces any exception it threw.
                await varServer;

                Assert.Equal("abc|__VIEWSTATE=v%261&x=1", varclsWebRequest.funcGetErrorComSat(varclsPost.GetValue("HtmlCode")));
                // The GET page has an empty lblErro div, which gives an empty string.
                Assert.Equal("", varclsWebRequest.funcGetErrorComSat(varclsGet.GetValue("HtmlCode")));
            }
        }

        private static void funcWrite(HttpListenerResponse pResponse, string pHtml)
        {
            byte[] varBytes = System.Text.Encoding.UTF8.GetBytes(pHtml);
            pResponse.ContentType = "text/html; charset=utf-8";
            pResponse.OutputStream.Write(varBytes, 0, varBytes.Length);
            // Close sends the response and ends the request.
            pResponse.Close();
        }
    }
}
