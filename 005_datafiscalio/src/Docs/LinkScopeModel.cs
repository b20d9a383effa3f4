using System.Collections.Generic;

namespace data.fiscal.io
{
    /// <summary>
    /// Documento relacionado dentro do escopo de um fluxo de trabalho (DFeInScopeModel.Links):
    /// os campos do documento, seus itens e seus eventos. Não é tabela.
    /// </summary>
    public class LinkScopeModel : Document
    {
        /// <summary>
        /// Itens do documento relacionado
        /// </summary>
        public List<DocItem> Itens { get; set; }

        /// <summary>
        /// Eventos do documento relacionado
        /// </summary>
        public List<Event> Events { get; set; }
    }
}
