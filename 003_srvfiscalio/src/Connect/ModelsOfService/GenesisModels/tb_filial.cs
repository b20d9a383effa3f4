/*
 * Five settable properties with no behavior; the three strings stay null and the two ints 0 until
 * assigned.
 */
namespace srv.fiscal.io.Connect.ModelsOfService.GenesisModels
{
    public class tb_filial
    {
        public int idfilial { get; set; }
        public string nomefilial { get; set; }
        public string cnpj { get; set; }
        public string inscricaoestadual { get; set; }
        public int idendereco { get; set; }
    }
}
