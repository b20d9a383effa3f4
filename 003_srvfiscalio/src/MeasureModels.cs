/*
 * Plain data shapes for measure records exchanged as JSON. MeasureGetModel bundles three lists:
 * object measures, install measures and install devices. MeasurePostModel carries the subset of
 * install-measure fields that is sent back. Every field is a string, so dates and quantities
 * travel as text and nothing here parses or validates them.
 */
using data.fiscal.io;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Net.Http;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class ObjectMeasureModel
    {
        public string ObmId { get; set; }
        public string ObmTyp { get; set; }
        public string ObmKey { get; set; }
        public string ObmDesc { get; set; }

        public string MeaId { get; set; }
        public string MeaDesc { get; set; }
        public string MeaExtId { get; set; }
        public string MeaType { get; set; }
        public string MeaUnit { get; set; }
        public string MeaRata { get; set; }

        public string ObmDate { get; set; }
        public string ObmPlan { get; set; }
        public string ObmReal { get; set; }
        public string ObmOpen { get; set; }
        public string ObmRQtd { get; set; }
    }
    public class MeasureGetModel
    {
        /// <summary>
        /// The three lists start empty rather than null. If a deserialized reply omits one of them,
        /// the list can still be enumerated, because Json.NET keeps the initializer when the
        /// property is absent.
        /// </summary>
        public List<ObjectMeasureModel> ObjtMeasureList { get; set; } = new List<ObjectMeasureModel>();
        public List<InstallMeasureModel> InstMeasureList { get; set; } = new List<InstallMeasureModel>();
        public List<InstallDeviceModel> InstlDeviceList { get; set; } = new List<InstallDeviceModel>();
    }
    public class InstallDeviceModel
    {
        public string InsId { get; set; }

        public string DevId { get; set; }
        public string DevDesc { get; set; }
        public string DevUserId { get; set; }
        public string CntEmail { get; set; }
        public string CntName { get; set; }
    }
    public class InstallMeasureModel
    {
        public string InmId { get; set; }
        public string InsId { get; set; }
        public string MeaId { get; set; }
        public string InmDate { get; set; }
        public string InmReqt { get; set; }
        public string InmCust { get; set; }
        public string InmReal { get; set; }
    }
    public class MeasurePostModel
    {
        /// <summary>
        /// Same field names as InstallMeasureModel, without InmId, InmReqt and InmCust.
        /// </summary>
        public string InsId { get; set; }
        public string MeaId { get; set; }
        public string InmDate { get; set; }
        public string InmReal { get; set; }
    }
}
