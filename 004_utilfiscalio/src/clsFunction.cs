namespace util.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>
    /// Funções gerais do programa (texto, datas, conversões, chaves de acesso, pastas) e os indicadores globais.
    /// Várias também servem como extensão de string: x.IsEqual(..), x.IsEmpty(), x.Contains(s, true).
    /// </summary>
    public static partial class clsFunction
    {
        #region COMPARAÇÃO

        /// <summary>
        /// Texto nulo, vazio ou só com espaços
        /// </summary>
        public static bool IsEmpty(this string pValue)
        {
            return string.IsNullOrWhiteSpace(pValue);
        }

        /// <summary>
        /// Compara dois textos; nulo vale como vazio
        /// </summary>
        /// <param name="pValue">Valor</param>
        /// <param name="pCompare1">Valor a comparar</param>
        /// <param name="nCompare">true = ignora maiúsculas/minúsculas</param>
        public static bool IsEqual(this string pValue, string pCompare1, bool nCompare = true)
        {
            return string.Equals(pValue ?? "", pCompare1 ?? "", nCompare ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }

        /// <summary>
        /// O valor é igual a algum dos dois textos
        /// </summary>
        public static bool IsEqual(this string pValue, string pCompare1, string pCompare2, bool nCompare = true)
        {
            return IsEqual(pValue, pCompare1, nCompare) || IsEqual(pValue, pCompare2, nCompare);
        }

        /// <summary>
        /// O valor é igual a algum dos três textos
        /// </summary>
        public static bool IsEqual(this string pValue, string pCompare1, string pCompare2, string pCompare3, bool nCompare = true)
        {
            return IsEqual(pValue, pCompare1, pCompare2, nCompare) || IsEqual(pValue, pCompare3, nCompare);
        }

        /// <summary>
        /// O texto contém o trecho; nulo vale como vazio e trecho vazio não é encontrado
        /// </summary>
        /// <param name="pValue">Texto</param>
        /// <param name="pFind1">Trecho procurado</param>
        /// <param name="nCompare">true = ignora maiúsculas/minúsculas</param>
        public static bool Contains(this string pValue, string pFind1, bool nCompare = true)
        {
            if (string.IsNullOrEmpty(pValue) || string.IsNullOrEmpty(pFind1)) return false;
            return pValue.IndexOf(pFind1, nCompare ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// O texto contém algum dos dois trechos
        /// </summary>
        public static bool Contains(this string pValue, string pFind1, string pFind2, bool nCompare = true)
        {
            return Contains(pValue, pFind1, nCompare) || Contains(pValue, pFind2, nCompare);
        }

        /// <summary>
        /// O texto contém algum dos três trechos
        /// </summary>
        public static bool Contains(this string pValue, string pFind1, string pFind2, string pFind3, bool nCompare = true)
        {
            return Contains(pValue, pFind1, pFind2, nCompare) || Contains(pValue, pFind3, nCompare);
        }

        #endregion
    }
}
