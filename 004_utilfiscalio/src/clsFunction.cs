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
        /// Objeto nulo ou cujo texto é vazio
        /// </summary>
        public static bool IsEmpty(object pValue)
        {
            return pValue == null || pValue is DBNull || string.IsNullOrWhiteSpace(Convert.ToString(pValue, CultureInfo.InvariantCulture));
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
        /// O valor é igual a algum dos quatro textos
        /// </summary>
        public static bool IsEqual(this string pValue, string pCompare1, string pCompare2, string pCompare3, string pCompare4, bool nCompare = true)
        {
            return IsEqual(pValue, pCompare1, pCompare2, pCompare3, nCompare) || IsEqual(pValue, pCompare4, nCompare);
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

        #region INDICADORES DO PROGRAMA

        /// <summary>
        /// O programa roda como serviço (sem tela)
        /// </summary>
        public static bool IsService { get; set; } = false;

        /// <summary>
        /// O usuário atual é administrador (mostra detalhes técnicos e relança exceções)
        /// </summary>
        public static bool IsAdmin { get; set; } = false;

        /// <summary>
        /// Há faturas em atraso: a importação de documentos fica bloqueada
        /// </summary>
        public static bool HasInvoiceLocker { get; set; } = false;

        /// <summary>
        /// Há espaço de armazenamento contratado livre; só o cálculo do saldo de armazenamento
        /// (clsBalanceService) o liga. Até lá a importação de documentos fica bloqueada.
        /// </summary>
        public static bool HasStorageSpace { get; set; } = false;

        /// <summary>
        /// O armazenamento está perto do limite (aviso)
        /// </summary>
        public static bool IsInStorageWarn { get; set; } = false;

        /// <summary>
        /// Ambiente de demonstração (mascara documentos do certificado)
        /// </summary>
        public static bool isDemoMode { get; set; } = false;

        /// <summary>
        /// Índices das imagens da árvore de funcionalidades
        /// </summary>
        public const int icon_free = 0;
        public const int icon_payed = 1;
        public const int icon_locker = 2;

        /// <summary>
        /// Identificador externo do software (cadastro de instalação)
        /// </summary>
        public static string funcGetSoftExtId()
        {
            return "MON-DFE";
        }

        #endregion

        #region TEXTO

        /// <summary>
        /// Valor em texto ou o padrão quando vazio/nulo
        /// </summary>
        public static string funcGetValue(this string pValue, string pDefault = "")
        {
            return IsEmpty(pValue) ? pDefault : pValue;
        }

        /// <summary>
        /// Valor de um objeto em texto ou o padrão quando nulo/vazio
        /// </summary>
        public static string funcGetValue(object pValue, string pDefault = "")
        {
            return funcGetValue(pValue == null ? null : Convert.ToString(pValue, CultureInfo.InvariantCulture), pDefault);
        }

        /// <summary>
        /// Parte do texto sem exceção: fora dos limites devolve o que houver ("" se nada)
        /// </summary>
        public static string funcSubString(string pValue, int pStart, int pLength)
        {
            if (string.IsNullOrEmpty(pValue) || pStart < 0 || pStart >= pValue.Length || pLength <= 0) return "";
            return pValue.Substring(pStart, Math.Min(pLength, pValue.Length - pStart));
        }

        /// <summary>
        /// Primeiros pLength caracteres (ex.: raiz do CNPJ com 8)
        /// </summary>
        public static string funcSubString(string pValue, int pLength)
        {
            return funcSubString(pValue, 0, pLength);
        }

        /// <summary>
        /// Tira acentos (á -> a, ç -> c)
        /// </summary>
        public static string funcClearDiacritics(string pValue)
        {
            if (string.IsNullOrEmpty(pValue)) return "";
            var varBuilder = new StringBuilder();
            foreach (char varChar in pValue.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(varChar) != UnicodeCategory.NonSpacingMark) varBuilder.Append(varChar);
            }
            return varBuilder.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Tira acentos e deixa só letras, dígitos e espaços ("12.345.678/0001-95" -> "12345678000195")
        /// </summary>
        public static string funcClearSpecialCaracter(this string pValue)
        {
            return Regex.Replace(funcClearDiacritics(pValue), "[^A-Za-z0-9 ]", "");
        }

        /// <summary>
        /// Deixa só letras e dígitos (tira pontuação e espaços)
        /// </summary>
        public static string funcClear(this string pValue)
        {
            return Regex.Replace(funcClearDiacritics(pValue), "[^A-Za-z0-9]", "");
        }

        /// <summary>
        /// Tira a formatação de um documento (CNPJ/CPF/IE): só letras e dígitos
        /// </summary>
        public static string SemFormat(string pValue)
        {
            return funcClear(pValue);
        }

        /// <summary>
        /// Tira todos os espaços em branco
        /// </summary>
        public static string funcClearAllSpaces(string pValue)
        {
            return string.IsNullOrEmpty(pValue) ? "" : Regex.Replace(pValue, @"\s+", "");
        }

        /// <summary>
        /// Junta espaços repetidos em um só
        /// </summary>
        public static string funcClearDoubleSpace(string pValue)
        {
            return string.IsNullOrEmpty(pValue) ? "" : Regex.Replace(pValue, " {2,}", " ");
        }

        /// <summary>
        /// Troca quebras de linha e tabulações por espaço
        /// </summary>
        public static string funcClearBreakLine(string pValue)
        {
            if (string.IsNullOrEmpty(pValue)) return "";
            return pValue.Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Replace("\t", " ");
        }

        /// <summary>
        /// Tira o final do texto quando ele termina com pEnd (ex.: o último " AND ")
        /// </summary>
        public static string funcClearEnd(string pValue, string pEnd)
        {
            if (string.IsNullOrEmpty(pValue) || string.IsNullOrEmpty(pEnd)) return pValue ?? "";
            return pValue.EndsWith(pEnd, StringComparison.Ordinal) ? pValue.Substring(0, pValue.Length - pEnd.Length) : pValue;
        }

        /// <summary>
        /// Tira do nome de pasta os caracteres que o sistema de arquivos não aceita
        /// </summary>
        public static string funcClearFolderCaracter(string pValue)
        {
            if (string.IsNullOrEmpty(pValue)) return "";
            char[] varInvalid = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).ToArray();
            return new string(pValue.Where(r => !varInvalid.Contains(r)).ToArray()).Trim();
        }

        /// <summary>
        /// Tira o trecho que casa com a expressão regular (ex.: "27 - " no início da mensagem)
        /// </summary>
        public static string funcRemovePattern(string pValue, string pPattern)
        {
            if (string.IsNullOrEmpty(pValue)) return "";
            return Regex.Replace(pValue, pPattern, "").Trim();
        }

        /// <summary>
        /// E-mail normalizado: sem espaços e em minúsculas
        /// </summary>
        public static string funcFixEmail(string pValue)
        {
            return funcClearAllSpaces(pValue).ToLowerInvariant();
        }

        /// <summary>
        /// E-mail com forma válida (nome@dominio.ext)
        /// </summary>
        public static bool funcIsValidEmail(string pValue)
        {
            if (IsEmpty(pValue)) return false;
            return Regex.IsMatch(pValue.Trim(), @"^[^@\s;,]+@[^@\s;,]+\.[^@\s;,]+$");
        }

        /// <summary>
        /// CNPJ/CPF formatado: 12.345.678/0001-95 ou 123.456.789-01; outro tamanho volta como veio
        /// </summary>
        public static string funcFormatDoc(string pValue)
        {
            string varDoc = funcClear(pValue);
            if (varDoc.Length == 14) return Convert.ToUInt64(varDoc).ToString(@"00\.000\.000\/0000\-00");
            if (varDoc.Length == 11) return Convert.ToUInt64(varDoc).ToString(@"000\.000\.000\-00");
            return pValue ?? "";
        }

        /// <summary>
        /// Nome da filial; sem nome, o documento formatado
        /// </summary>
        public static string funcGetFilialName(string pIdent, string pName)
        {
            return IsEmpty(pName) ? funcFormatDoc(pIdent) : pName.Trim();
        }

        /// <summary>
        /// Dígito de máscara para o modo demonstração ("9"); o chamador o repete no tamanho do documento
        /// </summary>
        public static string funcGetValueMinusNine(string pValue)
        {
            return "9";
        }

        /// <summary>
        /// Texto aleatório de dígitos com o tamanho pedido
        /// </summary>
        public static string funcGetRandom(int pSize)
        {
            var varBuilder = new StringBuilder();
            lock (_Random)
            {
                for (int i = 0; i < pSize; i++) varBuilder.Append(_Random.Next(0, 10));
            }
            return varBuilder.ToString();
        }
        private static readonly Random _Random = new Random();

        /// <summary>
        /// Identificador novo de lote (GUID), em maiúsculas por padrão
        /// </summary>
        public static string funcGetBatchGuid(bool pUpper = true)
        {
            string varGuid = Guid.NewGuid().ToString();
            return pUpper ? varGuid.ToUpper() : varGuid;
        }

        /// <summary>
        /// Operador do ponteiro incremental: a partir do primeiro registro usa "&gt;=", depois "&gt;"
        /// </summary>
        public static string funcGetSqlLessThenChar(long pPointer)
        {
            return pPointer <= 0 ? ">=" : ">";
        }

        #endregion

        #region CONVERSÃO

        /// <summary>
        /// Converte texto em decimal. pDotDecimal = true: ponto decimal (XML e banco, ex. "1234.56");
        /// false: formato brasileiro (ex. "1.234,56"). Inválido ou vazio = 0.
        /// </summary>
        private static decimal funcParseDecimal(string pValue, bool pDotDecimal)
        {
            if (IsEmpty(pValue)) return 0;
            string varValue = pValue.Trim().Replace(" ", "");
            CultureInfo varCulture = pDotDecimal ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo("pt-BR");
            decimal varResult;
            if (decimal.TryParse(varValue, NumberStyles.Number | NumberStyles.AllowExponent, varCulture, out varResult)) return varResult;
            return 0;
        }

        /// <summary>
        /// Converte texto em decimal vindo de qualquer um dos formatos: o último separador ("," ou ".") é o decimal
        /// </summary>
        private static decimal funcParseAnyDecimal(string pValue)
        {
            if (IsEmpty(pValue)) return 0;
            string varValue = pValue.Trim();
            int varComma = varValue.LastIndexOf(',');
            int varDot = varValue.LastIndexOf('.');
            bool varDotDecimal = varComma < 0 || varDot > varComma;
            if (varComma < 0 && varValue.Count(r => r == '.') > 1) varDotDecimal = false;
            return funcParseDecimal(varValue, varDotDecimal);
        }

        /// <summary>
        /// Texto para long; decimais são truncados ("99.5" -> 99); inválido = 0
        /// </summary>
        public static long funcConvStrToLong(this string pValue)
        {
            try { return (long)decimal.Truncate(funcParseDecimal(pValue, true)); }
            catch (OverflowException) { return 0; }
        }

        /// <summary>
        /// Texto para int, com decimal em ponto ou vírgula; decimais são truncados ("99.5" -> 99, "33,33" -> 33); inválido = 0
        /// </summary>
        public static int funcConvStrToInt(string pValue)
        {
            try { return (int)decimal.Truncate(funcParseAnyDecimal(pValue)); }
            catch (OverflowException) { return 0; }
        }

        /// <summary>
        /// Texto para double (ver funcParseDecimal para pDotDecimal)
        /// </summary>
        public static double funcConvStrToDouble(string pValue, bool pDotDecimal = true)
        {
            return (double)funcParseDecimal(pValue, pDotDecimal);
        }

        /// <summary>
        /// Texto para decimal (ver funcParseDecimal para pDotDecimal)
        /// </summary>
        public static decimal funcConvStrToDec(string pValue, bool pDotDecimal = true)
        {
            return funcParseDecimal(pValue, pDotDecimal);
        }

        /// <summary>
        /// Decimal para int, arredondado
        /// </summary>
        public static int funcConvDecToInt(decimal pValue)
        {
            return (int)Math.Round(pValue, 0, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Marcador de texto para bool: "X", "S", "SIM", "Y", "YES", "TRUE", "1" = true
        /// </summary>
        public static bool funcConvStrToBool(this string pValue)
        {
            if (IsEmpty(pValue)) return false;
            string varValue = pValue.Trim().ToUpperInvariant();
            return varValue == "X" || varValue == "S" || varValue == "SIM" || varValue == "Y" || varValue == "YES" || varValue == "TRUE" || varValue == "1";
        }

        /// <summary>
        /// Bool para o marcador gravado no banco: true = "X", false = ""
        /// </summary>
        public static string funcConvBoolToStr(bool pValue)
        {
            return pValue ? "X" : "";
        }

        /// <summary>
        /// Compara dois valores numéricos em texto, cada um em qualquer formato ("1.234,56" = "1234.56"), com 2 casas
        /// </summary>
        public static bool IsEqualDouble(string pValue1, string pValue2)
        {
            return Math.Round(funcParseAnyDecimal(pValue1), 2) == Math.Round(funcParseAnyDecimal(pValue2), 2);
        }

        /// <summary>
        /// Valor numérico em texto vazio ou zero
        /// </summary>
        public static bool IsEmptyDouble(string pValue)
        {
            return Math.Round(funcParseAnyDecimal(pValue), 2) == 0;
        }

        /// <summary>
        /// Valor numérico zero (2 casas)
        /// </summary>
        public static bool IsEmptyDouble(double pValue)
        {
            return Math.Round(pValue, 2) == 0;
        }

        /// <summary>
        /// Compara dois inteiros em texto ("001" = "1")
        /// </summary>
        public static bool IsEqualInt(string pValue1, string pValue2)
        {
            return funcConvStrToLong(pValue1) == funcConvStrToLong(pValue2);
        }

        /// <summary>
        /// Bytes em megabytes
        /// </summary>
        public static double funcGetInMegaBytes(long pBytes)
        {
            return Math.Round(pBytes / 1024d / 1024d, 2);
        }

        /// <summary>
        /// Bytes em gigabytes
        /// </summary>
        public static double funcGetInGigaBytes(long pBytes)
        {
            return Math.Round(pBytes / 1024d / 1024d / 1024d, 2);
        }

        #endregion

        #region DATAS

        /// <summary>
        /// Data devolvida quando o texto não é uma data (as rotinas testam "1999.01.01" como vazio)
        /// </summary>
        private static readonly DateTime _EmptyDate = new DateTime(1999, 1, 1);

        /// <summary>
        /// Lê data e hora de um texto. Aceita ano primeiro ("yyyy-MM-dd", "yyyy.MM.dd", "yyyyMMdd", com
        /// "THH:mm:ss" ou " HH:mm:ss" e fuso opcionais, que é ignorado) e, quando pDayFirst, dia primeiro
        /// ("dd/MM/yyyy", "ddMMyyyy" do SPED); pMonthFirst lê "MM/dd/yyyy".
        /// </summary>
        private static bool funcTryParseDate(string pValue, bool pYearFirst, bool pDayFirst, bool pMonthFirst, out DateTime pDate)
        {
            pDate = _EmptyDate;
            if (IsEmpty(pValue)) return false;
            string varValue = pValue.Trim();
            string varTime = @"(?:[T\s]+(\d{1,2})\D?(\d{2})(?:\D?(\d{2}))?)?";
            Match varMatch;
            int varYear, varMonth, varDay;

            if (pYearFirst && (varMatch = Regex.Match(varValue, @"^(\d{4})[-./]?(\d{2})[-./]?(\d{2})" + varTime)).Success)
            {
                varYear = int.Parse(varMatch.Groups[1].Value); varMonth = int.Parse(varMatch.Groups[2].Value); varDay = int.Parse(varMatch.Groups[3].Value);
                if (funcTryBuild(varYear, varMonth, varDay, varMatch, out pDate)) return true;
            }
            if ((pDayFirst || pMonthFirst) && (varMatch = Regex.Match(varValue, @"^(\d{1,2})[-./]?(\d{1,2})[-./]?(\d{4})" + varTime)).Success
                && (varMatch.Groups[1].Length == 2 && varMatch.Groups[2].Length == 2 || Regex.IsMatch(varValue, @"^\d{1,2}[-./]\d{1,2}[-./]")))
            {
                int varFirst = int.Parse(varMatch.Groups[1].Value), varSecond = int.Parse(varMatch.Groups[2].Value);
                varYear = int.Parse(varMatch.Groups[3].Value);
                varDay = pMonthFirst ? varSecond : varFirst;
                varMonth = pMonthFirst ? varFirst : varSecond;
                if (funcTryBuild(varYear, varMonth, varDay, varMatch, out pDate)) return true;
            }
            pDate = _EmptyDate;
            return false;
        }

        private static bool funcTryBuild(int pYear, int pMonth, int pDay, Match pMatch, out DateTime pDate)
        {
            pDate = _EmptyDate;
            if (pYear < 1 || pMonth < 1 || pMonth > 12 || pDay < 1 || pDay > DateTime.DaysInMonth(pYear, pMonth)) return false;
            int varHour = pMatch.Groups[4].Success ? int.Parse(pMatch.Groups[4].Value) : 0;
            int varMinute = pMatch.Groups[5].Success ? int.Parse(pMatch.Groups[5].Value) : 0;
            int varSecond = pMatch.Groups[6].Success ? int.Parse(pMatch.Groups[6].Value) : 0;
            if (varHour > 23 || varMinute > 59 || varSecond > 59) return false;
            pDate = new DateTime(pYear, pMonth, pDay, varHour, varMinute, varSecond);
            return true;
        }

        /// <summary>
        /// Data (sem hora) de um texto do banco ("yyyy.MM.dd"), do XML ("yyyy-MM-ddTHH:mm:ss-03:00"),
        /// do SPED ("ddMMyyyy") ou brasileiro ("dd/MM/yyyy"). Inválido ou vazio = 1999-01-01.
        /// </summary>
        public static DateTime funcGetDate(this string pValue)
        {
            DateTime varDate;
            funcTryParseDate(pValue, true, true, false, out varDate);
            return varDate.Date;
        }

        /// <summary>
        /// Data e hora de um texto com o ano primeiro: XML "2024-03-05T14:30:00-03:00" ou banco
        /// "2024.03.05T14:30:00" (data + "T" + hora). Inválido ou vazio = 1999-01-01.
        /// </summary>
        public static DateTime funcGetDateTime(this string pValue)
        {
            DateTime varDate;
            funcTryParseDate(pValue, true, false, false, out varDate);
            return varDate;
        }

        /// <summary>
        /// Data brasileira "dd/MM/yyyy". Inválido ou vazio = 1999-01-01.
        /// </summary>
        public static DateTime funcGetBrlDate(this string pValue)
        {
            DateTime varDate;
            funcTryParseDate(pValue, false, true, false, out varDate);
            return varDate.Date;
        }

        /// <summary>
        /// Data e hora brasileira "dd/MM/yyyy HH:mm:ss". Inválido ou vazio = 1999-01-01.
        /// </summary>
        public static DateTime funGetBrDateTime(string pValue)
        {
            DateTime varDate;
            funcTryParseDate(pValue, false, true, false, out varDate);
            return varDate;
        }

        /// <summary>
        /// Data e hora americana "MM/dd/yyyy HH:mm:ss". Inválido ou vazio = 1999-01-01.
        /// </summary>
        public static DateTime funcGetUsdDate(string pValue)
        {
            DateTime varDate;
            funcTryParseDate(pValue, false, false, true, out varDate);
            return varDate;
        }

        /// <summary>
        /// Data e hora da grade do portal ("06/11/2017 17:14:29", com ou sem a pontuação) no formato
        /// ordenável "yyyy-MM-ddTHH:mm:ss"; vazio quando não é data.
        /// </summary>
        public static string funcGetHtmlDateTime(string pValue)
        {
            if (IsEmpty(pValue)) return "";
            string varDigits = Regex.Replace(pValue, @"\D", "");
            DateTime varDate;
            if (varDigits.Length >= 8 && funcTryParseDate(varDigits.Substring(0, 8) + (varDigits.Length >= 12 ? "T" + varDigits.Substring(8) : ""), false, true, false, out varDate))
                return varDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            return "";
        }

        /// <summary>
        /// Data de filtro (tela: "dd/MM/yyyy"; aceita também as formas com o ano primeiro) no formato
        /// do banco "yyyy.MM.dd"; vazio quando não é data.
        /// </summary>
        public static string funcDbaDate(string pValue)
        {
            DateTime varDate;
            if (!funcTryParseDate(pValue, true, true, false, out varDate)) return "";
            return varDate.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Data de filtro para colunas de data gravadas pelas rotinas (lotes, parceiros), também
        /// "yyyy.MM.dd"; vazio quando não é data.
        /// </summary>
        public static string funcParDate(string pValue)
        {
            return funcDbaDate(pValue);
        }

        #endregion

        #region CHAVE DE ACESSO

        /// <summary>
        /// Chave de acesso de um texto (nome de arquivo, "NFe3519...", Id de evento): a primeira sequência
        /// de 50 dígitos (NFS-e nacional) ou de 44 dígitos (NF-e, NFC-e, CT-e, CT-e OS, MDF-e, CF-e SAT);
        /// num Id de evento ("ID" + tpEvento 6 + chave 44 + sequência) a chave do meio. Sem chave = "".
        /// </summary>
        public static string funcGetDFeKey(string pValue)
        {
            if (IsEmpty(pValue)) return "";
            foreach (Match varMatch in Regex.Matches(pValue, @"\d+"))
            {
                string varDigits = varMatch.Value;
                if (varDigits.Length == 44 || varDigits.Length == 50) return varDigits;
                if (varDigits.Length >= 52 && varDigits.Length <= 53) return varDigits.Substring(6, 44);
            }
            return "";
        }

        private static bool funcIsNFSeKey(string pKey)
        {
            return pKey != null && pKey.Length == 50;
        }

        /// <summary>
        /// Modelo do documento pela chave (posições 21-22 da chave de 44); chave de NFS-e = "95"; sem chave = ""
        /// </summary>
        public static string funcGetDFeModel(this string pValue)
        {
            string varKey = funcGetDFeKey(pValue);
            if (funcIsNFSeKey(varKey)) return "95";
            return varKey.Length == 44 ? varKey.Substring(20, 2) : "";
        }

        /// <summary>
        /// CNPJ/CPF do emitente pela chave (14 posições; CPF vem com zeros à esquerda)
        /// </summary>
        public static string funcGetDFeIdent(this string pValue)
        {
            string varKey = funcGetDFeKey(pValue);
            if (funcIsNFSeKey(varKey)) return varKey.Substring(9, 14);
            return varKey.Length == 44 ? varKey.Substring(6, 14) : "";
        }

        /// <summary>
        /// Ano de emissão com 2 dígitos (AAMM da chave)
        /// </summary>
        public static string funcGetDFeYear(string pValue)
        {
            string varKey = funcGetDFeKey(pValue);
            if (funcIsNFSeKey(varKey)) return varKey.Substring(36, 2);
            return varKey.Length == 44 ? varKey.Substring(2, 2) : "";
        }

        /// <summary>
        /// Mês de emissão com 2 dígitos (AAMM da chave)
        /// </summary>
        public static string funcGetDFeMonth(string pValue)
        {
            string varKey = funcGetDFeKey(pValue);
            if (funcIsNFSeKey(varKey)) return varKey.Substring(38, 2);
            return varKey.Length == 44 ? varKey.Substring(4, 2) : "";
        }

        /// <summary>
        /// Série com 3 dígitos; a chave de NFS-e não tem série ("")
        /// </summary>
        public static string funcGetDFeSerie(string pValue)
        {
            string varKey = funcGetDFeKey(pValue);
            return varKey.Length == 44 ? varKey.Substring(22, 3) : "";
        }

        /// <summary>
        /// Número do documento: 9 dígitos (nNF/nCT/nMDF/nCFe); NFS-e: 13 dígitos (nNFSe)
        /// </summary>
        public static string funcGetDFeNum(string pValue)
        {
            string varKey = funcGetDFeKey(pValue);
            if (funcIsNFSeKey(varKey)) return varKey.Substring(23, 13);
            return varKey.Length == 44 ? varKey.Substring(25, 9) : "";
        }

        /// <summary>
        /// Primeiro dia do mês de emissão da chave, no formato do banco "yyyy.MM.dd"; sem chave = ""
        /// </summary>
        public static string funcGetDateFromDocKey(string pValue)
        {
            string varYear = funcGetDFeYear(pValue);
            string varMonth = funcGetDFeMonth(pValue);
            if (varYear.Length != 2 || varMonth.Length != 2) return "";
            return "20" + varYear + "." + varMonth + ".01";
        }

        /// <summary>
        /// Modelo a partir de um modelo ("55") ou de uma chave/nome de arquivo
        /// </summary>
        private static string funcGetModelOf(string pValue)
        {
            if (IsEmpty(pValue)) return "";
            string varValue = pValue.Trim();
            return varValue.Length > 3 ? funcGetDFeModel(varValue) : varValue;
        }

        /// <summary>NF-e (modelo 55); aceita o modelo ou a chave</summary>
        public static bool funcIsNFe(this string pValue) { return funcGetModelOf(pValue) == "55"; }

        /// <summary>NFC-e (modelo 65); aceita o modelo ou a chave</summary>
        public static bool funcIsNFCe(string pValue) { return funcGetModelOf(pValue) == "65"; }

        /// <summary>CT-e (modelo 57); aceita o modelo ou a chave</summary>
        public static bool funcIsCTe(this string pValue) { return funcGetModelOf(pValue) == "57"; }

        /// <summary>CT-e OS (modelo 67); aceita o modelo ou a chave</summary>
        public static bool funcIsCTeOs(string pValue) { return funcGetModelOf(pValue) == "67"; }

        /// <summary>MDF-e (modelo 58); aceita o modelo ou a chave</summary>
        public static bool funcIsMDFe(string pValue) { return funcGetModelOf(pValue) == "58"; }

        /// <summary>CF-e SAT (modelo 59); aceita o modelo ou a chave</summary>
        public static bool funcIsCFeSat(string pValue) { return funcGetModelOf(pValue) == "59"; }

        /// <summary>BP-e (modelo 63); aceita o modelo ou a chave</summary>
        public static bool funcIsBPe(string pValue) { return funcGetModelOf(pValue) == "63"; }

        /// <summary>NFS-e (modelo "95" ou chave nacional de 50 dígitos)</summary>
        public static bool funcIsNFSe(string pValue) { return funcGetModelOf(pValue) == "95"; }

        /// <summary>
        /// Tipo do documento pelo modelo: pDisplay = true "NF-e", "CT-e OS"...; false "NFe", "CTeOs"...; desconhecido = ""
        /// </summary>
        public static string funcGetDocType(string pModel, bool pDisplay = true)
        {
            switch (funcGetModelOf(pModel))
            {
                case "55": return pDisplay ? "NF-e" : "NFe";
                case "65": return pDisplay ? "NFC-e" : "NFCe";
                case "57": return pDisplay ? "CT-e" : "CTe";
                case "67": return pDisplay ? "CT-e OS" : "CTeOs";
                case "58": return pDisplay ? "MDF-e" : "MDFe";
                case "59": return pDisplay ? "CF-e SAT" : "CFe";
                case "63": return pDisplay ? "BP-e" : "BPe";
                case "95": return pDisplay ? "NFS-e" : "NFSe";
                default: return "";
            }
        }

        /// <summary>
        /// Tipo do documento pela chave (ver funcGetDocType)
        /// </summary>
        public static string funcGetDocTypeFromKey(string pDocKey, bool pDisplay = true)
        {
            return funcGetDocType(funcGetDFeModel(pDocKey), pDisplay);
        }

        /// <summary>
        /// Modelo pelo tipo do documento ("NFe" -> "55"); desconhecido = ""
        /// </summary>
        public static string funcGetDocModel(string pDocType)
        {
            string varType = funcClear(pDocType).ToUpperInvariant();
            switch (varType)
            {
                case "NFE": return "55";
                case "NFCE": return "65";
                case "CTE": return "57";
                case "CTEOS": return "67";
                case "MDFE": return "58";
                case "CFE": case "CFESAT": return "59";
                case "BPE": return "63";
                case "NFSE": return "95";
                default: return "";
            }
        }

        /// <summary>
        /// CNPJ válido (14 dígitos com os dois dígitos verificadores)
        /// </summary>
        public static bool funcIsCNPJ(string pValue)
        {
            string varDoc = Regex.Replace(pValue ?? "", @"\D", "");
            if (varDoc.Length != 14 || varDoc.Distinct().Count() == 1) return false;
            int[] varWeight1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            int[] varWeight2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
            Func<int[], int> funcDigit = pWeights =>
            {
                int varSum = 0;
                for (int i = 0; i < pWeights.Length; i++) varSum += (varDoc[i] - '0') * pWeights[i];
                int varRest = varSum % 11;
                return varRest < 2 ? 0 : 11 - varRest;
            };
            return funcDigit(varWeight1) == varDoc[12] - '0' && funcDigit(varWeight2) == varDoc[13] - '0';
        }

        #endregion

        #region PASTAS

        /// <summary>
        /// Caminho de arquivo com o separador do sistema e sem separadores repetidos (o "\\" inicial de um
        /// caminho de rede fica)
        /// </summary>
        public static string funcFixFilePath(string pPath)
        {
            if (string.IsNullOrEmpty(pPath)) return "";
            char varSep = Path.DirectorySeparatorChar;
            string varPath = pPath.Trim().Replace('/', varSep).Replace('\\', varSep);
            bool varIsUnc = varPath.StartsWith(new string(varSep, 2));
            string varDouble = new string(varSep, 2);
            while (varPath.Contains(varDouble)) varPath = varPath.Replace(varDouble, varSep.ToString());
            return varIsUnc ? varSep + varPath : varPath;
        }

        /// <summary>
        /// Pasta/arquivo de FTP com "/" e sem barras repetidas; pRootSlash = true garante a "/" inicial
        /// </summary>
        public static string funcFixFtpFolder(string pFolder, bool pRootSlash = true)
        {
            string varFolder = (pFolder ?? "").Trim().Replace('\\', '/');
            while (varFolder.Contains("//")) varFolder = varFolder.Replace("//", "/");
            if (pRootSlash && !varFolder.StartsWith("/")) varFolder = "/" + varFolder;
            return varFolder;
        }

        /// <summary>
        /// Pasta da nuvem com "/", sem barras repetidas e sem "/" no início e no fim; um caminho da
        /// API ("/drive/root:/Pasta%20A", o parentReference.path do Graph) vira a pasta após o ":"
        /// </summary>
        public static string funcFixCloudFolder(string pFolder)
        {
            string varFolder = (pFolder ?? "").Trim().Replace('\\', '/');
            if (varFolder.TrimStart('/').StartsWith("drive/root:")) varFolder = Uri.UnescapeDataString(varFolder.Substring(varFolder.IndexOf(':') + 1));
            while (varFolder.Contains("//")) varFolder = varFolder.Replace("//", "/");
            return varFolder.Trim('/');
        }

        [System.Runtime.InteropServices.DllImport("mpr.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int WNetGetConnection(string pLocalName, StringBuilder pRemoteName, ref int pLength);

        /// <summary>
        /// Caminho físico da pasta: no Windows uma unidade mapeada ("Z:\xml") vira o caminho de rede
        /// ("\\servidor\share\xml"); nos demais casos o caminho volta como veio.
        /// </summary>
        public static string funcGetFolderPath(string pFolder)
        {
            string varFolder = (pFolder ?? "").Trim();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return varFolder;
            if (!Regex.IsMatch(varFolder, @"^[A-Za-z]:")) return varFolder;
            try
            {
                var varRemote = new StringBuilder(512);
                int varLength = varRemote.Capacity;
                if (WNetGetConnection(varFolder.Substring(0, 2), varRemote, ref varLength) == 0)
                    return varRemote.ToString().TrimEnd('\\') + varFolder.Substring(2);
            }
            catch (Exception) { }
            return varFolder;
        }

        /// <summary>
        /// Arquivo compactado (zip, rar, 7z, gz, tar)
        /// </summary>
        public static bool funcIsCompact(string pFileName)
        {
            string varExt = Path.GetExtension(pFileName ?? "").ToUpperInvariant();
            return varExt == ".ZIP" || varExt == ".RAR" || varExt == ".7Z" || varExt == ".GZ" || varExt == ".TAR";
        }

        /// <summary>
        /// Anexo de e-mail aceito na importação: XML ou arquivo compactado
        /// </summary>
        public static bool funcIsValidAttached(string pFileName)
        {
            return Path.GetExtension(pFileName ?? "").ToUpperInvariant() == ".XML" || funcIsCompact(pFileName);
        }

        #endregion

        #region SISTEMA

        /// <summary>
        /// Define pt-BR como cultura da thread atual (datas e valores dos relatórios)
        /// </summary>
        public static void funcSetThreadCulture()
        {
            try
            {
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("pt-BR");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture("pt-BR");
            }
            catch (CultureNotFoundException) { }
        }

        /// <summary>
        /// Chave do registro onde o programa guarda seus valores
        /// </summary>
        private const string consRegisterKey = @"Software\fiscal.io";

        private static Microsoft.Win32.RegistryKey funcOpenRegisterKey(bool pLocalMachine, bool pWritable)
        {
            Microsoft.Win32.RegistryKey varRoot = pLocalMachine ? Microsoft.Win32.Registry.LocalMachine : Microsoft.Win32.Registry.CurrentUser;
            return pWritable ? varRoot.CreateSubKey(consRegisterKey) : varRoot.OpenSubKey(consRegisterKey, false);
        }

        /// <summary>
        /// Lê um valor do registro (máquina ou usuário). Valor ausente = "".
        /// </summary>
        /// <param name="pName">Nome do valor</param>
        /// <param name="pLocalMachine">true = da máquina (HKLM); false = do usuário (HKCU)</param>
        /// <param name="pEmptyOnError">true = erro de acesso devolve ""; false = a exceção sobe</param>
        public static string funcGetRegisterValue(string pName, bool pLocalMachine, bool pEmptyOnError)
        {
            try
            {
                using (var varKey = funcOpenRegisterKey(pLocalMachine, false))
                {
                    return Convert.ToString(varKey?.GetValue(pName)) ?? "";
                }
            }
            catch (Exception)
            {
                if (pEmptyOnError) return "";
                throw;
            }
        }

        /// <summary>
        /// Grava um valor no registro (máquina ou usuário)
        /// </summary>
        public static void funcSetRegisterValue(string pName, string pValue, bool pLocalMachine)
        {
            using (var varKey = funcOpenRegisterKey(pLocalMachine, true))
            {
                varKey.SetValue(pName, pValue ?? "");
            }
        }

        /// <summary>
        /// Avisa as telas abertas que devem recarregar ("ALL", "BALANCE"): grava o pedido no registro do usuário
        /// </summary>
        public static void funcSetToUpdateScreen(string pScope)
        {
            try { funcSetRegisterValue("UpdateScreen", pScope, false); }
            catch (Exception) { }
        }

        /// <summary>
        /// Primeiro IPv4 da máquina que não é o de loopback ("" se não houver)
        /// </summary>
        public static string funcGetInternalIp()
        {
            try
            {
                foreach (var varAddress in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
                {
                    if (varAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(varAddress))
                        return varAddress.ToString();
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Linha de comando de um processo (Linux: /proc/&lt;pid&gt;/cmdline; Windows: WMI); "" se não der
        /// </summary>
        public static string funcGetCommandLine(System.Diagnostics.Process pProcess)
        {
            try
            {
                string varProcFile = "/proc/" + pProcess.Id + "/cmdline";
                if (File.Exists(varProcFile)) return File.ReadAllText(varProcFile).Replace('\0', ' ').Trim();
                using (var varSearcher = new System.Management.ManagementObjectSearcher("SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + pProcess.Id))
                {
                    foreach (var varItem in varSearcher.Get()) return Convert.ToString(varItem["CommandLine"]) ?? "";
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Protocolos a tentar, na ordem: o informado e depois TLS 1.2, 1.3, 1.1 e 1.0
        /// </summary>
        public static List<System.Net.SecurityProtocolType> funcGetProtocolTypeList(System.Net.SecurityProtocolType pFirst)
        {
            var varList = new List<System.Net.SecurityProtocolType> { pFirst,
                System.Net.SecurityProtocolType.Tls12, System.Net.SecurityProtocolType.Tls13,
                System.Net.SecurityProtocolType.Tls11, System.Net.SecurityProtocolType.Tls };
            return varList.Distinct().ToList();
        }

        #endregion

        #region EXCEÇÕES E MENSAGENS

        /// <summary>
        /// Mensagem seguida das mensagens da exceção e das internas, separadas por " | "
        /// </summary>
        public static string funcGetExceptionMessage(string pMessage, Exception pException)
        {
            var varList = new List<string>();
            if (!IsEmpty(pMessage)) varList.Add(pMessage.Trim());
            for (Exception varEx = pException; varEx != null; varEx = varEx.InnerException)
            {
                if (!IsEmpty(varEx.Message) && !varList.Contains(varEx.Message.Trim())) varList.Add(varEx.Message.Trim());
            }
            return string.Join(" | ", varList);
        }

        /// <summary>
        /// Mensagem seguida da pilha da exceção e das internas
        /// </summary>
        public static string funcGetExceptionStackTrace(string pMessage, Exception pException)
        {
            var varList = new List<string>();
            if (!IsEmpty(pMessage)) varList.Add(pMessage.Trim());
            for (Exception varEx = pException; varEx != null; varEx = varEx.InnerException)
            {
                if (!IsEmpty(varEx.StackTrace)) varList.Add(varEx.StackTrace.Trim());
            }
            return string.Join(Environment.NewLine, varList);
        }

        private static IEnumerable<clsMessage> funcGetErrors(clsReturn pclsReturn)
        {
            if (pclsReturn?.Messages == null) return Enumerable.Empty<clsMessage>();
            return pclsReturn.Messages.Where(r => r != null && IsEqual(r.Type, enuSeverity.E.ToString(), true));
        }

        private static bool funcErrorContains(clsReturn pclsReturn, params string[] pTexts)
        {
            return funcGetErrors(pclsReturn).Any(r => pTexts.Any(t => Contains(r.Message, t, true)
                || Contains(funcGetExceptionMessage("", r.TExpection), t, true)));
        }

        /// <summary>
        /// Erro de arquivo em uso por outro processo
        /// </summary>
        public static bool funcIsFileInUse(string pMessage)
        {
            return Contains(pMessage, "being used by another process", "sendo usado por outro processo", "sharing violation", true);
        }

        /// <summary>
        /// Erro de chave duplicada no banco (inclusão repetida)
        /// </summary>
        public static bool funcIsDuplicKey(string pMessage)
        {
            return Contains(pMessage, "duplicate", "unique constraint", "primary key", true) || Contains(pMessage, "chave duplicada", true);
        }

        /// <summary>
        /// Erro de banco ocupado/travado, que passa numa nova tentativa
        /// </summary>
        public static bool funcIsDbaBusy(clsReturn pclsReturn)
        {
            return funcErrorContains(pclsReturn, "database is locked", "database is busy", "deadlock", "timeout expired", "lock request time out");
        }

        /// <summary>
        /// Erro do certificado digital (A1 não instalado/sem chave privada, A3 desconectado)
        /// </summary>
        public static bool funcIsCertError(string pMessage)
        {
            return Contains(pMessage, "certificado", "certificate", "chave privada", true)
                || Contains(pMessage, "private key", "keyset", "SSL/TLS", true);
        }

        /// <summary>
        /// Falha de TLS/SSL (vale tentar outro protocolo)
        /// </summary>
        public static bool funcIsTlsSslError(Exception pException)
        {
            for (Exception varEx = pException; varEx != null; varEx = varEx.InnerException)
            {
                if (varEx is System.Security.Authentication.AuthenticationException) return true;
                if (Contains(varEx.Message, "SSL", "TLS", "secure channel", true) || Contains(varEx.Message, "handshake", true)) return true;
            }
            return false;
        }

        /// <summary>
        /// O evento não tem protocolo de autorização (aviso "Evento sem Protocolo de autorização.")
        /// </summary>
        public static bool funcIsEventWithoutProtoc(clsReturn pclsReturn)
        {
            return pclsReturn?.Messages != null && pclsReturn.Messages.Any(r => r != null && Contains(r.Message, "Evento sem Protocolo", true));
        }

        /// <summary>
        /// A API recusou por falta de sincronização do contato/instalação (deve sincronizar e repetir)
        /// </summary>
        public static bool funcIsNotSyncWithApi(this clsReturn pclsReturn)
        {
            return funcGetErrors(pclsReturn).Any(r => Contains(r.Number, "NOTSYNC", "NOT-SYNC", "SYNC", true)
                || Contains(r.Message, "sincroniz", "not sync", true));
        }

        /// <summary>
        /// Falha passageira de comunicação ou serviço paralisado (cStat 108/109): repetir a consulta
        /// </summary>
        public static bool funcIsToRepeat(clsReturn pclsReturn)
        {
            if (pclsReturn == null) return false;
            if (pclsReturn.funcHasNumber("108") || pclsReturn.funcHasNumber("109")) return true;
            return funcErrorContains(pclsReturn, "timed out", "tempo limite", "connection was closed", "conexão subjacente", "underlying connection", "service unavailable");
        }

        /// <summary>
        /// O portal do CF-e SAT recusou o período por excesso de registros (a janela deve ser reduzida)
        /// </summary>
        public static bool funcIsCFeSatBatchOverFlowError(clsReturn pclsReturn)
        {
            return funcGetErrors(pclsReturn).Any(r => Contains(r.Message, "registros", "resultados", true)
                && Contains(r.Message, "limite", "máximo", "maximo", true) || Contains(r.Message, "excede", true));
        }

        #endregion
    }
}
