/*
 * Holds status data for a fiscal document: a header with a status, a digest value and a list of
 * event items, each item made of five strings. The constructors set nothing, so EventList stays
 * null until it is assigned.
 */
using System;
using System.Collections.Generic;

namespace srv.fiscal.io.DFeData
{
    public class clsDFeStatHeaderModel
    {
        public String DocStatus { get; set; }
        public String DigestVal { get; set; }
        public List<clsDFeStatItemModel> EventList { get; set; }
        
        public clsDFeStatHeaderModel()
        {
        }
    }

    public class clsDFeStatItemModel
    {
        public String Evento { get; set; }
        public String Protoc { get; set; }
        public String DtAuth { get; set; }
        public String DtNacn { get; set; }
        public String Motivo { get; set; }

        public clsDFeStatItemModel()
        {
        }
    }
}
