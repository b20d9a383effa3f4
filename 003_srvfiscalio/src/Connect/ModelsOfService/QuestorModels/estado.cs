/*
 * Holds an int code and a string uf, both settable and unvalidated.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.QuestorModels
{
    public class estado
    {
        public int codestado { get; set; }
        public string uf { get; set; }
    }
}
