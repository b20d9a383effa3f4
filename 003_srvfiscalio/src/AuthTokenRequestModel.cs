/*
 * Plain container for the string fields of an auth token request; it holds no logic of its own.
 */
namespace srv.fiscal.io
{
    public class AuthTokenRequestModel
    {
        public string AuthGuid { get; set; }
        public string Service { get; set; }
        public string InsId { get; set; }
        public string Filial { get; set; }
        public string Email { get; set; }
        public string Invite { get; set; }

    }
}
