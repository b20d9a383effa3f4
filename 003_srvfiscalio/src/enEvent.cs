/*
 * Event and query kinds are numbered contiguously from 0 to 11, with None set apart at 99, so a
 * value cast from 12 to 98 matches no member.
 */
namespace srv.fiscal.io
{
    public enum enEvent
    {
        CienciaOperacao = 0,
        ConfirmacaoOperacao = 1,
        OperacaoNaoRealizada = 2,
        OperacaoDesconhecida = 3,
        DownloadXmlWbs = 4,
        ServicoEmDesacordo = 5,
        ServicoEmDesacordoCanc = 6,
        DownloadXmlAut = 7,
        ConsStatusDFeSimple = 8,
        ConsStatusDFeFull = 9,
        NFSeConfirmTomador = 10,
        NFSeRecusaTomador = 11,
        None = 99
    }
}
