/*
 * Plain data shapes for two CCT payloads: a cargo manifest and a cargo delivery record. The
 * delivery record nests a place (unit, area, responsible party and coordinates), the delivering
 * and receiving parties, and a container list. The classes hold no logic. Every property is a
 * public auto-property that starts as null, except dataRegistro, which starts at 0.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    public class DueCctManifestMedida
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    // Model para o manifesto de carga do CCT
    public class DueCctManifestModel
    {
        public DueCctManifestDadosGerais dadosGerais { get; set; }
        public DueCctManifestConhecimento conhecimento { get; set; }
    }

    /// <summary>
    /// Latitude and longitude are kept as strings, so nothing here checks their range or format.
    /// Callers that parse them must handle null and malformed text.
    /// </summary>
    public class DueCctDeliveryCoordenadas
    {
        public string latitude { get; set; }
        public string longitude { get; set; }
    }

    public class DueCctDeliveryEntregador
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    /// <summary>
    /// Tare, measured weight and the seal-waiver flag are all strings. Units and the flag's
    /// accepted values are whatever the source text holds, so any weight arithmetic needs parsing
    /// first.
    /// </summary>
    public class DueCctDeliveryListaContainer
    {
        public string identificacao { get; set; }
        public string tara { get; set; }
        public string dispensaLacres { get; set; }
        public string pesoAferido { get; set; }
    }

    public class DueCctDeliveryLocal
    {
        public DueCctDeliveryUrf urf { get; set; }
        public DueCctDeliveryRa ra { get; set; }
        public DueCctDeliveryResponsavel responsavel { get; set; }
        public DueCctDeliveryCoordenadas coordenadas { get; set; }
    }

    public class DueCctDeliveryRa
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class DueCctDeliveryRecebedor
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class DueCctDeliveryResponsavel
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

    public class DueCctDeliveryModel
    {
        public string tipoOperacaoCarga { get; set; }
        public string tipoDocumentoOperacao { get; set; }
        public DueCctDeliveryLocal local { get; set; }
        public DueCctDeliveryEntregador entregador { get; set; }
        public DueCctDeliveryRecebedor recebedor { get; set; }
        public string nacionalidadeRecebedor { get; set; }
        /// <summary>
        /// Indicator fields such as this one and hasConteinerNota are strings, not bool. A test
        /// must compare against the exact text stored, and an unset value is null rather than
        /// false.
        /// </summary>
        public string indicadorTransitoSimplificado { get; set; }
        /// <summary>
        /// The list is not initialized, so it stays null until assigned. Check for null before
        /// iterating.
        /// </summary>
        public List<DueCctDeliveryListaContainer> listaContainer { get; set; }
        public string descricaoAvaria { get; set; }
        public string descricaoDivergencia { get; set; }
        public string indicadorBaldeacaoTransbordo { get; set; }
        public string recepcaoMauFuncionamento { get; set; }
        public string hasConteinerNota { get; set; }
        /// <summary>
        /// This is the only numeric field in the delivery record. It defaults to 0 when never set,
        /// so an unset value cannot be told apart from an explicit 0.
        /// </summary>
        public long dataRegistro { get; set; }
    }

    public class DueCctDeliveryUrf
    {
        public string codigo { get; set; }
        public string descricao { get; set; }
    }

}
