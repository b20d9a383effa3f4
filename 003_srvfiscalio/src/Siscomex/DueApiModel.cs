/*
 * Data classes with no behavior that together describe one DUE record and its nested parts.
 * DueApiModel is the root: it holds header values plus objects for the declarant, importing
 * country, local units, customs premises, tax declaration and two link-shaped entries, and lists
 * of history events, cargo situations and items. Each DueApiItem carries its NCM, exporter,
 * attributes, administrative treatments, destination countries and the invoice items it draws on.
 * Every scalar property is a string, so codes, amounts, quantities, dates and flags stay as text,
 * and any conversion happens where the values are read.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    /// <summary>
    /// Carries the same title, href, method and type fields as DueApiExigenciasFiscaisEstruturadas,
    /// but the two are separate types, so a field added to one does not appear on the other.
    /// </summary>
    public class DueApiAtosConcessoriosIsencao
    {
        public string title { get; set; }
        public string href { get; set; }
        public string method { get; set; }
        public string type { get; set; }
    }

    public class DueApiAtributo
    {
        public string codigo { get; set; }
        public string conteudo { get; set; }
    }

    /// <summary>
    /// Both lists are List&lt;object&gt;, so their entries have no typed shape here and code that
    /// reads them must inspect or cast each element.
    /// </summary>
    public class DueApiCalculoTributario
    {
        public List<object> tratamentosTributarios { get; set; }
        public List<object> quadroDeCalculos { get; set; }
    }

    public class DueApiCodigoCondicaoVenda
    {
        public string codigo { get; set; }
    }

    /// <summary>
    /// Compensations, contests and payments are also untyped lists, while divergente is a single
    /// text value rather than a bool.
    /// </summary>
    public class DueApiDeclaracaoTributaria
    {
        public List<object> compensacoes { get; set; }
        public List<object> contestacoes { get; set; }
        public List<object> recolhimentos { get; set; }
        public string divergente { get; set; }
    }

    /// <summary>
    /// Has the same identity fields as DueApiExportador plus uf; estrangeiro is text, not a bool,
    /// so it has to be compared as a string.
    /// </summary>
    public class DueApiDeclarante
    {
        public string numeroDoDocumento { get; set; }
        public string tipoDoDocumento { get; set; }
        public string nome { get; set; }
        public string uf { get; set; }
        public string estrangeiro { get; set; }
        public DueApiNacionalidade nacionalidade { get; set; }
    }

    /// <summary>
    /// One entry of the DUE history; dataEHoraDoEvento is a string, so ordering events by time
    /// requires parsing it first.
    /// </summary>
    public class DueApiEventosDoHistorico
    {
        public string dataEHoraDoEvento { get; set; }
        public string evento { get; set; }
        public string responsavel { get; set; }
        public string informacoesAdicionais { get; set; }
    }

    public class DueApiExigenciasFiscaisEstruturadas
    {
        public string title { get; set; }
        public string href { get; set; }
        public string method { get; set; }
        public string type { get; set; }
    }

    public class DueApiExportacaoTemporaria
    {
        public string temporaria { get; set; }
    }

    public class DueApiExportador
    {
        public string numeroDoDocumento { get; set; }
        public string tipoDoDocumento { get; set; }
        public string nome { get; set; }
        public string estrangeiro { get; set; }
        public DueApiNacionalidade nacionalidade { get; set; }
    }

    /// <summary>
    /// cnpj and cpf sit side by side, and nothing in the model requires that only one of them is
    /// filled.
    /// </summary>
    public class DueApiIdentificacaoDoEmitente
    {
        public string numero { get; set; }
        public string cnpj { get; set; }
        public string cpf { get; set; }
    }

    /// <summary>
    /// Export invoice item behind a DUE item; unlike the complementary and remittance item types it
    /// has valorTotalCalculado instead of valorTotalBruto and has no quantidadeConsumida.
    /// </summary>
    public class DueApiItemDaNotaFiscalDeExportacao
    {
        public string numeroDoItem { get; set; }
        public DueApiNotaFiscal notaFiscal { get; set; }
        public string cfop { get; set; }
        public string codigoDoProduto { get; set; }
        public string descricao { get; set; }
        public string quantidadeEstatistica { get; set; }
        public string unidadeComercial { get; set; }
        public string valorTotalCalculado { get; set; }
        public DueApiNcm ncm { get; set; }
        public string apresentadaParaDespacho { get; set; }
    }

    /// <summary>
    /// One line of the DUE: it points to exactly one export invoice item through
    /// itemDaNotaFiscalDeExportacao but to lists of complementary and remittance invoice items, and
    /// its values come in pairs with and without the EmReais suffix.
    /// </summary>
    public class DueApiItem
    {
        public DueApiNcm ncm { get; set; }
        public string quantidadeNaUnidadeEstatistica { get; set; }
        public string numero { get; set; }
        public string pesoLiquidoTotal { get; set; }
        public string valorDaMercadoriaNaCondicaoDeVenda { get; set; }
        public string valorDaMercadoriaNoLocalDeEmbarque { get; set; }
        public string valorDaMercadoriaNoLocalDeEmbarqueEmReais { get; set; }
        public string valorDaMercadoriaNaCondicaoDeVendaEmReais { get; set; }
        public string dataDeConversao { get; set; }
        public DueApiItemDaNotaFiscalDeExportacao itemDaNotaFiscalDeExportacao { get; set; }
        public List<DueApiItemDaNotaComplementar> itensDeNotaComplementar { get; set; }
        public List<DueApiItemDaNotaDeRemessa> itensDaNotaDeRemessa { get; set; }
        public string descricaoDaMercadoria { get; set; }
        public DueApiExportador exportador { get; set; }
        public string unidadeComercializada { get; set; }
        public List<DueApiAtributo> atributos { get; set; }
        public List<DueApiTratamentosAdministrativo> tratamentosAdministrativos { get; set; }
        /// <summary>
        /// Import and transformation documents are untyped lists, as in DueApiCalculoTributario, so
        /// their contents are not checked by the compiler.
        /// </summary>
        public List<object> documentosImportacao { get; set; }
        public List<object> documentosDeTransformacao { get; set; }
        public DueApiCodigoCondicaoVenda codigoCondicaoVenda { get; set; }
        public string nomeImportador { get; set; }
        public string enderecoImportador { get; set; }
        public List<DueApiListaDeEnquadramento> listaDeEnquadramentos { get; set; }
        public List<DueApiListaPaisDestino> listaPaisDestino { get; set; }
        public string valorTotalCalculadoItem { get; set; }
        public string quantidadeNaUnidadeComercializada { get; set; }
        public DueApiCalculoTributario calculoTributario { get; set; }
        public DueApiExportacaoTemporaria exportacaoTemporaria { get; set; }
    }

    /// <summary>
    /// Same property set as DueApiItemDaNotaComplementar; the two are separate types, so a field
    /// added to one is not seen on the other.
    /// </summary>
    public class DueApiItemDaNotaDeRemessa
    {
        public string numeroDoItem { get; set; }
        public DueApiNotaFiscal notaFiscal { get; set; }
        public string cfop { get; set; }
        public string codigoDoProduto { get; set; }
        public string descricao { get; set; }
        public string quantidadeEstatistica { get; set; }
        public string unidadeComercial { get; set; }
        public string valorTotalBruto { get; set; }
        public DueApiNcm ncm { get; set; }
        public string apresentadaParaDespacho { get; set; }
        public string quantidadeConsumida { get; set; }
    }

    public class DueApiItemDaNotaComplementar
    {
        public string numeroDoItem { get; set; }
        public DueApiNotaFiscal notaFiscal { get; set; }
        public string cfop { get; set; }
        public string codigoDoProduto { get; set; }
        public string descricao { get; set; }
        public string quantidadeEstatistica { get; set; }
        public string unidadeComercial { get; set; }
        public string valorTotalBruto { get; set; }
        public DueApiNcm ncm { get; set; }
        public string apresentadaParaDespacho { get; set; }
        public string quantidadeConsumida { get; set; }
    }

    public class DueApiListaDeEnquadramento
    {
        public string codigo { get; set; }
        public string dataRegistro { get; set; }
    }

    public class DueApiListaPaisDestino
    {
        public string codigo { get; set; }
    }

    public class DueApiMoeda
    {
        public string codigo { get; set; }
    }

    public class DueApiNacionalidade
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string nomeResumido { get; set; }
    }

    public class DueApiNcm
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string unidadeMedidaEstatistica { get; set; }
    }

    /// <summary>
    /// Invoice reference used by all three invoice item types; identificacaoDoEmitente nests the
    /// issuer number, CNPJ and CPF.
    /// </summary>
    public class DueApiNotaFiscal
    {
        public string chaveDeAcesso { get; set; }
        public string modelo { get; set; }
        public string serie { get; set; }
        public string numeroDoDocumento { get; set; }
        public string ufDoEmissor { get; set; }
        public DueApiIdentificacaoDoEmitente identificacaoDoEmitente { get; set; }
        public string finalidade { get; set; }
        public string quantidadeDeItens { get; set; }
        public string notaFicalEletronica { get; set; }
    }

    public class DueApiPaisImportador
    {
        public string codigo { get; set; }
        public string nome { get; set; }
        public string siglaIso2 { get; set; }
    }

    /// <summary>
    /// Same fields as DueApiRecintoAduaneiroDeEmbarque; its depositario is a
    /// DueSiteDetailDepositario.
    /// </summary>
    public class DueApiRecintoAduaneiroDeDespacho
    {
        public string codigo { get; set; }
        public string zona { get; set; }
        public string descricao { get; set; }
        public DueSiteDetailDepositario depositario { get; set; }
    }

    public class DueApiRecintoAduaneiroDeEmbarque
    {
        public string codigo { get; set; }
        public string zona { get; set; }
        public string descricao { get; set; }
        public DueSiteDetailDepositario depositario { get; set; }
    }

    public class DueApiDepositario
    {
        public string cnpj { get; set; }
        public string nome { get; set; }
    }

    public class DueApiModel
    {
        public string bloqueio { get; set; }
        public string canal { get; set; }
        public string chaveDeAcesso { get; set; }
        public string dataDeRegistro { get; set; }
        public DueApiDeclarante declarante { get; set; }
        public string embarqueEmRecintoAlfandegado { get; set; }
        public string despachoEmRecintoAlfandegado { get; set; }
        /// <summary>
        /// History events stay in the order the source supplied; nothing here sorts or deduplicates
        /// them.
        /// </summary>
        public List<DueApiEventosDoHistorico> eventosDoHistorico { get; set; }
        /// <summary>
        /// exigenciasFiscais and solicitacoes are untyped lists, unlike the
        /// exigenciasFiscaisEstruturadas object below, which has a fixed shape.
        /// </summary>
        public List<object> exigenciasFiscais { get; set; }
        public string formaDeExportacao { get; set; }
        public string impedidoDeEmbarque { get; set; }
        public string informacoesComplementares { get; set; }
        /// <summary>
        /// Each DueApiItem carries its own exporter and invoice links, so exporter data can differ
        /// from item to item within one DUE.
        /// </summary>
        public List<DueApiItem> itens { get; set; }
        public DueApiMoeda moeda { get; set; }
        public string numero { get; set; }
        public DueApiPaisImportador paisImportador { get; set; }
        public DueApiRecintoAduaneiroDeDespacho recintoAduaneiroDeDespacho { get; set; }
        public DueApiRecintoAduaneiroDeEmbarque recintoAduaneiroDeEmbarque { get; set; }
        public string ruc { get; set; }
        public string situacao { get; set; }
        public string situacaoDoTratamentoAdministrativo { get; set; }
        public List<DueApiSituacoesDaCarga> situacoesDaCarga { get; set; }
        public List<object> solicitacoes { get; set; }
        public string tipo { get; set; }
        public string tratamentoPrioritario { get; set; }
        public DueApiUnidadeLocalDeDespacho unidadeLocalDeDespacho { get; set; }
        public DueApiUnidadeLocalDeEmbarque unidadeLocalDeEmbarque { get; set; }
        public string responsavelPeloACD { get; set; }
        public string despachoEmRecintoDomiciliar { get; set; }
        public string dataDoCCE { get; set; }
        public string dataDeCriacao { get; set; }
        public string valorTotalMercadoria { get; set; }
        public string inclusaoNotaFiscal { get; set; }
        public string exigenciaAtiva { get; set; }
        public string consorciada { get; set; }
        public DueApiDeclaracaoTributaria declaracaoTributaria { get; set; }
        public DueApiAtosConcessoriosIsencao atosConcessoriosIsencao { get; set; }
        public DueApiExigenciasFiscaisEstruturadas exigenciasFiscaisEstruturadas { get; set; }
        public string dat { get; set; }
        public string oea { get; set; }
    }

    public class DueApiSituacoesDaCarga
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
        public string cargaOperada { get; set; }
    }

    /// <summary>
    /// Treatment attached to an item; orgaos is a list of plain strings, and detalhesDaLPCO nests a
    /// DueLpcoApiModel alongside the codigoLPCO text.
    /// </summary>
    public class DueApiTratamentosAdministrativo
    {
        public string mensagem { get; set; }
        public List<string> orgaos { get; set; }
        public string impeditivoDeEmbarque { get; set; }
        public string codigoLPCO { get; set; }
        public DueLpcoApiModel detalhesDaLPCO { get; set; }
    }

    /// <summary>
    /// Same two fields as DueApiUnidadeLocalDeEmbarque; DueApiModel holds one in
    /// unidadeLocalDeDespacho and the other in unidadeLocalDeEmbarque.
    /// </summary>
    public class DueApiUnidadeLocalDeDespacho
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class DueApiUnidadeLocalDeEmbarque
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

}
