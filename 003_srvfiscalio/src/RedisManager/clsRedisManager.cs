using NLog;
using util.fiscal.io;
using data.fiscal.io;
using plugin.fiscal.io;
using DFe.Utils;
using System.Net.Http;
using NFe.Classes;
using NFe.Danfe.Base.NFCe;
using CFe.Danfe.Base.NFCe;
using NFe.Classes.Protocol;
using NFe.Settings;
using CTe.Classes;
using clsSerialize = DFe.Utils.clsSerializacao;
using System.Net.NetworkInformation;
using CTe.Classes.Inutilizacao;
using data.fiscal.io.TextFileModel;
using NFe.Classes.Informacoes.Identificacao.Tipos;
using System.Xml.Serialization;
using DFe.Classes.Flags;
using DFe.Classes.Entidades;
using NFe.ConvertTxt;
namespace srv.fiscal.io.RedisManager
{
    public class clsRedisManager
    {
        /// <summary>
        /// Each instance creates its own file manager when it is constructed.
        /// </summary>
        clsFileManager varclsFileManager = new clsFileManager();
    }
}
