/*
 * Plain data classes for a record and its related data, all gathered under DueLpcoApiModel: a
 * summary, history entries, balance tables by document and item, requirements, form fields, item
 * groups and links. The classes hold no logic. Nearly every value is kept as a string, including
 * dates, quantities, amounts and flag-like fields, so whoever reads them must parse and validate
 * them. Collection and nested-object properties start as null rather than empty, so code walking
 * the tree must check each one before use. No attributes rename the properties, so any name-based
 * binder or serializer sees them with their exact spelling and casing.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    /// <summary>
    /// Summary block carried in DueLpcoApiModel.siteResumo. Apart from avisoExigencia, alertas and
    /// tags, every member is a string, including the dates and the permite... fields, so comparing
    /// or testing them needs explicit parsing.
    /// </summary>
    public class DueLpcoSumaryModel
    {
        public string numeroLpco { get; set; }
        public string descricaoSituacao { get; set; }
        public string validoMultiplasOperacoes { get; set; }
        public string dataInicioVigencia { get; set; }
        public string dataFimVigencia { get; set; }
        public string novaDataFimVigencia { get; set; }
        public string dataUltimaAlteracao { get; set; }
        public string numeroTa { get; set; }
        public string codigoModelo { get; set; }
        public string nomeModelo { get; set; }
        public string requerInspecao { get; set; }
        public string numeroOrgaoOrigem { get; set; }
        public string baseLegal { get; set; }
        public string descricaoFormaPreenchimento { get; set; }
        public string permiteAlterarSituacao { get; set; }
        public string permiteSolicitarRetificacao { get; set; }
        public string permiteSolicitarProrrogacao { get; set; }
        public string permiteSolicitarCompatibilizacao { get; set; }
        public string permiteRevogacaoParcial { get; set; }
        public string solicitacao { get; set; }
        public string solicitacaoRetificacaoPendente { get; set; }
        public string solicitacaoCompatibilizacaoPendente { get; set; }
        public string situacaoRetificacao { get; set; }
        public string situacaoProrrogacao { get; set; }
        public string situacaoCompatibilizacao { get; set; }
        /// <summary>
        /// A nested object rather than a string; it stays null when unset, so reads of its members
        /// must guard against that.
        /// </summary>
        public DueLpcoSumaryAvisoExigenciaModel avisoExigencia { get; set; }
        public string mensagemAtualizacaoProduto { get; set; }
        public string mensagemRevogacaoItens { get; set; }
        public string dataHoraEmbarque { get; set; }
        public string dataHoraPresencaCarga { get; set; }
        public string numeroConhecimento { get; set; }
        public string canalImp { get; set; }
        public string existeTaxaRespostaExigencia { get; set; }
        /// <summary>
        /// Typed object, so it can hold whatever shape a binder supplies, and readers must inspect
        /// its runtime type before using it.
        /// </summary>
        public object alertas { get; set; }
        /// <summary>
        /// Elements are untyped objects, and the list itself may be null.
        /// </summary>
        public List<object> tags { get; set; }
        public string solicitacaoProrrogacaoPendente { get; set; }
    }

    /// <summary>
    /// Shape of the avisoExigencia block. All four members are strings, dataEvento included.
    /// </summary>
    public class DueLpcoSumaryAvisoExigenciaModel
    {
        public string numero { get; set; }
        public string textoAviso { get; set; }
        public string textoSituacaoExigencia { get; set; }
        public string dataEvento { get; set; }
    }

    /// <summary>
    /// One entry of DueLpcoApiModel.eventosDoHistorico. dataAlteracao is a string, so ordering
    /// entries by it only follows time order if the text has a fixed-width, most-significant-first
    /// format; otherwise parse it first.
    /// </summary>
    public class DueLpcoHistModel
    {
        public string dataAlteracao { get; set; }
        public string situacaoSolicitacao { get; set; }
        public string situacao { get; set; }
        public string cpf { get; set; }
        public string justificativa { get; set; }
        public string solicitacao { get; set; }
        public string link { get; set; }
        public string url { get; set; }
        public string servicoExterno { get; set; }
        /// <summary>
        /// Untyped elements; may be null.
        /// </summary>
        public List<object> alteracoes { get; set; }
        public string motivoAnalise { get; set; }
        public string historicoDistribuicao { get; set; }
    }

    /// <summary>
    /// Balance figures for one document inside a DueLpcoQuoteModel, with per-item detail in
    /// itensDue. Each amount appears twice as strings: once as the plain field and once as a
    /// ...Retif counterpart, for example vmle beside vmleRetif.
    /// </summary>
    public class DueLpcoQuoteDue
    {
        public string numeroDue { get; set; }
        public string quantidadeComercial { get; set; }
        public string quantidadeEstatistica { get; set; }
        public string quantidadeCota { get; set; }
        public string vmle { get; set; }
        public string pesoLiquido { get; set; }
        public string valorFinanciado { get; set; }
        public string valorCondicaoVenda { get; set; }
        public string valorCampoControleSaldo { get; set; }
        /// <summary>
        /// The eight ...Retif fields mirror the eight amount fields above one for one and in the
        /// same order, from quantidadeComercial to valorCampoControleSaldo.
        /// </summary>
        public string quantidadeComercialRetif { get; set; }
        public string quantidadeEstatisticaRetif { get; set; }
        public string quantidadeCotaRetif { get; set; }
        public string vmleRetif { get; set; }
        public string pesoLiquidoRetif { get; set; }
        public string valorFinanciadoRetif { get; set; }
        public string valorCondicaoVendaRetif { get; set; }
        public string valorCampoControleSaldoRetif { get; set; }
        public string dataVinculo { get; set; }
        public string dataACD { get; set; }
        public string dataDesembaraco { get; set; }
        public string dataAverbacao { get; set; }
        public string dataCCE { get; set; }
        public string dataDesvinculacao { get; set; }
        public string dataRegistro { get; set; }
        /// <summary>
        /// There are three moeda... fields, whose names end like vmle, valorFinanciado and
        /// valorCondicaoVenda. No such field exists for the quantities, pesoLiquido or
        /// valorCampoControleSaldo.
        /// </summary>
        public string moedaVmle { get; set; }
        public string moedaValorFinanciado { get; set; }
        public string moedaValorCondicaoVenda { get; set; }
        public string qtdCasasDecimaisCampoControleSaldo { get; set; }
        /// <summary>
        /// Per-item rows. This is null when unset, so any loop or sum over items must check it
        /// first.
        /// </summary>
        public List<DueLpcoQuoteItemDue> itensDue { get; set; }
        public string mensagemErro { get; set; }
    }

    /// <summary>
    /// Per-item counterpart of DueLpcoQuoteDue with the same amount and ...Retif pairs. It drops
    /// dataACD, dataDesembaraco, dataAverbacao, dataCCE and dataRegistro, and adds numeroItem,
    /// numeroVersaoLpco and estornado.
    /// </summary>
    public class DueLpcoQuoteItemDue
    {
        public string numeroItem { get; set; }
        public string quantidadeComercial { get; set; }
        public string quantidadeEstatistica { get; set; }
        public string quantidadeCota { get; set; }
        public string vmle { get; set; }
        public string pesoLiquido { get; set; }
        public string valorFinanciado { get; set; }
        public string valorCondicaoVenda { get; set; }
        public string valorCampoControleSaldo { get; set; }
        public string quantidadeComercialRetif { get; set; }
        public string quantidadeEstatisticaRetif { get; set; }
        public string quantidadeCotaRetif { get; set; }
        public string vmleRetif { get; set; }
        public string pesoLiquidoRetif { get; set; }
        public string valorFinanciadoRetif { get; set; }
        public string valorCondicaoVendaRetif { get; set; }
        public string valorCampoControleSaldoRetif { get; set; }
        public string dataVinculo { get; set; }
        public string dataDesvinculacao { get; set; }
        public string moedaVmle { get; set; }
        public string moedaValorFinanciado { get; set; }
        public string moedaValorCondicaoVenda { get; set; }
        public string mensagemErro { get; set; }
        public string numeroVersaoLpco { get; set; }
        /// <summary>
        /// A string rather than a bool, so any test of it has to compare text.
        /// </summary>
        public string estornado { get; set; }
        public string qtdCasasDecimaisCampoControleSaldo { get; set; }
    }

    /// <summary>
    /// One balance table in DueLpcoApiModel.siteSaldos. The dues list carries the per-document
    /// rows, while the saldo... fields hold table-level figures, all as strings, unlike the double
    /// saldoPesoLiquido in DueLpcoApiSaldo.
    /// </summary>
    public class DueLpcoQuoteModel
    {
        public string titulo { get; set; }
        /// <summary>
        /// Null until set. Each element holds its own itensDue list, which gives a table, then
        /// document, then item tree.
        /// </summary>
        public List<DueLpcoQuoteDue> dues { get; set; }
        public string saldoQuantidadeComercial { get; set; }
        public string saldoQuantidadeEstatistica { get; set; }
        public string saldoQuantidadeCota { get; set; }
        public string saldoVmle { get; set; }
        public string saldoPesoLiquido { get; set; }
        public string saldoValorFinanciado { get; set; }
        public string saldoValorCondicaoVenda { get; set; }
        public string saldoValorCampoControleSaldo { get; set; }
        public string numeroItem { get; set; }
        public string moedaVmle { get; set; }
        public string moedaValorFinanciado { get; set; }
        public string moedaValorCondicaoVenda { get; set; }
        public string nomeCampoControleSaldo { get; set; }
        public string qtdCasasDecimaisCampoControleSaldo { get; set; }
    }

    /// <summary>
    /// One entry of DueLpcoApiModel.siteExigencias. situacao is an id/descricao object, while
    /// novaSituacao and dataSituacao beside it are plain strings.
    /// </summary>
    public class DueLpcoReqModel
    {
        public string numero { get; set; }
        public string exigencia { get; set; }
        public string dataExigencia { get; set; }
        public string cpfUsuarioRegistro { get; set; }
        public string nomeUsuarioRegistro { get; set; }
        public string cpfUsuarioCancelamento { get; set; }
        public string nomeUsuarioCancelamento { get; set; }
        public string resposta { get; set; }
        public string justificativa { get; set; }
        public string dataResposta { get; set; }
        /// <summary>
        /// Same two-string shape as DueLpcoApiSituacao and DueLpcoDetailDominio, but a distinct
        /// type, so values cannot be assigned between them without copying member by member.
        /// </summary>
        public DueLpcoReqSituacao situacao { get; set; }
        public string numeroCancelado { get; set; }
        public string numeroLpco { get; set; }
        public string novaSituacao { get; set; }
        public string dataSituacao { get; set; }
        public string situacaoPagamentoTaxa { get; set; }
    }

    /// <summary>
    /// Holds only an id and a descricao, both strings; id is text, not a number.
    /// </summary>
    public class DueLpcoReqSituacao
    {
        public string id { get; set; }
        public string descricao { get; set; }
    }

    /// <summary>
    /// Root object that gathers the other classes: scalar header fields, the situacao object, the
    /// site... blocks (summary, details, balance tables, requirements, history) and the lista...
    /// and saldos collections. None of these members is initialised, so each may be null when the
    /// source did not fill it.
    /// </summary>
    public class DueLpcoApiModel
    {
        public string numero { get; set; }
        public string codigoModelo { get; set; }
        public string dataInicioVigenciaModelo { get; set; }
        public string orgao { get; set; }
        public DueLpcoApiSituacao situacao { get; set; }
        public string dataSituacaoAtual { get; set; }
        public string dataInicioVigencia { get; set; }
        public string dataFimVigencia { get; set; }
        public string importadorExportador { get; set; }
        public string informacaoAdicional { get; set; }
        public string chaveAcesso { get; set; }
        public string prorrogacaoPendente { get; set; }
        public string retificacaoPendente { get; set; }
        public string dataRegistro { get; set; }
        /// <summary>
        /// siteResumo, siteDetalhes, siteSaldos and siteExigencias hold the richer blocks typed in
        /// this namespace. The saldos list further down uses the simpler DueLpcoApiSaldo shape
        /// instead.
        /// </summary>
        public DueLpcoSumaryModel siteResumo { get; set; }
        public DueLpcoDetailModel siteDetalhes { get; set; }
        public List<DueLpcoQuoteModel> siteSaldos { get; set; }
        /// <summary>
        /// Each entry pairs a codigo with its list of string values and, optionally, a list of
        /// intervenientes that carry addresses.
        /// </summary>
        public List<DueLpcoApiListaCamposFormulario> listaCamposFormulario { get; set; }
        public List<DueLpcoApiListaNcm> listaNcm { get; set; }
        public List<DueLpcoApiListaVinculo> listaVinculos { get; set; }
        public List<DueLpcoApiSaldo> saldos { get; set; }
        public List<DueLpcoReqModel> siteExigencias { get; set; }
        public List<DueLpcoHistModel> eventosDoHistorico { get; set; }
    }

    /// <summary>
    /// Address attached to a DueLpcoApiInterveniente. cep and uf are strings, so leading zeros and
    /// letters stay exactly as given.
    /// </summary>
    public class DueLpcoApiEndereco
    {
        public string logradouro { get; set; }
        public string bairro { get; set; }
        public string municipio { get; set; }
        public string cep { get; set; }
        public string uf { get; set; }
    }

    /// <summary>
    /// Element of DueLpcoApiListaCamposFormulario.intervenientes. endereco may be null.
    /// </summary>
    public class DueLpcoApiInterveniente
    {
        public string id { get; set; }
        public string nome { get; set; }
        public DueLpcoApiEndereco endereco { get; set; }
    }

    public class DueLpcoApiListaCamposFormulario
    {
        public string codigo { get; set; }
        public List<string> listaValor { get; set; }
        public List<DueLpcoApiInterveniente> intervenientes { get; set; }
    }

    /// <summary>
    /// Same codigo/listaValor shape as DueLpcoApiListaCamposFormulario, without intervenientes.
    /// </summary>
    public class DueLpcoApiListaCamposNcm
    {
        public string codigo { get; set; }
        public List<string> listaValor { get; set; }
    }

    /// <summary>
    /// Per-item entry of DueLpcoApiModel.listaNcm. listaCamposNcm is typed, while listaAtributosNcm
    /// holds untyped objects.
    /// </summary>
    public class DueLpcoApiListaNcm
    {
        public string numeroItem { get; set; }
        public string ncm { get; set; }
        public List<DueLpcoApiListaCamposNcm> listaCamposNcm { get; set; }
        public List<object> listaAtributosNcm { get; set; }
    }

    /// <summary>
    /// Element of DueLpcoApiModel.listaVinculos. All five dates and both numbers are kept as
    /// strings.
    /// </summary>
    public class DueLpcoApiListaVinculo
    {
        public string dataVinculo { get; set; }
        public string numeroDocumento { get; set; }
        public string numeroDocumentoItem { get; set; }
        public string dataACD { get; set; }
        public string dataDesembaraco { get; set; }
        public string dataCCE { get; set; }
        public string dataAverbacao { get; set; }
    }

    /// <summary>
    /// Simpler balance shape used by DueLpcoApiModel.saldos. saldoVMLE is capitalised differently
    /// from saldoVmle in DueLpcoQuoteModel, so a case-sensitive name match treats them as different
    /// names.
    /// </summary>
    public class DueLpcoApiSaldo
    {
        public string titulo { get; set; }
        public string saldoQuantidadeComercial { get; set; }
        public string saldoQuantidadeEstatistica { get; set; }
        public string saldoVMLE { get; set; }
        /// <summary>
        /// The only numeric value-type member in these classes. As a double it defaults to 0 when
        /// absent, so a missing value and a real zero look the same, and a binder given text that
        /// is not a number cannot fill it.
        /// </summary>
        public double saldoPesoLiquido { get; set; }
        public string saldoValorFinanciado { get; set; }
        public string saldoValorCondicaoVenda { get; set; }
    }

    /// <summary>
    /// Type of DueLpcoApiModel.situacao; both members are strings.
    /// </summary>
    public class DueLpcoApiSituacao
    {
        public string id { get; set; }
        public string descricao { get; set; }
    }

    /// <summary>
    /// DueLpcoDetailCampoInterveniente, DueLpcoDetailCamposAtributo and DueLpcoDetailCamposModelo
    /// share the same member list. The only difference is permiteAlterarUnidadeMedida, which is
    /// object here and string in the other two.
    /// </summary>
    public class DueLpcoDetailCampoInterveniente
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string tipo { get; set; }
        public DueLpcoDetailValidacao validacao { get; set; }
        /// <summary>
        /// Untyped list; compare listaValorAntesAlteracao below, which is a single string.
        /// </summary>
        public List<object> listaValor { get; set; }
        public string valor { get; set; }
        public string valorDolares { get; set; }
        public string unidadeMedida { get; set; }
        /// <summary>
        /// Typed object, unlike the other two field classes, so a non-string value can be held here
        /// without conversion.
        /// </summary>
        public object permiteAlterarUnidadeMedida { get; set; }
        public string apenasLeitura { get; set; }
        public string motivoAlterado { get; set; }
        /// <summary>
        /// The four ...AntesAlteracao strings sit beside valor, unidadeMedida, listaValor and
        /// valorComposto. All of them are plain text, including the one next to the list.
        /// </summary>
        public string valorAntesAlteracao { get; set; }
        public string unidadeMedidaAntesAlteracao { get; set; }
        public string listaValorAntesAlteracao { get; set; }
        public string descricaoValorCompostoAntesAlteracao { get; set; }
        public string condicao { get; set; }
        public string condicionante { get; set; }
        public List<object> subAtributos { get; set; }
        public string modeloLpcoVinculado { get; set; }
        public string codigoAtributoFiltro { get; set; }
        public string tamanho { get; set; }
        public string valorComposto { get; set; }
        public string codigoDetalhado { get; set; }
    }

    /// <summary>
    /// Element type of DueLpcoDetailGruposNcm.camposAtributos.
    /// </summary>
    public class DueLpcoDetailCamposAtributo
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string tipo { get; set; }
        public DueLpcoDetailValidacao validacao { get; set; }
        public List<object> listaValor { get; set; }
        public string valor { get; set; }
        public string valorDolares { get; set; }
        public string unidadeMedida { get; set; }
        public string permiteAlterarUnidadeMedida { get; set; }
        public string apenasLeitura { get; set; }
        public string motivoAlterado { get; set; }
        public string valorAntesAlteracao { get; set; }
        public string unidadeMedidaAntesAlteracao { get; set; }
        public string listaValorAntesAlteracao { get; set; }
        public string descricaoValorCompostoAntesAlteracao { get; set; }
        public string condicao { get; set; }
        public string condicionante { get; set; }
        public List<object> subAtributos { get; set; }
        public string modeloLpcoVinculado { get; set; }
        public string codigoAtributoFiltro { get; set; }
        public string tamanho { get; set; }
        public string valorComposto { get; set; }
        public string codigoDetalhado { get; set; }
    }

    /// <summary>
    /// Element type of DueLpcoDetailGrupoLpco.camposModelo.
    /// </summary>
    public class DueLpcoDetailCamposModelo
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string tipo { get; set; }
        public DueLpcoDetailValidacao validacao { get; set; }
        public List<object> listaValor { get; set; }
        public string valor { get; set; }
        public string valorDolares { get; set; }
        public string unidadeMedida { get; set; }
        public string permiteAlterarUnidadeMedida { get; set; }
        public string apenasLeitura { get; set; }
        public string motivoAlterado { get; set; }
        public string valorAntesAlteracao { get; set; }
        public string unidadeMedidaAntesAlteracao { get; set; }
        public string listaValorAntesAlteracao { get; set; }
        public string descricaoValorCompostoAntesAlteracao { get; set; }
        public string condicao { get; set; }
        public string condicionante { get; set; }
        public List<object> subAtributos { get; set; }
        public string modeloLpcoVinculado { get; set; }
        public string codigoAtributoFiltro { get; set; }
        public string tamanho { get; set; }
        public string valorComposto { get; set; }
        public string codigoDetalhado { get; set; }
    }

    /// <summary>
    /// An id/descricao pair with the same shape as the two situacao classes.
    /// </summary>
    public class DueLpcoDetailDominio
    {
        public string id { get; set; }
        public string descricao { get; set; }
    }

    /// <summary>
    /// DueLpcoDetailGrupoLpco, DueLpcoDetailGrupoPreenchidoPorItem and DueLpcoDetailGruposNcm share
    /// one member list. They differ in the element types of camposModelo and camposAtributos and in
    /// the type of unidadeMedidaCota. Here camposModelo is typed and camposAtributos is untyped.
    /// </summary>
    public class DueLpcoDetailGrupoLpco
    {
        public string numeroItem { get; set; }
        public string ncm { get; set; }
        public string titulo { get; set; }
        public string descricaoNcm { get; set; }
        public string unidadeMedidaEstatistica { get; set; }
        public string unidadeMedidaCota { get; set; }
        public List<DueLpcoDetailCamposModelo> camposModelo { get; set; }
        public List<object> camposAtributos { get; set; }
        public string permiteExclusao { get; set; }
        public string alterado { get; set; }
        public string produto { get; set; }
        public string versoesCompativeis { get; set; }
        public string versoesParaAnalise { get; set; }
        public string versoesRetificacao { get; set; }
        public string exibirBotaoSistemaExterno { get; set; }
        public string labelBotaoSistemaExterno { get; set; }
        public string urlSistemaExterno { get; set; }
        public string identificadorCota { get; set; }
        public string criterioDistribuicaoCota { get; set; }
        public string parcelaDistribuicaoCota { get; set; }
        public string permiteGerarPdfCustomizado { get; set; }
        public string numeroItemSequencialLI { get; set; }
        public string ncmAnterior { get; set; }
        public string descricaoNcmAnterior { get; set; }
        public string motivoNcmAlterada { get; set; }
        public string camposLIAlterados { get; set; }
    }

    /// <summary>
    /// Both field lists are untyped objects here, so readers get typed access to neither.
    /// </summary>
    public class DueLpcoDetailGrupoPreenchidoPorItem
    {
        public string numeroItem { get; set; }
        public string ncm { get; set; }
        public string titulo { get; set; }
        public string descricaoNcm { get; set; }
        public string unidadeMedidaEstatistica { get; set; }
        public string unidadeMedidaCota { get; set; }
        public List<object> camposModelo { get; set; }
        public List<object> camposAtributos { get; set; }
        public string permiteExclusao { get; set; }
        public string alterado { get; set; }
        public string produto { get; set; }
        public string versoesCompativeis { get; set; }
        public string versoesParaAnalise { get; set; }
        public string versoesRetificacao { get; set; }
        public string exibirBotaoSistemaExterno { get; set; }
        public string labelBotaoSistemaExterno { get; set; }
        public string urlSistemaExterno { get; set; }
        public string identificadorCota { get; set; }
        public string criterioDistribuicaoCota { get; set; }
        public string parcelaDistribuicaoCota { get; set; }
        public string permiteGerarPdfCustomizado { get; set; }
        public string numeroItemSequencialLI { get; set; }
        public string ncmAnterior { get; set; }
        public string descricaoNcmAnterior { get; set; }
        public string motivoNcmAlterada { get; set; }
        public string camposLIAlterados { get; set; }
    }

    /// <summary>
    /// Here camposAtributos is typed and camposModelo is untyped, the reverse of
    /// DueLpcoDetailGrupoLpco.
    /// </summary>
    public class DueLpcoDetailGruposNcm
    {
        public string numeroItem { get; set; }
        public string ncm { get; set; }
        public string titulo { get; set; }
        public string descricaoNcm { get; set; }
        public string unidadeMedidaEstatistica { get; set; }
        /// <summary>
        /// Typed object here, while the two sibling group classes use string.
        /// </summary>
        public object unidadeMedidaCota { get; set; }
        public List<object> camposModelo { get; set; }
        public List<DueLpcoDetailCamposAtributo> camposAtributos { get; set; }
        public string permiteExclusao { get; set; }
        public string alterado { get; set; }
        public string produto { get; set; }
        public string versoesCompativeis { get; set; }
        public string versoesParaAnalise { get; set; }
        public string versoesRetificacao { get; set; }
        public string exibirBotaoSistemaExterno { get; set; }
        public string labelBotaoSistemaExterno { get; set; }
        public string urlSistemaExterno { get; set; }
        public string identificadorCota { get; set; }
        public string criterioDistribuicaoCota { get; set; }
        public string parcelaDistribuicaoCota { get; set; }
        public string permiteGerarPdfCustomizado { get; set; }
        public string numeroItemSequencialLI { get; set; }
        public string ncmAnterior { get; set; }
        public string descricaoNcmAnterior { get; set; }
        public string motivoNcmAlterada { get; set; }
        public string camposLIAlterados { get; set; }
    }
}
