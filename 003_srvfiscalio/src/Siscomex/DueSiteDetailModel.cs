/*
 * Plain data shape for the detail view of one DUE. The root model carries status, channel and flag
 * fields, the declarant, the importing country, the dispatch and boarding customs sites and local
 * units, the per-item list with its invoice item and NCM, treatment lists, containers, history and
 * tax treatment. Almost every scalar is a string, including flags, counts, totals and dates, and
 * untyped collections use List<object>. No type has logic or initial values, so every reference
 * property and list is null until assigned.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    /// <summary>
    /// Holds separate latitude and longitude strings and also a list form of the coordinate.
    /// Nothing here keeps the two in step, so a reader should not assume they agree or that the
    /// list has exactly two entries.
    /// </summary>
    public class DueSiteDetailCooordenada
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
        public List<string> coordenadaArrayLatitudeLongitude { get; set; }
    }

    /// <summary>
    /// Has the same two string fields as the latitude/longitude pair in DueSiteDetailCooordenada,
    /// but it is a separate type. Values must be copied field by field between them.
    /// </summary>
    public class DueSiteDetailCoordenadaGeograficaDTO
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
    }
    /// <summary>
    /// The three lists are List&lt;object&gt;, so their elements have no typed members. The totals
    /// are strings and are not derived from the list counts here.
    /// </summary>
    public class DueSiteDetailDeclaracaoTributaria
    {
        public List<object> listaContestacao { get; set; }
        public List<object> listaCompensacao { get; set; }
        public List<object> listaRecolhimento { get; set; }
        public string totalContestacoes { get; set; }
        public string totalCompensacoes { get; set; }
        public string totalRecolhimentos { get; set; }
    }

    public class DueSiteDetailDepositario
    {
        public string cnpj { get; set; }
        public string nome { get; set; }
    }

    public class DueSiteDetailEnquadramento
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class DueSiteDetailEquipeAnaliseFiscal
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string nome { get; set; }
    }

    /// <summary>
    /// One line of an export invoice, with its invoice and NCM nested inside. Quantity, item number
    /// and gross total are strings, so any arithmetic needs parsing first.
    /// </summary>
    public class DueSiteDetailItemNotaFiscalExportacao
    {
        public string codigoProduto { get; set; }
        public string cfop { get; set; }
        public string descricao { get; set; }
        public string qtEstatistica { get; set; }
        public string unidadeComercial { get; set; }
        public string numeroItem { get; set; }

        public string valorTotalBruto { get; set; }
        public string dataEmissao { get; set; }
        public DueSiteDetailNotaFiscal notaFiscal { get; set; }
        public DueSiteDetailNcm ncm { get; set; }
        /// <summary>
        /// Declared as a single string, not a collection.
        /// </summary>
        public string listaMotivoRecepcaoItemExportacao { get; set; }
        public string acdOk { get; set; }
        public string complementaValor { get; set; }
    }

    public class DueSiteDetailListaConteinere
    {
        public string identificacao { get; set; }
        public string tara { get; set; }
        public string lacre { get; set; }
    }

    /// <summary>
    /// One event in the DUE history. dataHoraEvento and timestamp are both strings with no
    /// conversion or ordering applied here, so sorting events means parsing one of them first.
    /// </summary>
    public class DueSiteDetailListaHistorico
    {
        public string id { get; set; }
        public string dataHoraEvento { get; set; }
        public string timestamp { get; set; }
        public string evento { get; set; }
        public string informacoesAdicionais { get; set; }
        public string responsavel { get; set; }
        public string tipoEvento { get; set; }
        public List<object> listaDesvinculoACIsencaoCover { get; set; }
        public List<object> mudancaRegimentoCover { get; set; }
        public string informacoesAdicionaisUrl { get; set; }
        public string tipoEventoCCT { get; set; }
    }

    /// <summary>
    /// One DUE item. An NCM can appear both here and inside itemNotaFiscalExportacao, and nothing
    /// links the two, so code that reads the classification must choose which one it uses.
    /// </summary>
    public class DueSiteDetailListaInfoItemDue
    {
        public string id { get; set; }
        public DueSiteDetailNcm ncm { get; set; }
        public string qtdUnidadeEstatistica { get; set; }
        public string identificadorItem { get; set; }
        public DueSiteDetailItemNotaFiscalExportacao itemNotaFiscalExportacao { get; set; }
        public string pesoLiquidoTotal { get; set; }
        /// <summary>
        /// vmcv, vmle, pesoLiquidoTotal and valorTotal are strings and are not computed from one
        /// another here.
        /// </summary>
        public string vmcv { get; set; }
        public string vmle { get; set; }
        public string descricaoMercadoria { get; set; }
        public DueSiteDetailNiExportador niExportador { get; set; }
        public string niExportadorPJBD { get; set; }
        public string unidadeComercializada { get; set; }
        public string dataConversao { get; set; }
        /// <summary>
        /// This list is typed as DueSiteDetailListaTratamentoAdm, while the root's listaTratamentos
        /// uses DueSiteDetailListaTratamento. The two classes have identical members but are not
        /// interchangeable, so moving entries between them means copying each field.
        /// </summary>
        public List<DueSiteDetailListaTratamentoAdm> listaTratamentoAdm { get; set; }
        public List<DueSiteDetailEnquadramento> enquadramentos { get; set; }
        public List<object> atributos { get; set; }
        public string valorTotal { get; set; }
        public string acdOk { get; set; }
        public string listaMotivoRecepcaoItemDue { get; set; }
        public string exportadorEstrangeiro { get; set; }
    }

    public class DueSiteDetailListaOrgao
    {
        public string codigo { get; set; }
        public string tipoOrgao { get; set; }
    }
    public class DueSiteDetailListaSituacoesCarga
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string cargaOperada { get; set; }
    }

    /// <summary>
    /// Has the same members as DueSiteDetailListaTratamentoAdm. A change to one class does not
    /// reach the other, so edits must be mirrored wherever both are expected to match.
    /// </summary>
    public class DueSiteDetailListaTratamento
    {
        public string codigo { get; set; }
        public string codigoLPCO { get; set; }
        public string nomeModeloLPCO { get; set; }
        public string numeroItemDue { get; set; }
        public List<DueSiteDetailListaOrgao> listaOrgao { get; set; }
        /// <summary>
        /// Both embargo indicators are strings, and they are stored independently of situacaoLPCO
        /// and listaPendencias.
        /// </summary>
        public string indicadorImpedeEmbarque { get; set; }
        public string descricao { get; set; }
        public string situacaoLPCO { get; set; }
        public string indicadorImpedeEmbarqueTa { get; set; }
        public List<string> listaPendencias { get; set; }
    }

    public class DueSiteDetailListaTratamentoAdm
    {
        public string codigo { get; set; }
        public string codigoLPCO { get; set; }
        public string nomeModeloLPCO { get; set; }
        public string numeroItemDue { get; set; }
        public List<DueSiteDetailListaOrgao> listaOrgao { get; set; }
        public string indicadorImpedeEmbarque { get; set; }
        public string descricao { get; set; }
        public string situacaoLPCO { get; set; }
        public string indicadorImpedeEmbarqueTa { get; set; }
        public List<string> listaPendencias { get; set; }
    }

    public class DueSiteDetailMoeda
    {
        public string codigo { get; set; }
        public string abreviatura { get; set; }
        public string descricao { get; set; }
    }

    public class DueSiteDetailNcm
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string siglaDaUnidadeDeMedidaEstatistica { get; set; }
        public string unidadeMedidaEstatistica { get; set; }
    }

    /// <summary>
    /// DueSiteDetailNiDeclarante, DueSiteDetailNiEmitente and DueSiteDetailNiExportador share one
    /// member layout. Each keeps cnpj, cpf and niEstrangeiro as separate strings alongside numero
    /// and tipo, and nothing here decides which of them is filled.
    /// </summary>
    public class DueSiteDetailNiDeclarante
    {
        public string numero { get; set; }
        public string uf { get; set; }
        public string tipo { get; set; }
        public string nome { get; set; }
        public string cnpj { get; set; }
        public string cpf { get; set; }
        public string niEstrangeiro { get; set; }
    }

    public class DueSiteDetailNiEmitente
    {
        public string numero { get; set; }
        public string uf { get; set; }
        public string tipo { get; set; }
        public string nome { get; set; }
        public string cnpj { get; set; }
        public string cpf { get; set; }
        public string niEstrangeiro { get; set; }
    }

    public class DueSiteDetailNiExportador
    {
        public string numero { get; set; }
        public string uf { get; set; }
        public string tipo { get; set; }
        public string nome { get; set; }
        public string cnpj { get; set; }
        public string cpf { get; set; }
        public string niEstrangeiro { get; set; }
    }

    /// <summary>
    /// Invoice header referenced from an export invoice item. It carries both cnpjEmitente and a
    /// nested niEmitente, and nothing here keeps them in sync. isNfe is a string, not bool.
    /// </summary>
    public class DueSiteDetailNotaFiscal
    {
        public string chaveAcesso { get; set; }
        public string modelo { get; set; }
        public string serie { get; set; }
        public string numeroDocumento { get; set; }
        public string isNfe { get; set; }
        public string cnpjEmitente { get; set; }
        public DueSiteDetailNiEmitente niEmitente { get; set; }
        public string dataEmissao { get; set; }
        public string ufEmissor { get; set; }
        public string finalidade { get; set; }
    }

    public class DueSiteDetailPaisImportador
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string siglaIso2 { get; set; }
    }

    /// <summary>
    /// This dispatch site and DueSiteDetailRecintoAduaneiroEmbarque share one layout.
    /// semCnpjDepositario and semCoordenada are string flags stored next to the depositario and
    /// cooordenada objects. Nothing here requires a set flag to match a null object.
    /// </summary>
    public class DueSiteDetailRecintoAduaneiroDespacho
    {
        public string codigo { get; set; }
        public string zona { get; set; }
        public DueSiteDetailUnidadeLocalRFB unidadeLocalRFB { get; set; }
        public DueSiteDetailCooordenada cooordenada { get; set; }
        public string descricao { get; set; }
        public DueSiteDetailDepositario depositario { get; set; }
        public string semCnpjDepositario { get; set; }
        public string semCoordenada { get; set; }
    }

    public class DueSiteDetailRecintoAduaneiroEmbarque
    {
        public string codigo { get; set; }
        public string zona { get; set; }
        public DueSiteDetailUnidadeLocalRFB unidadeLocalRFB { get; set; }
        public DueSiteDetailCooordenada cooordenada { get; set; }
        public string descricao { get; set; }
        public DueSiteDetailDepositario depositario { get; set; }
        public string semCnpjDepositario { get; set; }
        public string semCoordenada { get; set; }
    }

    /// <summary>
    /// Root of the detail payload. Several fields sit in pairs with a BD-suffixed twin
    /// (canal/canalBD, formaExportacao/formaExportacaoBD), and situacaoBD sits beside situacaoDue.
    /// Each member of a pair is stored independently.
    /// </summary>
    public class DueSiteDetailModel
    {
        public string canal { get; set; }
        public string canalBD { get; set; }
        public string chaveAcesso { get; set; }
        public string dataProcessamentoTa { get; set; }
        public string isDueSemNotaCompleta { get; set; }
        public string exportadorEstrangeiro { get; set; }
        public string declarantePJBD { get; set; }
        public string descricaoResultadoProcessarTA { get; set; }
        public string despachoEmRecintoAlfandegado { get; set; }
        public string embarqueEmRecintoAlfandegado { get; set; }
        public string despachoEmRecintoDomiciliar { get; set; }
        public string formaExportacao { get; set; }
        public string formaExportacaoBD { get; set; }
        public string id { get; set; }
        public string indicadorDAT { get; set; }
        public string indicadorExigencia { get; set; }
        public string indicadorImpedeEmbarqueTA { get; set; }
        public string indicadorInspecao { get; set; }
        public string indicadorOEA { get; set; }
        public string indicadorConsorciada { get; set; }
        public string informacoesComplementares { get; set; }
        public string usuarioConfaz { get; set; }
        public string consultaConfaz { get; set; }
        /// <summary>
        /// Every list on the root starts null. listaSolicitacoes and listaCargasSoltasGranel are
        /// List&lt;object&gt;, so their elements have no typed members.
        /// </summary>
        public List<DueSiteDetailListaHistorico> listaHistorico { get; set; }
        public List<DueSiteDetailListaInfoItemDue> listaInfoItemDue { get; set; }
        public List<DueSiteDetailListaSituacoesCarga> listaSituacoesCarga { get; set; }
        public List<object> listaSolicitacoes { get; set; }
        /// <summary>
        /// possuiAtosDrawbackIsencao and quantidadeAtosDrawbackIsencao are both strings and are not
        /// cross-checked. A count can therefore be present without the flag, or the reverse.
        /// </summary>
        public string possuiAtosDrawbackIsencao { get; set; }
        public string quantidadeAtosDrawbackIsencao { get; set; }
        public List<DueSiteDetailListaTratamento> listaTratamentos { get; set; }
        public DueSiteDetailMoeda moeda { get; set; }

        public DueSiteDetailNiDeclarante niDeclarante { get; set; }
        public string numero { get; set; }
        public DueSiteDetailPaisImportador paisImportador { get; set; }
        public DueSiteDetailRecintoAduaneiroDespacho recintoAduaneiroDespacho { get; set; }
        public DueSiteDetailRecintoAduaneiroEmbarque recintoAduaneiroEmbarque { get; set; }
        public string retificada { get; set; }
        public DueSiteDetailRuc ruc { get; set; }
        public string situacaoBD { get; set; }
        public string situacaoDue { get; set; }
        public string temBloqueio { get; set; }
        public string tipoItemDue { get; set; }
        public string descricaoTipoItemDue { get; set; }
        public string tratamentoPrioritario { get; set; }
        /// <summary>
        /// The sale-condition total is a string and is not computed from the items' vmcv values
        /// here.
        /// </summary>
        public string valorCondicaoVendaTotal { get; set; }
        public DueSiteDetailUnidadeLocalDespacho unidadeLocalDespacho { get; set; }
        public DueSiteDetailUnidadeLocalEmbarque unidadeLocalEmbarque { get; set; }
        public DueSiteDetailEquipeAnaliseFiscal equipeAnaliseFiscal { get; set; }
        public string temNotaFiscal { get; set; }
        public string numeroDossie { get; set; }
        public string urlDossie { get; set; }
        /// <summary>
        /// The container list uses its own three-field type, separate from the CCT delivery
        /// container type, with lacre in place of the delivery type's seal-waiver and
        /// measured-weight fields.
        /// </summary>
        public List<DueSiteDetailListaConteinere> listaConteineres { get; set; }
        public List<object> listaCargasSoltasGranel { get; set; }
        public DueSiteDetailTransitoAduaneiro transitoAduaneiro { get; set; }
        public string indicadorFalhaCargaTransitoCCT { get; set; }
        public DueSiteDetailTratamentoTributario tratamentoTributario { get; set; }
        public string versao { get; set; }
        public string visaoMDIC { get; set; }
    }

    public class DueSiteDetailRuc
    {
        public string numero { get; set; }
    }

    /// <summary>
    /// dat is a string, and the elements of documentoTransporteInternacional are untyped objects.
    /// </summary>
    public class DueSiteDetailTransitoAduaneiro
    {
        public string dat { get; set; }
        public string viaTransporteInternacional { get; set; }
        public string conhecimentoCargaInternacional { get; set; }
        public List<object> documentoTransporteInternacional { get; set; }
    }

    /// <summary>
    /// Tax treatment holds two untyped lists plus the nested tax declaration, and each of these may
    /// be null.
    /// </summary>
    public class DueSiteDetailTratamentoTributario
    {
        public List<object> listaMemoriaCalculo { get; set; }
        public List<object> listaTotalImposto { get; set; }
        public DueSiteDetailDeclaracaoTributaria declaracaoTributaria { get; set; }
    }

    /// <summary>
    /// The dispatch and boarding local units share one layout, each with its own coordinate object
    /// that may be null.
    /// </summary>
    public class DueSiteDetailUnidadeLocalDespacho
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public DueSiteDetailCoordenadaGeograficaDTO coordenadaGeograficaDTO { get; set; }
        public string siglaRegiaoFiscal { get; set; }
    }

    public class DueSiteDetailUnidadeLocalEmbarque
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public DueSiteDetailCoordenadaGeograficaDTO coordenadaGeograficaDTO { get; set; }
        public string siglaRegiaoFiscal { get; set; }
    }

    public class DueSiteDetailUnidadeLocalRFB
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

}
