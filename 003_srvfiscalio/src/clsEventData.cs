/*
 * Carries the inputs of an event download: branch, document and event lists, a type map, the
 * chosen event type and some flags. Read-only properties classify EvtUserType through clsDFeCodes
 * and re-evaluate the current value on every read.
 */
using System;
using System.Collections.Generic;
using data.fiscal.io;
using util.fiscal.io;

namespace srv.fiscal.io
{
    // CLASSE PARA EVENT DOWNLOAD
    public class clsEventData : Object
    {
        // Constructor
        public clsEventData()
        {
        }

        public List<FilialView> FilialList = new List<FilialView>();
        public List<Document> DocList = new List<Document>();
        public List<data.fiscal.io.Event> EvtList = new List<data.fiscal.io.Event>();
        public Dictionary<String, String> TypeList = new Dictionary<string, string>();

        /// <summary>
        /// Every Is... property reads this, so changing it changes all their results.
        /// </summary>
        public String EvtUserType = String.Empty;
        public String Agent = String.Empty;

        public bool CheckPartner = false;
        public bool HasDocSelect = false;
        public bool ForceScreen = false;
        public bool Cancel = false;

        private clsDFeCodes varclsDFeCodes = new clsDFeCodes();

        public bool IsEvtCTeDisagree
        {
            get { return varclsDFeCodes.IsCTeDisagree(EvtUserType); }
        }

        public bool IsEvtStatusQueryFull
        {
            get { return varclsDFeCodes.IsEvtStatusQueryFull(EvtUserType); }
        }

        /// <summary>
        /// True when the type is either a full or a Webs status query.
        /// </summary>
        public bool IsEvtStatusQuery
        {
            get
            {
                bool IsEvtStatusQueryFull = varclsDFeCodes.IsEvtStatusQueryFull(EvtUserType);
                bool IsEvtStatusQueryWebs = varclsDFeCodes.IsEvtStatusQueryWebs(EvtUserType);

                return (IsEvtStatusQueryFull || IsEvtStatusQueryWebs);
            }
        }

        public bool IsEvtDownloadFull
        {
            get { return varclsDFeCodes.IsEvtDownloadFull(EvtUserType); }
        }

        /// <summary>
        /// Accepts the literal "DOWNLOAD" through clsFunction.IsEqual first, then either a full or
        /// a Webs download code.
        /// </summary>
        public bool IsEvtDownload
        {
            get
            {
                if (clsFunction.IsEqual(this.EvtUserType, "DOWNLOAD", true))
                    return true;

                bool IsEvtDownloadFull = varclsDFeCodes.IsEvtDownloadFull(EvtUserType);
                bool IsEvtDownloadWebs = varclsDFeCodes.IsEvtDownloadWebs(EvtUserType);

                return (IsEvtDownloadFull || IsEvtDownloadWebs);
            }
        }
    }
}
