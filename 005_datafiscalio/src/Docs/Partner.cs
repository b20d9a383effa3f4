/*
 * Holds one partner record in which every column, dates and indicator flags included, is a string,
 * with ID as the sole key, and GetClone returns a field-by-field copy of it.
 */
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// Parceiro (emitente, destinatário, tomador) pelo CNPJ/CPF. Tabela partner; chave ID.
    /// </summary>
    public class Partner
    {
        /// <summary>
        /// ID is the only property marked [Key]; every other property is plain data.
        /// </summary>
        [Key]
        public string ID { get; set; }
        public string Name { get; set; }
        public string NmFant { get; set; }
        public string InscEst { get; set; }
        public string IEAtual { get; set; }
        public string IEUnica { get; set; }
        public string CodSit { get; set; }
        /// <summary>
        /// Dates here are kept as text, and nothing in this class parses or checks their format.
        /// </summary>
        public string dUltSit { get; set; }
        public string dIniAtiv { get; set; }
        public string dBaixa { get; set; }
        public string RegApur { get; set; }
        public string CodCnae { get; set; }
        public string Lograd { get; set; }
        public string Numero { get; set; }
        public string Complt { get; set; }
        public string Bairro { get; set; }
        public string CodMun { get; set; }
        public string DesMun { get; set; }
        public string CodUf { get; set; }
        public string CodCep { get; set; }
        public string CodIMun { get; set; }
        public string CodISuf { get; set; }
        public string FoneNum { get; set; }
        public string Email { get; set; }
        public string EmailCert { get; set; }
        public string EmailSetted { get; set; }
        public string indCredNFe { get; set; }
        public string indCredCTe { get; set; }
        public string SrcCons { get; set; }
        public string SrcDFe { get; set; }
        public string SrcCert { get; set; }
        public string DatCons { get; set; }
        public string HorCons { get; set; }
        public string DatUpdt { get; set; }

        /// <summary>
        /// Cópia rasa do registro.
        /// </summary>
        public Partner GetClone()
        {
            // Every property is an immutable string, so assigning a property on the clone never
            // changes the original.
            return (Partner)this.MemberwiseClone();
        }
    }
}
