/*
 * Data classes with no behavior for manifest data. DueCctManifestConhecimento holds its key,
 * consignee and a list of container cargos, and each DueCctManifestCargasConteiner points to a
 * location, a manifest key, a conhecimento key and a measurement. Keys are year-and-sequence
 * pairs, and a location key wraps a manifest key with a location sequence.
 */
using System.Collections.Generic;

namespace srv.fiscal.io.Siscomex
{
    /// <summary>
    /// lacres is a list of strings next to dispensaLacres, which is text rather than a bool; tara
    /// and pesoAferido are strings as well, so weights must be parsed before any arithmetic.
    /// </summary>
    public class DueCctManifestCargasConteiner
    {
        public string identificacao { get; set; }
        public string indEmbarcada { get; set; }
        public DueCctManifestLocal local { get; set; }
        public string tara { get; set; }
        public string dispensaLacres { get; set; }
        public List<string> lacres { get; set; }
        public string pesoAferido { get; set; }
        public DueCctManifestChaveManifesto chaveManifesto { get; set; }
        public DueCctManifestChaveConhecimento chaveConhecimento { get; set; }
        public DueCctManifestMedida medida { get; set; }
    }

    /// <summary>
    /// Same ano and sequence shape as DueCctManifestChaveManifesto, kept as a separate type so the
    /// compiler rejects assigning one kind of key where the other is expected.
    /// </summary>
    public class DueCctManifestChaveConhecimento
    {
        public string ano { get; set; }
        public string sequence { get; set; }
    }

    public class DueCctManifestChaveLocalManifesto
    {
        public DueCctManifestChaveManifesto chaveManifesto { get; set; }
        public string sequenciaLocal { get; set; }
    }

    public class DueCctManifestChaveManifesto
    {
        public string ano { get; set; }
        public string sequence { get; set; }
    }

    public class DueCctManifestConhecimento
    {
        public DueCctManifestChaveConhecimento chaveConhecimento { get; set; }
        public string nrConhecimentoCarga { get; set; }
        public string dataEmissaoConhecimento { get; set; }
        public DueCctManifestConsignatario consignatario { get; set; }
        public string isRemetenteBrasileiro { get; set; }
        public string isDestinatarioBrasileiro { get; set; }
        public string codigoAduanaDestino { get; set; }
        public string codigoTipoVolumes { get; set; }
        public string versao { get; set; }
        public List<DueCctManifestCargasConteiner> cargasConteiner { get; set; }
        public string todasNotasComACD { get; set; }
        /// <summary>
        /// The only numeric property in these classes: a long, while other dates such as
        /// dataEmissaoConhecimento are strings.
        /// </summary>
        public long dataRegistroConhecimento { get; set; }
    }

    public class DueCctManifestConsignatario
    {
        public string indToOrder { get; set; }
        public string paisDestinoChave { get; set; }
        public string paisDestinoValor { get; set; }
        public string nome { get; set; }
        public string endereco { get; set; }
    }

    public class DueCctManifestDadosGerais
    {
        public string tipoDocumentoTransporteChave { get; set; }
        public string viaTransporteChave { get; set; }
        public string dtEmissaoManifesto { get; set; }
        public string modalIdentificador { get; set; }
        public string modalViagem { get; set; }
        public string modalData { get; set; }
        public DueCctManifestLocalSaida localSaida { get; set; }
    }

    /// <summary>
    /// Each Chave/Valor pair keeps a key and its value side by side as strings; latitude and
    /// longitude are text too.
    /// </summary>
    public class DueCctManifestLocal
    {
        public DueCctManifestChaveLocalManifesto chaveLocalManifesto { get; set; }
        public string urfChave { get; set; }
        public string urfValor { get; set; }
        public string cpfCnpjResponsavelChave { get; set; }
        public string cpfCnpjResponsavelValor { get; set; }
        public string latitude { get; set; }
        public string longitude { get; set; }
    }

    /// <summary>
    /// Declares no properties, so an instance held in DueCctManifestDadosGerais.localSaida carries
    /// no data.
    /// </summary>
    public class DueCctManifestLocalSaida
    {
    }

}
