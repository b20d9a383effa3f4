/*
 * Plain container for an auth token response. Every field is a string, including the expiry and
 * timestamp, so any conversion to numbers or dates is up to the caller.
 */
namespace srv.fiscal.io
{
    public class AuthTokenResponseModel
    {
        public string AuthGuid { get; set; }
        public string RequestUrl { get; set; }
        public string ClientAppKey { get; set; }
        public string ClientUserId { get; set; }
        public string ClientSecretKey { get; set; }
        public string TokenRefresh { get; set; }
        public string TokenAccess { get; set; }
        public string TokenExpireIn { get; set; }
        public string TokenDtTime { get; set; }
    }
}
