// Stand-in for what the desktop program's sign-in (MSAL, Microsoft's sign-in service) leaves for a
// cloud-drive channel: the token cache the channel reads from the parameter <channel id>-OAuth20TokenCache
// (clouddrive/clsAbsCloudDrive.BeforeAccessNotificationAsync: MSAL v3 cache JSON, gzip, base64), holding
// the account, a refresh token and an access token still valid for the given minutes, so that
// AcquireTokenSilent answers from the cache. The access token is the drive's token (<data folder>/token),
// made at random the first time and kept, so that GraphDrive accepts it.
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace stubs.GraphDrive
{
    public static class clsTokenCache
    {
        /// <summary>The consumers' tenant (personal Microsoft accounts), the realm of a channel without a tenant.</summary>
        private const string consConsumers = "9188040d-6c67-4c5b-b112-36a304b66dad";
        private const string consEnv = "login.microsoftonline.com";

        /// <summary>
        /// The parameter value for a channel of pClientId (CloudDriveClientId), pTenantId (CloudDriveTenantId,
        /// empty for personal accounts) signed in as pUserName (CloudDriveUserIdent), for pScopes (its
        /// channelscope values, space-separated).
        /// </summary>
        public static string funcMake(string pFolder, string pClientId, string pUserName, string pTenantId, string pScopes, int pMinutes)
        {
            string varTokenFile = Path.Combine(pFolder, "token");
            Directory.CreateDirectory(pFolder);
            if (!File.Exists(varTokenFile) || File.ReadAllText(varTokenFile).Trim().Length == 0)
                File.WriteAllText(varTokenFile, funcRandom(48));
            string varToken = File.ReadAllText(varTokenFile).Trim();

            string varRealm = string.IsNullOrEmpty(pTenantId) ? consConsumers : pTenantId.ToLowerInvariant();
            string varUid = Guid.NewGuid().ToString();
            string varHome = varUid + "." + varRealm;
            string varClient = pClientId.ToLowerInvariant();
            long varNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string varExpires = (varNow + pMinutes * 60L).ToString();
            string varClientInfo = funcBase64Url(new JObject { ["uid"] = varUid, ["utid"] = varRealm }.ToString(Newtonsoft.Json.Formatting.None));

            JObject varCache = new JObject
            {
                ["Account"] = new JObject
                {
                    [$"{varHome}-{consEnv}-{varRealm}"] = new JObject
                    {
                        ["home_account_id"] = varHome, ["environment"] = consEnv, ["realm"] = varRealm, ["local_account_id"] = varUid,
                        ["username"] = pUserName, ["authority_type"] = "MSSTS", ["client_info"] = varClientInfo,
                    },
                },
                ["AccessToken"] = new JObject
                {
                    [$"{varHome}-{consEnv}-accesstoken-{varClient}-{varRealm}-{pScopes.ToLowerInvariant()}"] = new JObject
                    {
                        ["home_account_id"] = varHome, ["environment"] = consEnv, ["client_id"] = pClientId, ["credential_type"] = "AccessToken",
                        ["secret"] = varToken, ["realm"] = varRealm, ["target"] = pScopes, ["token_type"] = "Bearer",
                        ["cached_at"] = varNow.ToString(), ["expires_on"] = varExpires, ["extended_expires_on"] = varExpires,
                    },
                },
                ["RefreshToken"] = new JObject
                {
                    [$"{varHome}-{consEnv}-refreshtoken-{varClient}--"] = new JObject
                    {
                        ["home_account_id"] = varHome, ["environment"] = consEnv, ["client_id"] = pClientId,
                        ["credential_type"] = "RefreshToken", ["secret"] = funcRandom(48),
                    },
                },
                ["AppMetadata"] = new JObject
                {
                    [$"appmetadata-{consEnv}-{varClient}"] = new JObject { ["environment"] = consEnv, ["client_id"] = pClientId },
                },
            };

            using (MemoryStream varOut = new MemoryStream())
            {
                using (GZipStream varGzip = new GZipStream(varOut, CompressionMode.Compress, true))
                {
                    byte[] varBytes = Encoding.UTF8.GetBytes(varCache.ToString(Newtonsoft.Json.Formatting.None));
                    varGzip.Write(varBytes, 0, varBytes.Length);
                }
                return Convert.ToBase64String(varOut.ToArray());
            }
        }

        private static string funcRandom(int pBytes)
        {
            byte[] varBytes = new byte[pBytes];
            using (RandomNumberGenerator varRng = RandomNumberGenerator.Create()) varRng.GetBytes(varBytes);
            return funcBase64Url(varBytes);
        }

        private static string funcBase64Url(string pText) => funcBase64Url(Encoding.UTF8.GetBytes(pText));

        private static string funcBase64Url(byte[] pBytes) => Convert.ToBase64String(pBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
