/*
 * Four settable properties, two ints and two strings, with no behavior.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.VersaModels
{
    public class empresa
    {
        public int codempresa { get; set; }
        public string nomempresa { get; set; }
        public int codestado { get; set; }
        public string cgc { get; set; }
    }
}
