using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// An external system (ERP) the service connects to (key ID): SysType picks the connector, DbaType
    /// and DbaConStr the database, TableSufixName the table prefix/suffix; DFeDocIn, DFeDocOut,
    /// DFeFilial, ... switch the jobs ("X" = on); ForAllCompanies empty = only the branches linked in
    /// ExtSystFilial.
    /// </summary>
    public class ExtSyst
    {
        [Key]
        public string ID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string SysType { get; set; }
        public string DbaType { get; set; }
        /// <summary>Connection string of the ERP database (clsDbaFactory.funcGetClassAsync(ExtSyst)).</summary>
        public string DbaConStr { get; set; }
        public string TableSufixName { get; set; }
        public string CaseSensitiveCollation { get; set; }
        public string NFeFieldName { get; set; }
        public string CTeFieldName { get; set; }
        public string Machine { get; set; }
        public string Frequency { get; set; }
        public string ForAllCompanies { get; set; }
        public string FilialUnica { get; set; }
        public string NoAddExtId { get; set; }
        public string DFeFilial { get; set; }
        public string DFeDocIn { get; set; }
        public string DFeDocOut { get; set; }
        public string DFeExport { get; set; }
        public string DFeRecycle { get; set; }
        public string DFeOperationConfirm { get; set; }
        public string DFeRunConfirmAfterHours { get; set; }
    }
}
