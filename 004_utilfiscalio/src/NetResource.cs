namespace util.fiscal.io
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Estrutura NETRESOURCE do Windows (mpr.dll) usada por clsNetworkService para montar um
    /// compartilhamento de rede. É uma classe de layout sequencial para ser passada por referência.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class NetResource
    {
        public ResourceScope Scope;
        public ResourceType ResourceType;
        public ResourceDisplaytype DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }
}
