/*
 * Two settable properties, an int id and a string name, with no logic.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.GenesisModels
{
    public class tb_usuario
    {
        public int idusuario { get; set; }
        public string nomeusuario { get; set; }
    }
}
