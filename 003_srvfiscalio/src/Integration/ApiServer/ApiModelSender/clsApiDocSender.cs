/*
 * Plain data holder with Company, ObjKey, ObjType, ObjGzip and Socket string properties and an
 * empty constructor; it has no behavior.
 */
namespace srv.fiscal.io.Integration.ApiServer.ApiModelSender 
{ 
    public class clsApiDocSender
    {
        public string Company { get; set; }
        public string ObjKey { get; set; }
        public string ObjType { get; set; }
        public string ObjGzip { get; set; }
        public string Socket { get; set; }

        public clsApiDocSender()
        { }
    }
}
