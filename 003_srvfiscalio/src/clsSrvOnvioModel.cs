/*
 * Holds the Token string deserialized from the Onvio token response.
 */
namespace srv.fiscal.io
{
    public class clsSrvOnvioModel
    {
        public string Token { get; set; }

    }
}
