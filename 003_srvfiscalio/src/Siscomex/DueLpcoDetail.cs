/*
 * Defines an LPCO detail record as nested classes with public get/set properties only, with no
 * logic or validation. Every scalar property is a string, so any conversion to numbers, dates or
 * booleans happens outside these classes. Nested objects and lists are declared but never created
 * here, so a freshly constructed instance has all of them null until a caller or deserializer
 * assigns them.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    /// <summary>
    /// Root object. Besides its string fields, it links the nested modelo, campoInterveniente,
    /// grupoLpco and grupoPreenchidoPorItem objects and the gruposNcm, ncmsDisponiveis and versoes
    /// lists. Code walking these members should expect null where the source supplied nothing.
    /// </summary>
    public class DueLpcoDetailModel
    {
        public string tipoOperacao { get; set; }
        public string numeroLpco { get; set; }
        public string informacaoAdicional { get; set; }
        public string descricaoSituacao { get; set; }
        public string chaveAcesso { get; set; }
        public DueLpcoDetailModelo modelo { get; set; }
        public DueLpcoDetailCampoInterveniente campoInterveniente { get; set; }
        public string campoDeclarante { get; set; }
        public DueLpcoDetailGrupoLpco grupoLpco { get; set; }
        public List<DueLpcoDetailGruposNcm> gruposNcm { get; set; }
        public string permiteAdicionarNcm { get; set; }
        public List<DueLpcoDetailNcmsDisponivei> ncmsDisponiveis { get; set; }
        public string ncmObrigatoria { get; set; }
        public string dataReferencia { get; set; }
        public string dataUltimaAlteracao { get; set; }
        public string versaoSelecionada { get; set; }
        public List<DueLpcoDetailVerso> versoes { get; set; }
        public string numeroUltimoItem { get; set; }
        public string motivoInfoAdicionalAlterada { get; set; }
        /// <summary>
        /// Single nested object rather than a list, unlike gruposNcm above.
        /// </summary>
        public DueLpcoDetailGrupoPreenchidoPorItem grupoPreenchidoPorItem { get; set; }
        public string informacaoAdicionalAntesAlteracao { get; set; }
        public string descricaoFormaPreenchimento { get; set; }
        public string baseLegalTa { get; set; }
        public string baseLegalModelo { get; set; }
        public string exibeFabricanteAoIncluirGrupo { get; set; }
        public string permiteMultiplasNcm { get; set; }
        public string permiteSalvar { get; set; }
        public string permiteRetificar { get; set; }
        public string permiteCompatibilizar { get; set; }
        public string permiteSalvarRascunho { get; set; }
        public string permiteExcluirRascunho { get; set; }
        public string permiteRevogacaoParcial { get; set; }
        public string apenasVisualizacaoModelo { get; set; }
        public string responderExigenciaAoSalvar { get; set; }

        /// <summary>
        /// The LI fields mirror the informacaoAdicional group: a current value, a value from before
        /// the change, a reason, and a field listing what changed, all kept as separate strings.
        /// </summary>
        public string numeroLI { get; set; }
        public string dadosLI { get; set; }
        public string numeroLIAntesAlteracao { get; set; }
        public string motivoNumeroLIAlterado { get; set; }
        public string camposLIAlterados { get; set; }

    }

    /// <summary>
    /// Type of the root's modelo property. Its fields are all strings and are read as supplied,
    /// with no defaults.
    /// </summary>
    public class DueLpcoDetailModelo
    {

        public string orgaoAnuente { get; set; }
        public string siglaOrgaoAnuente { get; set; } 
        public string codigo { get; set; } 
        public string nome { get; set; } 
        public string tipoOperacao { get; set; } 
        public string informacoesExportadorImportador { get; set; }
        public string informacoesAnuente { get; set; } 
        public string exibirInformacaoAdicional { get; set; } 
        public string requerCatalogoProduto { get; set; }
        public string requerTaxa { get; set; } 
        public string tiposTaxa { get; set; }
        public string permiteFilial { get; set; } 
        public string permiteInspecao { get; set; } 
        public string validadePadrao { get; set; }
        public string impedeDesembaraco { get; set; } 
        public string numeroTa { get; set; } 
        public string baseLegalLPCO { get; set; }
        public string baseLegalTA { get; set; } 
        public string pedidoRetificavel { get; set; }
        public string preenchimento { get; set; } 
        public string validoMultiplasOperacoes { get; set; }
        public string dataInicioVigencia { get; set; } 
        public string tipoLpco { get; set; } 

    }

    /// <summary>
    /// Element type of ncmsDisponiveis: an id and descricao pair.
    /// </summary>
    public class DueLpcoDetailNcmsDisponivei
    {
        public string id { get; set; }
        public string descricao { get; set; } 
    }

    /// <summary>
    /// Groups the validation settings for a field as strings. dominios holds the allowed id and
    /// descricao pairs and, like every list here, starts null.
    /// </summary>
    public class DueLpcoDetailValidacao
    {
        public string obrigatorio { get; set; }
        public string permiteMultiplosValores { get; set; }
        public string mascara { get; set; } 
        public string tamanhoMaximo { get; set; } 
        public string qtdCasasDecimais { get; set; } 
        public List<DueLpcoDetailDominios> dominios { get; set; }

    }

    /// <summary>
    /// Element type of DueLpcoDetailValidacao.dominios.
    /// </summary>
    public class DueLpcoDetailDominios
    {
        public string id { get; set; } 
        public string descricao { get; set; } 
    }

    /// <summary>
    /// Element type of versoes. It has the same id and descricao shape as
    /// DueLpcoDetailNcmsDisponivei and DueLpcoDetailDominios, but as a separate class it can change
    /// without affecting them.
    /// </summary>
    public class DueLpcoDetailVerso
    {
        public string id { get; set; }
        public string descricao { get; set; } 
    }




}
