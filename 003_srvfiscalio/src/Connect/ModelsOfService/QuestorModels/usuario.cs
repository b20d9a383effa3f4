/*
 * Int code and string name; it shares its class name with VersaModels.usuario, so code importing
 * both namespaces must qualify one.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.QuestorModels
{
    public class usuario
    {
        public int codigousuario { get; set; }
        public string nomeusuario { get; set; }
    }
}
