/*
 * Declares clsRedisManager, whose only member is a clsFileManager created with each instance.
 */
using NLog;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
namespace srv.fiscal.io.RedisManager
{
    public class clsRedisManager
    {
        clsFileManager varclsFileManager = new clsFileManager();
    }
}
