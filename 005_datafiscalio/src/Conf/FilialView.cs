using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace data.fiscal.io
{
    /// <summary>
    /// A branch as the services read it: the filial row, plus whether the installation has it open
    /// (listed in FilialOpen), filled by clsDataFilial's queries.
    /// </summary>
    public class FilialView : Filial
    {
        /// <summary>The FilialOpen row's Filial when the branch is open, else empty (not a column).</summary>
        [NotMapped]
        public string FilOpen { get; set; }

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
