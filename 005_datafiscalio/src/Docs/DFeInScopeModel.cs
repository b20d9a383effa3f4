using System.Collections.Generic;

namespace data.fiscal.io
{
    /// <summary>
    /// Escopo de um documento fiscal entregue aos fluxos de trabalho (argumento DFe):
    /// os campos do documento, seus itens, seus eventos e os documentos relacionados.
    /// Preenchido por clsWorkFlowService.funcGetScopeAsync; não é tabela.
    /// </summary>
    public class DFeInScopeModel : Document
    {
        /// <summary>
        /// Itens do documento
        /// </summary>
        public List<DocItem> Itens { get; set; }

        /// <summary>
        /// Eventos do documento
        /// </summary>
        public List<Event> Events { get; set; }

        /// <summary>
        /// Documentos relacionados (DocLink), cada um com seus itens e eventos
        /// </summary>
        public List<LinkScopeModel> Links { get; set; }
    }
}
