/*
 * Plain data shape for a DUE header listing. The root wraps untyped messages and a list of cover
 * records, each holding identity, parties, sites, cargo situations and the latest requests. It
 * parallels parts of the detail shapes but uses its own separate types, so values must be copied
 * field by field between the two. Here exportadorEstrangeiro, temBloqueio, semCnpjDepositario and
 * semCoordenada are bool and default to false when unset. All other scalars are strings that start
 * null.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    public class DueSiteHeaderCooordenada
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
        public List<string> coordenadaArrayLatitudeLongitude { get; set; }
    }

    public class DueSiteHeaderCoordenadaGeograficaDTO
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
    }

    public class DueSiteHeaderDepositario
    {
        public string cnpj { get; set; }
        public string nome { get; set; }
    }

    public class DueSiteHeaderEquipeAnaliseFiscal
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string nome { get; set; }
    }
    /// <summary>
    /// One DUE in the listing. niExportador is a list here, while a detail item holds a single
    /// exporter, so mapping between them must pick or merge entries.
    /// </summary>
    public class DueSiteHeaderDueCover
    {
        public string id { get; set; }
        public string numero { get; set; }
        public DueSiteHeaderRuc ruc { get; set; }
        public DueSiteHeaderPaisImportador paisImportador { get; set; }
        public string dataCriacao { get; set; }
        public DueSiteHeaderNiDeclarante niDeclarante { get; set; }
        public List<DueSiteHeaderNiExportador> niExportador { get; set; }
        public string situacaoDue { get; set; }
        public DueSiteHeaderUnidadeLocalDespacho unidadeLocalDespacho { get; set; }
        public DueSiteHeaderUnidadeLocalEmbarque unidadeLocalEmbarque { get; set; }
        public DueSiteHeaderRecintoAduaneiroDespacho recintoAduaneiroDespacho { get; set; }
        public DueSiteHeaderRecintoAduaneiroEmbarque recintoAduaneiroEmbarque { get; set; }
        /// <summary>
        /// This is a bool, unlike the string of the same name in the detail model. An unset value
        /// reads as false and cannot be told apart from an explicit false. The same holds for
        /// temBloqueio.
        /// </summary>
        public bool exportadorEstrangeiro { get; set; }
        public string canalBD { get; set; }
        public bool temBloqueio { get; set; }
        /// <summary>
        /// The cargo situations reuse the code/description/cargaOperada layout of the detail model
        /// under a separate type.
        /// </summary>
        public List<DueSiteHeaderSituacaoCarga> listaSituacoesCarga { get; set; }
        public string controleAdministrativo { get; set; }
        public DueSiteHeaderUltimaSolicitacao ultimaSolicitacao { get; set; }
        public DueSiteHeaderUltimaSolicitacaoRetificacao ultimaSolicitacaoRetificacao { get; set; }
        public DueSiteHeaderEquipeAnaliseFiscal equipeAnaliseFiscal { get; set; }
        public string indicadorCCE { get; set; }
        public string indicadorExigencia { get; set; }
    }

    public class DueSiteHeaderSituacaoCarga
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string cargaOperada { get; set; }
    }

    /// <summary>
    /// The declarant and exporter types share four string fields. Unlike the detail party types,
    /// they have no separate cnpj, cpf or tipo fields.
    /// </summary>
    public class DueSiteHeaderNiDeclarante
    {
        public string numero { get; set; }
        public string nome { get; set; }
        public string uf { get; set; }
        public string niEstrangeiro { get; set; }
    }

    public class DueSiteHeaderNiExportador
    {
        public string numero { get; set; }
        public string nome { get; set; }
        public string uf { get; set; }
        public string niEstrangeiro { get; set; }
    }

    public class DueSiteHeaderPaisImportador
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string siglaIso2 { get; set; }
    }

    public class DueSiteHeaderRecintoAduaneiroDespacho
    {
        public string codigo { get; set; }
        public string zona { get; set; }
        public DueSiteHeaderUnidadeLocalRFB unidadeLocalRFB { get; set; }
        public DueSiteHeaderCooordenada cooordenada { get; set; }
        public string descricao { get; set; }
        public DueSiteHeaderDepositario depositario { get; set; }
        /// <summary>
        /// These bool flags default to false when not set, so a missing flag and an explicit false
        /// look the same. depositario and cooordenada can still be null whatever the flags say.
        /// </summary>
        public bool semCnpjDepositario { get; set; }
        public bool semCoordenada { get; set; }
    }

    public class DueSiteHeaderRecintoAduaneiroEmbarque
    {
        public string codigo { get; set; }
        public string zona { get; set; }
        public DueSiteHeaderUnidadeLocalRFB unidadeLocalRFB { get; set; }
        public DueSiteHeaderCooordenada cooordenada { get; set; }
        public string descricao { get; set; }
        public DueSiteHeaderDepositario depositario { get; set; }
        public bool semCnpjDepositario { get; set; }
        public bool semCoordenada { get; set; }
    }

    /// <summary>
    /// Root of the listing. Both lists start null, and the elements of mensagens are untyped
    /// objects.
    /// </summary>
    public class DueSiteHeaderModel
    {
        public List<object> mensagens { get; set; }
        public List<DueSiteHeaderDueCover> listaDueCover { get; set; }
    }

    public class DueSiteHeaderRuc
    {
        public string numero { get; set; }
    }

    /// <summary>
    /// The latest request stores its type and status code as strings. The rectification counterpart
    /// below keeps only its request date as a string.
    /// </summary>
    public class DueSiteHeaderUltimaSolicitacao
    {
        public string tipoSolicitacao { get; set; }
        public string codigoStatusSolicitacao { get; set; }
    }

    public class DueSiteHeaderUltimaSolicitacaoRetificacao
    {
        public string dataSolicitacao { get; set; }
    }

    public class DueSiteHeaderUnidadeLocalDespacho
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public DueSiteHeaderCoordenadaGeograficaDTO coordenadaGeograficaDTO { get; set; }
        public string siglaRegiaoFiscal { get; set; }
    }

    public class DueSiteHeaderUnidadeLocalEmbarque
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public DueSiteHeaderCoordenadaGeograficaDTO coordenadaGeograficaDTO { get; set; }
        public string siglaRegiaoFiscal { get; set; }
    }

    public class DueSiteHeaderUnidadeLocalRFB
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

}
