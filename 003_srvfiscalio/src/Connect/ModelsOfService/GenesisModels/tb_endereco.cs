/*
 * Plain pair of int properties; both read 0 until assigned, and nothing checks them.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.GenesisModels
{
    public class tb_endereco
    {
        public int idendereco { get; set; }
        public int siglaestado { get; set; }
    }
}
