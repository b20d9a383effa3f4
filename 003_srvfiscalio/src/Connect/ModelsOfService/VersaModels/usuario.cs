/*
 * Int code and string name; it has the same class name as QuestorModels.usuario, so qualify it
 * when both namespaces are imported.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.VersaModels
{
    public class usuario
    {
        public int codusuario { get; set; }
        public string nomusuario { get; set; }
    }
}
