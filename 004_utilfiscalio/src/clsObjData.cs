/*
 * Plain data holder for a table name, an object id and description, a quantity and a value each in
 * numeric and text form, and an error text.
 */
namespace util.fiscal.io
{
    public class clsObjData
    {
        public string TabName { get; set; }
        public string ObjDesct { get; set; }
        public string ObjectId { get; set; }
        public long QuantNum { get; set; }
        public string QuantStr { get; set; }
        public double ValueNum { get; set; }
        public string ValueStr { get; set; }
        public string ErrorStr { get; set; }
    }
}
