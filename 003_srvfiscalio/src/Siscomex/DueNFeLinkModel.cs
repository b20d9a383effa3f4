/*
 * Holds one link entry's title, rel, href, method and type strings, each null until set.
 */
namespace srv.fiscal.io.Siscomex
{
    public class DueNFeLinkModel
    {
        public string title { get; set; }
        public string rel { get; set; }
        public string href { get; set; }
        public string method { get; set; }
        public string type { get; set; }

    }

}
