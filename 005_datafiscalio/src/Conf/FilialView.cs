using System;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace data.fiscal.io
{
    /// <summary>
    /// A branch as the services read it: the filial row, plus whether the installation has it open
    /// (listed in FilialOpen), filled by clsDataFilial's queries, and the display forms of its CNPJ
    /// and name.
    /// </summary>
    public class FilialView : Filial
    {
        /// <summary>The FilialOpen row's Filial when the branch is open, else empty (not a column).</summary>
        [NotMapped]
        public string FilOpen { get; set; }

        /// <summary>
        /// The CNPJ (or CPF) as shown: 00.000.000/0000-00 (000.000.000-00); other values as they are.
        /// </summary>
        public string CNPJView
        {
            get
            {
                string varId = (CNPJ ?? string.Empty).Trim();
                if (varId.Length == 14 && varId.All(char.IsDigit)) return varId.Substring(0, 2) + "." + varId.Substring(2, 3) + "." + varId.Substring(5, 3) + "/" + varId.Substring(8, 4) + "-" + varId.Substring(12, 2);
                if (varId.Length == 11 && varId.All(char.IsDigit)) return varId.Substring(0, 3) + "." + varId.Substring(3, 3) + "." + varId.Substring(6, 3) + "-" + varId.Substring(9, 2);
                return varId;
            }
        }

        /// <summary>
        /// The name as shown: the branch name, or its CNPJ when it has none.
        /// </summary>
        public string NomeView
        {
            get { return string.IsNullOrWhiteSpace(Nome) ? CNPJView : Nome.Trim(); }
        }

        /// <summary>
        /// True when the branch is open for this installation (listed in FilialOpen).
        /// </summary>
        public bool funcIsOpen()
        {
            return !string.IsNullOrWhiteSpace(FilOpen);
        }

        /// <summary>
        /// Shallow copy: a new object with the same values.
        /// </summary>
        public FilialView GetClone()
        {
            return (FilialView)this.MemberwiseClone();
        }
    }
}
