/*
 * Holds a set of long counters, one per document or event kind and direction, as plain settable
 * properties with no logic; every counter starts at zero when the object is created.
 */
using System;

namespace srv.fiscal.io
{
    /// <summary>
    /// Object to count all objects
    /// </summary>
    public class clsDFeObjects
    {
        public long NFeDocInb { get; set; }
        public long NFeDocOut { get; set; }
        public long NFeEventOut { get; set; }
        public long NFeEventInb { get; set; }

        /// <summary>
        /// The CTe group splits documents into Out, Toma and Other, instead of the Inb and Out pair
        /// used by the other groups.
        /// </summary>
        public long CTeDocOut { get; set; }
        public long CTeDocToma { get; set; }
        public long CTeDocOther { get; set; }
        public long CTeEventOut { get; set; }
        public long CTeEventInb { get; set; }

        public long MDFeDocInb { get; set; }
        public long MDFeDocOut { get; set; }
        public long MDFeEventOut { get; set; }
        public long MDFeEventInb { get; set; }

        public long NFCeDocInb { get; set; }
        public long NFCeDocOut { get; set; }
        public long NFCeEventOut { get; set; }
        public long NFCeEventInb { get; set; }

        public long CFeSatDocInb { get; set; }
        public long CFeSatDocOut { get; set; }
        public long CFeSatEventOut { get; set; }
        public long CFeSatEventInb { get; set; }

        public long NFSeDocInb { get; set; }
        public long NFSeDocOut { get; set; }
        public long NFSeEventOut { get; set; }
        public long NFSeEventInb { get; set; }

        /// <summary>
        /// Stored on its own: setting the other counters does not change it, so whoever fills them
        /// must set it too.
        /// </summary>
        public long TotalObjects { get; set; }

    }
}
