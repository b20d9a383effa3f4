/*
 * Two person kinds numbered 1 and 2 with Display names; the default value 0 matches neither.
 */
using System.ComponentModel.DataAnnotations;

namespace srv.fiscal.io
{
    public enum ETipoPessoa
    {
        [Display(Name = "Pessoa Física")]
        PessoaFisica = 1,

        [Display(Name = "Pessoa Jurídica")]
        PessoaJuridica = 2,
    }
}
