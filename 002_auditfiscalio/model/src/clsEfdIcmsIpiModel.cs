/*
 * Plain data classes that hold the records of an EFD ICMS/IPI file as a tree rooted at
 * clsBlockLine0000, with each property holding one field as text. Child records sit in list or
 * item fields of their parent: 0150 holds 0175; 0200 holds 0205, 0206, 0210 and 0220; the chain
 * 1001, 1010, 1100, 1105, 1110 holds the export data; and the 0990, 1990, 9900, 9990 and 9999
 * records hang off the root. Only Line0200List starts as an empty list. Every other child list or
 * item is null until a caller assigns it, so code that fills the tree must create them first. Only
 * clsBlockLine1010 has behaviour: its constructor fills every property with a default.
 */
using System;
using System.Collections.Generic;

namespace model.audit.fiscal.io.Comex
{
    /// <summary>
    /// Opening record of an EFD ICMS/IPI file (layout order: REG ... IND_ATIV). clsSpedComex maps
    /// fields by position through reflection, so the property order is the record's field order;
    /// the public fields hold the records read below it.
    /// </summary>
    public class clsBlockLine0000
    {
        public string REG { get; set; }
        public string COD_VER { get; set; }
        public string COD_FIN { get; set; }
        /// <summary>
        /// Every field is a string, so dates, codes and numbers are kept exactly as read and
        /// nothing is parsed or checked in these classes.
        /// </summary>
        public string DT_INI { get; set; }
        public string DT_FIN { get; set; }
        public string NOME { get; set; }
        public string CNPJ { get; set; }
        public string CPF { get; set; }
        public string UF { get; set; }
        public string IE { get; set; }
        public string COD_MUN { get; set; }
        public string IM { get; set; }
        public string SUFRAMA { get; set; }
        public string IND_PERFIL { get; set; }
        public string IND_ATIV { get; set; }

        /// <summary>
        /// Null until assigned, unlike Line0200List below, so it must be created before
        /// participants are added.
        /// </summary>
        public List<clsBlockLine0150> Line0150List;
        /// <summary>
        /// Already created, so items can be added without a null check, and an empty list means no
        /// 0200 records.
        /// </summary>
        public List<clsBlockLine0200> Line0200List = new List<clsBlockLine0200>();
        public clsBlockLine0990 Line0990Item;
        public clsBlockLine1001 Line1001Item;
        public clsBlockLine1990 Line1990Item;
        /// <summary>
        /// Null by default, like the other child lists and items of this record except
        /// Line0200List.
        /// </summary>
        public List<clsBlockLine9900> Line9900List;
        public clsBlockLine9990 Line9990Item;
        public clsBlockLine9999 Line9999Item;
    }

    /// <summary>
    /// Participant record; its 0175 changes are written right after it.
    /// </summary>
    public class clsBlockLine0150
    {
        public string REG { get; set; }
        public string COD_PART { get; set; }
        public string NOME { get; set; }
        public string COD_PAIS { get; set; }
        public string CNPJ { get; set; }
        public string CPF { get; set; }
        public string IE { get; set; }
        public string COD_MUN { get; set; }
        public string SUFRAMA { get; set; }
        public string END { get; set; }
        public string NUM { get; set; }
        public string COMPL { get; set; }
        public string BAIRRO { get; set; }

        /// <summary>
        /// Null by default, so a participant with no 0175 changes may carry null here rather than
        /// an empty list.
        /// </summary>
        public List<clsBlockLine0175> Line0175List;
    }

    public class clsBlockLine0175
    {
        public string REG { get; set; }
        public string DT_ALT { get; set; }
        public string NR_CAMPO { get; set; }
        public string CONT_ANT { get; set; }
    }

    /// <summary>
    /// Item record; its 0205, 0206, 0210 and 0220 children are written after it in that order.
    /// </summary>
    public class clsBlockLine0200
    {
        public string REG { get; set; }
        public string COD_ITEM { get; set; }
        public string DESCR_ITEM { get; set; }
        public string COD_BARRA { get; set; }
        public string COD_ANT_ITEM { get; set; }
        public string UNID_INV { get; set; }
        public string TIPO_ITEM { get; set; }
        public string COD_NCM { get; set; }
        public string EX_IPI { get; set; }
        public string COD_GEN { get; set; }
        public string COD_LST { get; set; }
        /// <summary>
        /// Kept as text, so the rate keeps whatever decimal format the file line had.
        /// </summary>
        public string ALIQ_ICMS { get; set; }
        public string CEST { get; set; }

        /// <summary>
        /// All four child lists start null, and any of them may stay null when the item has no
        /// children of that type.
        /// </summary>
        public List<clsBlockLine0205> Line0205List;
        public List<clsBlockLine0206> Line0206List;
        public List<clsBlockLine0210> Line0210List;
        public List<clsBlockLine0220> Line0220List;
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
        /// Null until assigned; a 1010 created with new starts with every indicator set to "N".
        /// </summary>
        public clsBlockLine1010 Line1010Item;
    }

    public class clsBlockLine1010
    {
        /// <summary>
        /// Fills defaults through reflection, so any public property added to this class is covered
        /// without further code.
        /// </summary>
        public clsBlockLine1010()
        {
            // Walks every public property of the runtime type. A case-insensitive match on REG
            // gets "1010", and every other property gets "N", so a new record reads as 1010 with
            // all indicators set to "N".
            foreach (System.Reflection.PropertyInfo varprop in this.GetType().GetProperties())
                if (string.Equals(varprop.Name, "REG", StringComparison.OrdinalIgnoreCase))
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

        /// <summary>
        /// A string property added here is set to "N" by the constructor automatically, because the
        /// loop does not name any indicator.
        /// </summary>
        public string IND_GIAF4 { get; set; }
        public string IND_REST_RESSARC_COMPL_ICMS { get; set; }

        /// <summary>
        /// This is a field, not a property, so the constructor's GetProperties loop skips it and it
        /// stays null until assigned.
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
        /// Null by default; it is filled only when the declaration has export invoices.
        /// </summary>
        public List<clsBlockLine1105> Line1105List;
    }

    /// <summary>
    /// Export invoice of a 1100 declaration; its 1110 shipments are written after it.
    /// </summary>
    public class clsBlockLine1105
    {
        public string REG { get; set; }
        public string COD_MOD { get; set; }
        public string SERIE { get; set; }
        public string NUM_DOC { get; set; }
        public string CHV_NFE { get; set; }
        public string DT_DOC { get; set; }
        public string COD_ITEM { get; set; }

        /// <summary>
        /// Null by default, like the other child lists.
        /// </summary>
        public List<clsBlockLine1110> Line1110List;
    }

    /// <summary>
    /// Invoice of goods shipped to the exporter for an indirect export (field 4 is the series).
    /// </summary>
    public class clsBlockLine1110
    {
        public string REG { get; set; }
        public string COD_PART { get; set; }
        public string COD_MOD { get; set; }
        public string SERIE { get; set; }
        public string NUM_DOC { get; set; }
        public string DT_DOC { get; set; }
        public string CHV_NFE { get; set; }
        public string NR_MEMO { get; set; }
        public string QTD { get; set; }
        public string UNID { get; set; }
    }

    /// <summary>
    /// The 0990, 1990, 9990 and 9999 records each hold only REG and one quantity field, and 9900
    /// adds REG_BLC. All counts are strings, so nothing here computes or checks them.
    /// </summary>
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
