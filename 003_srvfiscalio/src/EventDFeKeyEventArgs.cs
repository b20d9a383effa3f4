using System;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Raised by clsDFeKeyService after one batch item has been stored: the batch, the item and the
    /// result handed to the listeners.
    /// </summary>
    public class EventDFeKeyEventArgs : EventArgs
    {
        public BatchHead ObjBatch { get; set; }

        public BatchItem ObjItem { get; set; }

        public clsReturn ObjReturn { get; set; }
    }
}
