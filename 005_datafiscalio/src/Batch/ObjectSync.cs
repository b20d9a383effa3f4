using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Objeto pendente de envio à nuvem: tipo, chave (JSON) e ação (Insert/Update/Delete). Tabela objectsync; chave DsObject + DsObjKey.
    /// </summary>
    public class ObjectSync
    {
        [Key]
        public string DsObject { get; set; }
        [Key]
        public string DsObjKey { get; set; }
        public string DsAction { get; set; }
        public string DsIsXml { get; set; }
        public string DsUptSql { get; set; }
        public string DsDate { get; set; }
    }
}
