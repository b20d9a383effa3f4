/*
 * Plain settable pair of Store and Location strings with no behaviour.
 */
namespace srv.fiscal.io
{
    public class clsStoreLocat
    {
        public string Store { get; set; }

        public string Location { get; set; }
    }
}
