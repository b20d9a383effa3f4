using System.Collections.Generic;
using util.fiscal.io;

namespace audit.fiscal.io
{
    public class clsBlockLine0175
    {
        public string REG { get; set; }
        public string DT_ALT { get; set; }
        public string NR_CAMPO { get; set; }
        public string CONT_ANT { get; set; }
    }

    public class clsBlockLine0205
    {
        public string REG { get; set; }
        public string DESCR_ANT_ITEM { get; set; }
        public string DT_INI { get; set; }
        public string DT_FIM { get; set; }
        public string COD_ANT_ITEM { get; set; }
    }

    public class clsBlockLine0206
    {
        public string REG { get; set; }
        public string COD_COMB { get; set; }
    }

    public class clsBlockLine0210
    {
        public string REG { get; set; }
        public string COD_ITEM_COMP { get; set; }
        public string QTD_COMP { get; set; }
        public string PERDA { get; set; }
    }

    public class clsBlockLine0220
    {
        public string REG { get; set; }
        public string UNID_CONV { get; set; }
        public string FAT_CONV { get; set; }
        public string COD_BARRA { get; set; }
    }

    public class clsBlockLine1001
    {
        public string REG { get; set; }
        public string IND_MOV { get; set; }

        /// <summary>
        /// Child records are held in public fields, not properties.
        /// </summary>
        public clsBlockLine1010 Line1010Item;
    }

    public class clsBlockLine1010
    {
        /// <summary>
        /// Through reflection, REG is set to "1010" and every other string property to "N", so a
        /// new record means no indicators set.
        /// </summary>
        public clsBlockLine1010()
        {
            // Only properties are visited, so Line1100List is left null.
            foreach (System.Reflection.PropertyInfo varprop in this.GetType().GetProperties())
                if (clsFunction.IsEqual(varprop.Name, "REG", true))
                    varprop.SetValue(this, "1010");
                else
                    varprop.SetValue(this, "N");
        }


        public string REG { get; set; }
        public string IND_EXP { get; set; }
        public string IND_CCRF { get; set; }
        public string IND_COMB { get; set; }
        public string IND_USINA { get; set; }
        public string IND_VA { get; set; }
        public string IND_EE { get; set; }
        public string IND_CART { get; set; }
        public string IND_FORM { get; set; }
        public string IND_AER { get; set; }
        public string IND_GIAF1 { get; set; }
        public string IND_GIAF3 { get; set; }

        public string IND_GIAF4 { get; set; }
        public string IND_REST_RESSARC_COMPL_ICMS { get; set; }

        /// <summary>
        /// This list is null until it is assigned.
        /// </summary>
        public List<clsBlockLine1100> Line1100List;
    }

    public class clsBlockLine1100
    {
        public string REG { get; set; }
        public string IND_DOC { get; set; }
        public string NRO_DE { get; set; }
        public string DT_DE { get; set; }
        public string NAT_EXP { get; set; }
        public string NRO_RE { get; set; }
        public string DT_RE { get; set; }
        public string CHC_EMB { get; set; }
        public string DT_CHC { get; set; }
        public string DT_AVB { get; set; }
        public string TP_CHC { get; set; }
        public string PAIS { get; set; }

        /// <summary>
        /// This list is also null until it is assigned.
        /// </summary>
        public List<clsBlockLine1105> Line1105List;
    }

    public class clsBlockLine0990
    {
        public string REG { get; set; }
        public string QTD_LIN { get; set; }
    }
    public class clsBlockLine1990
    {
        public string REG { get; set; }
        public string QTD_LIN { get; set; }
    }
    public class clsBlockLine9900
    {
        public string REG { get; set; }
        public string REG_BLC { get; set; }
        public string QTD_REG_BLC { get; set; }
    }
    public class clsBlockLine9990
    {
        public string REG { get; set; }
        public string QTD_LIN_9 { get; set; }
    }

    public class clsBlockLine9999
    {
        public string REG { get; set; }
        public string QTD_LIN { get; set; }
    }

}
