using data.fiscal.io;
using util.fiscal.io;
using System.Collections.Generic;

namespace srv.fiscal.io.clouddrive
{
    /// <summary>
    /// Picks the cloud storage class for a channel.
    /// </summary>
    public class clsCloudDriveFactory
    {
        /// <summary>
        /// Retorna a classe para interagir com o provedor de armazenamento de nuvem
        /// </summary>
        /// <param name="pclsConfig">Dados de configuração da tabela Configuration</param>
        /// <param name="pclsChannel">Dados do canal e de configuração do cloud drive</param>
        /// <returns></returns>
        public intCloudDriveType funcGetClass(Configuration pclsConfig, Channel pclsChannel, clsTraceService pclsTracer, TaskAction pclsTaskAction, List<ChannelScope> pclsScopeList)
        {
            //Retorna a classe de conexão do tipo onedrive
            return new clsOneDrive(pclsConfig, pclsChannel, pclsTracer, pclsTaskAction, pclsScopeList);
        }
    }
}
