/*
 * Property bags for a listing payload: a header whose data list holds the items. Each item has an
 * object-typed id, so any JSON value binds to it, plus two int fields and four string fields.
 */
using System.Collections.Generic;

namespace srv.fiscal.io
{
    public class clsSrvBlingDFeHeaderModel
    {
        public List<clsSrvBlingDFeItemModel> data { get; set; }
    }

    public class clsSrvBlingDFeItemModel
    {
        public object id { get; set; }
        public int tipo { get; set; }
        public int situacao { get; set; }
        public string numero { get; set; }
        public string dataEmissao { get; set; }
        public string dataOperacao { get; set; }
        public string chaveAcesso { get; set; }
    }
}
