/*
 * Opens web pages (help articles, social and content pages, a chat page and purchase pages) by
 * passing a URL to Process.Start after tagging it with UTM query parameters. Nearly every public
 * method supplies a fixed URL and a medium name to funcOpenUrl. funcOpenUrl cleans the medium and
 * an optional content label with funcNormalizeUtmToken, then calls funcAppendOrReplaceQueryParam
 * to add utm_source, utm_medium and, when present, utm_content. Parameters the URL already carries
 * keep their values. A few methods first read saved configuration to build the URL, and the
 * pricing methods record the day they were used through clsDataParameter. No instance state is
 * kept and the methods can be called in any order.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using util.fiscal.io;
using data.fiscal.io;

namespace srv.fiscal.io
{
    /// <summary>
    /// Stateless set of static entry points. Each funcCall* method is a one-line shortcut or a
    /// small URL chooser, and all of them end in funcOpenUrl, so tagging and launch behaviour can
    /// be changed in one place.
    /// </summary>
    public class clsHelpService
    {
        /// <summary>
        /// Value that funcOpenUrl always passes as utm_source. It is added with replacement turned
        /// off, so a URL that already has its own utm_source keeps that value and this one is not
        /// used.
        /// </summary>
        private const string consUtmSource = "monitor";
        /// <summary>
        /// Turns free text into a lowercase ASCII token of letters, digits and single underscores,
        /// or returns pFallback when nothing is left. Trace: "Ação Rápida!" loses its accents to
        /// become "Acao Rapida!", then "Acao_Rapida_", then "Acao_Rapida" once the edge underscores
        /// are trimmed, and finally "acao_rapida". "Straße" becomes "stra_e", because ß has no
        /// decomposition and is not ASCII.
        /// </summary>
        private static string funcNormalizeUtmToken(string pValue, string pFallback = "unknown")
        {
            // Null, empty and whitespace-only input all go straight to the fallback.
            string varValue = pValue ?? String.Empty;
            varValue = varValue.Trim();
            if (String.IsNullOrEmpty(varValue))
            {
                return pFallback;
            }

            // FormD splits accented letters into a base letter followed by combining marks. The
            // loop below then drops the NonSpacingMark characters, which keeps only the base
            // letters.
            varValue = varValue.Normalize(NormalizationForm.FormD);
            StringBuilder varSbOut = new StringBuilder(varValue.Length);
            foreach (char varChar in varValue)
            {
                var varCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(varChar);
                if (varCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    varSbOut.Append(varChar);
                }
            }

            // The text is recomposed, and then every run of one or more non-ASCII-alphanumeric
            // characters is replaced by a single underscore.
            varValue = varSbOut.ToString().Normalize(NormalizationForm.FormC);
            varValue = System.Text.RegularExpressions.Regex.Replace(varValue, @"[^A-Za-z0-9]+", "_");
            // A second pass merges repeated underscores and trims them from both ends. Input made
            // only of symbols, such as "!!!", goes "_" then "", and ends in the fallback below.
            varValue = System.Text.RegularExpressions.Regex.Replace(varValue, @"_+", "_").Trim('_');
            varValue = varValue.ToLowerInvariant();

            if (!String.IsNullOrEmpty(varValue))
            {
                return varValue;
            }

            return pFallback;
        }

        private static string funcAppendOrReplaceQueryParam(string pUrl, string pKey, string pValue, bool pReplaceExisting = true)
        {
            // A null or empty URL, or a missing key, returns the input as it is, so callers always
            // get a usable string back.
            if (String.IsNullOrEmpty(pUrl))
            {
                return pUrl;
            }

            if (String.IsNullOrEmpty(pKey))
            {
                return pUrl;
            }

            string varKey = pKey.Trim();
            string varValue = pValue ?? String.Empty;
            string varUrl = pUrl;
            // The fragment is cut off first, so that a '?' or '%' inside it is never parsed as
            // part of the query. It is added back at the end of the result.
            int varHashIdx = varUrl.IndexOf('#');
            string varFragment = String.Empty;
            if (varHashIdx >= 0)
            {
                varFragment = varUrl.Substring(varHashIdx);
                varUrl = varUrl.Substring(0, varHashIdx);
            }

            // Text before the first '?' is the base path and is never re-encoded. This is why
            // percent-escapes already in a path or fragment pass through unchanged.
            int varQuestionIdx = varUrl.IndexOf('?');
            string varBasePath = (varQuestionIdx >= 0) ? varUrl.Substring(0, varQuestionIdx) : varUrl;
            string varQuery = (varQuestionIdx >= 0) ? varUrl.Substring(varQuestionIdx + 1) : String.Empty;

            var varParams = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
            if (!String.IsNullOrEmpty(varQuery))
            {
                // Empty pieces from "&&" or a trailing '&' are dropped. A piece with no '=' is
                // kept as a key with an empty value. Only the first '=' splits a piece, so "a=b=c"
                // keeps "b=c" as its value.
                string[] varPairs = varQuery.Split('&');
                foreach (string varPair in varPairs)
                {
                    if (String.IsNullOrEmpty(varPair))
                    {
                        continue;
                    }

                    int varEq = varPair.IndexOf('=');
                    if (varEq < 0)
                    {
                        varParams.Add(new System.Collections.Generic.KeyValuePair<string, string>(varPair, String.Empty));
                    }
                    else
                    {
                        varParams.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                            varPair.Substring(0, varEq),
                            varPair.Substring(varEq + 1)));
                    }
                }
            }

            string varEncodedKey = System.Uri.EscapeDataString(varKey);
            string varEncodedValue = System.Uri.EscapeDataString(varValue);
            bool varFound = false;
            for (int varIdx = 0; varIdx < varParams.Count; varIdx++)
            {
                string varParamKey = varParams[varIdx].Key;
                // A key matches when it equals the encoded key or when its unescaped form equals
                // the trimmed raw key, in both cases ignoring case. This way "UTM_SOURCE" or an
                // escaped spelling of the key is treated as the same parameter.
                if (String.Equals(varParamKey, varEncodedKey, StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(System.Uri.UnescapeDataString(varParamKey), varKey, StringComparison.OrdinalIgnoreCase))
                {
                    // In keep mode a match only marks the key as found. The loop goes on, so every
                    // duplicate of the key is left untouched. In replace mode, every duplicate is
                    // overwritten with the new value.
                    if (!pReplaceExisting)
                    {
                        varFound = true;
                        continue;
                    }

                    varParams[varIdx] = new System.Collections.Generic.KeyValuePair<string, string>(varEncodedKey, varEncodedValue);
                    varFound = true;
                }
            }

            // The new pair is appended at the end only when no existing key matched, so the
            // original parameter order is preserved.
            if (!varFound)
            {
                varParams.Add(new System.Collections.Generic.KeyValuePair<string, string>(varEncodedKey, varEncodedValue));
            }

            var varRebuilt = new StringBuilder();
            for (int varIdx = 0; varIdx < varParams.Count; varIdx++)
            {
                if (varIdx > 0)
                {
                    varRebuilt.Append("&");
                }

                varRebuilt.Append(varParams[varIdx].Key);
                // A parameter with an empty value is written without '=' unless it is the key
                // being set. So "flag" stays "flag", "x=" comes back as "x", and setting a key to
                // "" yields "key=".
                if (!String.IsNullOrEmpty(varParams[varIdx].Value) || varParams[varIdx].Key == varEncodedKey)
                {
                    varRebuilt.Append("=");
                    varRebuilt.Append(varParams[varIdx].Value);
                }
            }

            // A '?' is always written. The list holds at least the target key at this point, so
            // the query is never empty.
            return String.Format("{0}?{1}{2}", varBasePath, varRebuilt, varFragment);
        }

        /// <summary>
        /// Launches pUrl tagged with utm_source, utm_medium and optionally utm_content. The content
        /// is pContent, or the title of pForm when pContent is empty. An empty URL does nothing.
        /// Because each parameter is added in keep mode, UTM values already in the URL take
        /// precedence over the ones built here.
        /// </summary>
        public static void funcOpenUrl(string pUrl, string pMedium, Form pForm = null, string pContent = null)
        {
            if (String.IsNullOrEmpty(pUrl))
            {
                return;
            }

            // The medium falls back to "unknown" when it normalizes to nothing. The fixed media
            // used by the wrappers below are already lowercase tokens, so they pass through
            // unchanged.
            string varMedium = funcNormalizeUtmToken(pMedium, "unknown");
            string varSource = consUtmSource;
            string varContent = pContent;

            // The form title is read only when no explicit content was given and a form was
            // supplied. The null check is what makes calling without a form safe here.
            if (String.IsNullOrEmpty(varContent) && pForm != null)
            {
                varContent = funcGetFormTitle(pForm);
            }
            // Content uses an empty fallback, so text that normalizes to nothing, such as a title
            // made only of symbols, results in no utm_content parameter at all.
            varContent = String.IsNullOrEmpty(varContent) ? String.Empty : funcNormalizeUtmToken(varContent, String.Empty);

            string varUrl = pUrl;
            // The order here fixes the parameter order in the final URL. For a URL with no query,
            // the result reads "?utm_source=monitor&utm_medium=...&utm_content=...".
            varUrl = funcAppendOrReplaceQueryParam(varUrl, "utm_source", varSource, false);
            varUrl = funcAppendOrReplaceQueryParam(varUrl, "utm_medium", varMedium, false);
            if (!String.IsNullOrEmpty(varContent))
            {
                varUrl = funcAppendOrReplaceQueryParam(varUrl, "utm_content", varContent, false);
            }

            // The tagged URL is set as the process file name, and the launch is left to whatever
            // Process.Start does with a URL on this platform.
            Process varProc = new Process();
            varProc.StartInfo.FileName = varUrl;
            // Any exception from Start is caught and discarded, so the call returns normally
            // whether or not a page opened.
            try { varProc.Start(); } catch { }
        }

        /// <summary>
        /// A pass-through for callers that have their own URL and medium. No form or content is
        /// passed, so no utm_content is added.
        /// </summary>
        public static void funcCallWebPage(string pUrl, string pMedium)
        {
            funcOpenUrl(pUrl, pMedium);
        }

        /// <summary>
        /// The wrappers from here down each pair one fixed URL with one fixed medium. For example,
        /// this one opens its URL with utm_source=monitor&amp;utm_medium=whatsapp_channel added
        /// after the existing phone parameter.
        /// </summary>
        public static void funcCallWhatsAppChannel()
        {
            funcOpenUrl("https://api.whatsapp.com/send?phone=5500000000000", "whatsapp_channel");
        }

        public static void funcCallYoutubeChannel()
        {
            funcOpenUrl("https://www.youtube.com/@zalsaria", "youtube_channel");
        }

        public static void funcCallInstagram()
        {
            funcOpenUrl("https://www.instagram.com/zalsaria/", "instagram");
        }

        public static void funcCallLinkedin()
        {
            funcOpenUrl("https://www.linkedin.com/company/zalsaria/", "linkedin");
        }

        public static void funcCallFacebook()
        {
            funcOpenUrl("https://www.facebook.com/zalsaria/", "facebook");
        }

        public static void funcCallContent()
        {
            funcOpenUrl("https://content.example/", "conteudo_home");
        }

        public static void funcCallExtendTrial()
        {
            funcOpenUrl("https://forms.example/request-to-extend-trial-period", "extend_trial");
        }

        public static void funcCallEdiProcedaHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/geracao-arquivos-edi-proceda-via-xml-nfe-cte", "help_edi_proceda");
        }

        public static void funcCallConsStatusDFeHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/consulta-status-e-eventos-de-documentos-fiscais", "help_consulta_status_eventos");
        }

        public static void funcCallEventManifestDFeHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/eventos-manifestacao-destinatario-nfe-cte", "help_manifestacao");
        }

        public static void funcCallConsumoIndevidoHelp()
        {
            // The percent-escapes in this path sit before any '?', so they are copied through as
            // they are. The query gets only the UTM parameters.
            funcOpenUrl("https://help.example/portal/pt/kb/articles/o-que-%C3%A9-consumo-indevido-na-sefaz-e-como-evitar", "help_consumo_indevido");
        }

        public static void funcCallPluginHelp()
        {
            // The URL and medium are the same as those opened by funcCallExtensoesHelp.
            funcOpenUrl("https://help.example/portal/pt/kb/articles/extensoes-para-zalsaria-monitor", "help_extensoes");
        }

        public static void funcCallArticleStorageTime()
        {
            funcOpenUrl("https://content.example/mudanca-no-prazo-de-armazenamento-do-xml/", "conteudo_prazo_armazenamento_xml");
        }

        public static void funcCallArticleDbaPerformanceTime()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-aumentar-performance-do-zalsaria-monitor/", "help_performance");
        }

        public static void funcCallScanDFeKeyOutAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-buscar-documentos-de-saida-xmls-eventos", "help_buscar_saida_xmls_eventos");
        }

        public static void funcCallTipsHowToScanDFeOutAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/5-tecnicas-para-buscar-documentos-de-saida-automaticamente", "help_tecnicas_busca_saida");
        }

        public static void funcCallTipsHowDownloadXmlFilesAsync()
        {
            // The '#' part is set aside before the UTM parameters are added. The result has the
            // form
            // ".../download-de-documentos-de-entrada?utm_source=monitor&utm_medium=...#Solicitando_o_Download_do_XML_da_NFe".
            funcOpenUrl("https://help.example/portal/pt/kb/articles/download-de-documentos-de-entrada#Solicitando_o_Download_do_XML_da_NFe", "help_download_documentos_entrada");
        }

        public static void funcCallTipReportDueControlAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/controle-exportacoes-dues-lpco-dossies", "help_due_control");
        }

        public static void funcCallTipReportNFeSyntheticAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfe-dados-sinteticos", "help_nfe_sintetico");
        }

        public static void funcCallTipReportNFeAnalyticalAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfe-dados-analiticos", "help_nfe_analitico");
        }

        public static void funcCallTipReportNFSeSyntheticAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfs-e-dados-sinteticos", "help_nfse_sintetico");
        }

        public static void funcCallTipReportNFSeAnalyticalAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfs-e-dados-analiticos", "help_nfse_analitico");
        }

        public static void funcCallTipReportCTeSyntheticAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cte-dados-sinteticos", "help_cte_sintetico");
        }

        public static void funcCallTipReportCTeAnalyticalAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cte-dados-analiticos", "help_cte_analitico");
        }

        public static void funcCallTipReportCorrectionLetterAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cartas-de-correcao", "help_carta_correcao");
        }

        public static void funcCallTipReportDocCanceledAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/documentos-cancelados", "help_documentos_cancelados");
        }

        public static void funcCallTipReportExportAverbationAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/averbacao-de-embarque-exportacao", "help_averbacao_exportacao");
        }

        public static void funcCallTipReportExportIndirectAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/exportacao-indireta-saldos-e-prazos", "help_exportacao_indireta");
        }

        public static void funcCallTipReportExportDirectAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/exportacao-direta-formacao-de-lote", "help_exportacao_direta");
        }

        public static void funcCallTipReportExportGeneralAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/exportacao-geral-saldos-e-prazos", "help_exportacao_geral");
        }

        public static void funcCallTipReportNFePendTransportAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfe-pendentes-de-transporte", "help_nfe_pendente_transporte");
        }

        public static void funcCallTipReportCTeIncorretAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cte-incorretos", "help_cte_incorreto");
        }

        public static void funcCallTipReportCTeCobrancDuplicAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cte-cobranca-duplicada", "help_cte_cobranca_duplicada");
        }

        public static void funcCallTipReportNFeDevolutionTercAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/notas-de-devolucao", "help_notas_devolucao");
        }

        public static void funcCallTipReportNFeDevolutionPropriaAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfe-devolucao-cnpj-proprio", "help_nfe_devolucao_cnpj_proprio");
        }

        public static void funcCallTipReportDocRejectedAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/notas-recusadas", "help_notas_recusadas");
        }

        public static void funcCallTipReportCTeDisagreServAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cte-em-desacordo", "help_cte_em_desacordo");
        }

        public static void funcCallTipReportNFePendCollectAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfe-pendentes-de-coleta", "help_nfe_pendente_coleta");
        }

        public static void funcCallTipReportNFePendDeliveryAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/nfe-pendentes-de-entrega", "help_nfe_pendente_entrega");
        }

        public static void funcCallTipReportNFeDeliveredAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/mercadorias-entregues", "help_mercadorias_entregues");
        }

        public static void funcCallTipFiscalAuditToolAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-auditar-arquivos-efd-cruzando-com-a-base-de-xml-do-zalsaria-monitor", "help_auditar_efd");
        }

        public static void funcCallHelpCenterAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/home", "help_center");
        }

        public static void funcCallHelpDatabaseLimitAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/limitacao-de-dados-no-zalsaria-monitor", "help_limitacao_dados");
        }

        public static void funcCallJumpOutAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/saltos-de-numeracao", "help_saltos_numeracao");
        }

        public static void funcCallPortariaHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/controle-de-portaria", "help_controle_portaria");
        }

        /// <summary>
        /// pVersion is concatenated into both the fragment and the content label. For "1.2.3", the
        /// fragment is "#Verso_1.2.3" and the content "versao_1.2.3" normalizes to "versao_1_2_3".
        /// A null or empty version leaves the content as "versao_", which normalizes to "versao".
        /// </summary>
        public static void funcCallVersionControlAsync(string pVersion)
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/controle-de-versoes#Verso_" + pVersion, "help_controle_versoes", null, "versao_" + pVersion);
        }

        public static void funcCallTrainSubmitAsync()
        {
            funcOpenUrl(@"https://help.example/portal/pt/kb/monitor/primeiros-passos", "primeiros_passos");
        }

        public static void funcCallDbaMultiUser()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/conectar-no-banco-de-dados", "help_conectar_banco_dados");
        }

        public static void funcCallBackupHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/backup-automatico-de-xmls", "help_backup_automatico");
        }

        public static void funcCallFiscalServer()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/zalsaria-server", "help_fiscal_server");
        }

        public static void funcCallChavesHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/download-de-xml-do-passado-via-chaves-de-acesso", "help_download_xml_passado_chaves");
        }

        public static void funcCallAuthManagerAsync()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/gerenciamento-de-permissoes", "help_gerenciamento_permissoes");
        }

        public static void funcCallSiteNFSeFeatureAsync()
        {
            funcOpenUrl("https://site.example/solucoes/consulte-nota-fiscal-de-servico-nfse.html", "site_nfse_feature");
        }

        public static void funcCallCFeSatConcept()
        {
            funcOpenUrl("https://content.example/blog/guia-rapido-do-cfe-sat-tudo-que-voce-precisa-saber-em-5-minutos", "conteudo_cfe_sat_guia_rapido");
        }

        public static void funcCallCFeSatConfigure()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cfe-sat", "help_cfe_sat");
        }

        public static void funcCallOmieIntegration()
        {
            funcOpenUrl("https://ajuda.omie.com.br/pt-BR/articles/499061-obtendo-a-chave-de-acesso-para-integracoes-de-api", "omie_obter_chave_api");
        }

        public static void funcCallMercadoLivreIntegration()
        {
            funcOpenUrl("https://developers.mercadolivre.com.br/pt_br/obtendo-nota-fiscal#m%C3%AAs", "mercado_livre_obter_nota_fiscal");
        }

        public static void funcCallAuditorHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-auditar-arquivos-efd-cruzando-com-a-base-de-xml-do-zalsaria-monitor#Como_importar_o_SPED_no_Zalsaria_Monitor", "help_auditor_importar_sped");
        }

        public static void funcCallCadastroBasicHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cadastro-empresas#Cadastro_de_empresas_na_tela_principal_do_monitor", "help_cadastro_empresas");
        }

        /// <summary>
        /// Chooses a help URL by the event code in pTpEvento and opens it with content "evento_"
        /// plus the code, for example "evento_210200". Codes not listed fall back to a general
        /// article.
        /// </summary>
        public static void funcCallDFeEventHelp(string pTpEvento)
        {
            string varMessage = String.Empty;

            // Most URLs in this chain already carry utm_source and utm_medium. Because funcOpenUrl
            // does not replace existing keys, those values stay and only utm_content is added. For
            // example, the 210220 URL becomes
            // "...?utm_source=menu&utm_medium=monitor&utm_content=evento_210220#Operao_desconhecida".
            if (clsFunction.IsEqual(pTpEvento, "610110"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/prestacao-de-servico-em-desacordo-reversao-de-frete-cte?utm_source=menu&utm_medium=monitor";
            }
            else if (clsFunction.IsEqual(pTpEvento, "610111"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/cancelamento-prestacao-de-servico-em-desacordo-reversao-de-frete-cte?utm_source=menu&utm_medium=monitor";
            }
            else if (clsFunction.IsEqual(pTpEvento, "210220"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/eventos-manifestacao-destinatario-nfe-cte?utm_source=menu&utm_medium=monitor#Operao_desconhecida";
            }
            else if (clsFunction.IsEqual(pTpEvento, "210240"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/notas-recusadas?utm_source=menu&utm_medium=monitor";
            }
            else if (clsFunction.IsEqual(pTpEvento, "210210"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/eventos-manifestacao-destinatario-nfe-cte?utm_source=menu&utm_medium=monitor#Cincia_da_operao";
            }
            else if (clsFunction.IsEqual(pTpEvento, "210200"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/eventos-manifestacao-destinatario-nfe-cte?utm_source=menu&utm_medium=monitor#Confirmao_da_operao";
            }
            else if (clsFunction.IsEqual(pTpEvento, "959595"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/download-de-xml-em-lote?utm_source=menu&utm_medium=monitor#Download_de_XML_com_manifestao_do_destinatrio";
            }
            else if (clsFunction.IsEqual(pTpEvento, "757575"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/download-de-xml-em-lote?utm_source=menu&utm_medium=monitor#Download_de_XML_sem_manifestao_do_destinatrio";
            }
            else if (clsFunction.IsEqual(pTpEvento, "949494"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/consulta-status-e-eventos-de-documentos-fiscais?utm_source=monitor&utm_medium=menu#Consulta_simples";
            }
            else if (clsFunction.IsEqual(pTpEvento, "747474"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/consulta-status-e-eventos-de-documentos-fiscais?utm_source=monitor&utm_medium=menu#Consulta_completa";
            }

            // The fallback URL also carries its own utm_source and utm_medium, which are kept for
            // the same reason.
            if (clsFunction.IsEmpty(varMessage))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/eventos-manifestacao-destinatario-nfe-cte?utm_source=monitor&utm_medium=menu";
            }

            funcOpenUrl(varMessage, "help_evento_dfe", null, "evento_" + pTpEvento);
        }

        /// <summary>
        /// Chooses a help URL from the pair of a direction (RECEIV or SENDER) and a channel in
        /// pTypeIn. A pair not listed falls back to a general integrations article. For example,
        /// ("RECEIV", "QUESTOR") and ("SENDER", "MLIVRE") have no branch and open the fallback.
        /// </summary>
        public static void funcCallIntegrationHelp(string pProposal, string pTypeIn)
        {
            string varMessage = String.Empty;

            if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "FOLDER"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/importando-documentos-de-saida-de-uma-pasta-de-diretorio-automaticamente?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "FOLDER"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/exportacao-de-xmls-para-uma-pasta-ou-diretorio?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "APIWEB"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/importacao-web-api?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "APIWEB"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/exportacao-de-xmls-para-web-apis?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "EMAIL"))
            {
                // This URL carries a different utm_medium value from its neighbours. As with the
                // others, the URL's own UTM values are kept by funcOpenUrl.
                varMessage = "https://help.example/portal/pt/kb/articles/extraindo-documentos-do-e-mail-automaticamente?utm_source=monitor&utm_medium=xml-menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "EMAIL"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/exportacao-de-xmls-para-caixas-de-e-mail?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "FTP"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/importacao-de-xml-de-via-servidor-de-ftp?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "FTP"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/exportacao-de-xmls-para-servidores-ftp?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "APISOC"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/importacao-via-socket-api?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "APISOC"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/exportacao-de-xmls-para-socket-apis?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "QUESTOR"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/envio-de-xmls-para-questor?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "OMIE"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/captura-de-xmls-do-omie-erp?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "OMIE"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/envio-de-xmls-para-omie-erp?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "MLIVRE"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/captura-de-xmls-do-mercado-livre?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "BLING"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/captura-de-xmls-do-bling-erp?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "BLING"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/envio-de-xmls-para-bling-erp?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "RECEIV") && clsFunction.IsEqual(pTypeIn, "CDRIVE"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/captura-de-xmls-do-onedrive-sharepoint?utm_source=monitor&utm_medium=menu";
            }
            else if (clsFunction.IsEqual(pProposal, "SENDER") && clsFunction.IsEqual(pTypeIn, "CDRIVE"))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/envio-de-xmls-para-onedrive-sharepoint?utm_source=monitor&utm_medium=menu";
            }

            if (clsFunction.IsEmpty(varMessage))
            {
                varMessage = "https://help.example/portal/pt/kb/articles/integracoes?utm_source=monitor&utm_medium=menu";
            }
            // The content label joins both arguments, so ("RECEIV", "FOLDER") is sent as
            // utm_content=receiv_folder, while both arguments being empty collapses "_" to nothing
            // and adds no content.
            funcOpenUrl(varMessage, "help_integracao", null, pProposal + "_" + pTypeIn);
        }

        public static void funcCallIntegHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/integracoes", "help_integracoes");
        }

        public static void funcCallChangeManagerHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/controle-de-alteracao", "help_controle_alteracao");
        }

        public static void funcCallAutomacaoHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-integrar-o-zalsaria-monitor-com-seu-sistema-de-gestao", "help_automacao_integrar_monitor");
        }

        /// <summary>
        /// This wrapper opens the same URL with the same medium as funcCallPluginHelp.
        /// </summary>
        public static void funcCallExtensoesHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/extensoes-para-zalsaria-monitor", "help_extensoes");
        }

        public static void funcCallConfigHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/configuracoes", "help_configuracoes");
        }

        public static void funcCallEtiquetasHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/etiquetas-no-zalsaria", "help_etiquetas");
        }

        public static void funcCallExportarHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/exportar-documentos-xml-pdf-edi-proceda#Exportao_expressa_para_uma_pasta", "help_exportacao_expressa_pasta");
        }

        public static void funcCallCadastroDocSaidaHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-ativar-busca-dos-documentos-xml-de-saida", "help_ativar_busca_saida");
        }

        /// <summary>
        /// Although marked async, this method and the next two contain no await. They run
        /// synchronously, just like the plain wrappers.
        /// </summary>
        public async static void funcCallEnviarHelp()
        {
			funcOpenUrl("https://help.example/portal/pt/kb/articles/exportar-documentos-xml-pdf-edi-proceda#Exportao_expressa_por_e-mail", "help_exportacao_expressa_email");
        }

        public async static void funcCallOnboardHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/cadastro-empresas#Cadastro_de_empresas_na_configurao_inicial", "help_onboard_cadastro_empresas");
        }

        public async static void funcCallFreeVersionHelp()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/versao-gratuita", "help_versao_gratuita");
        }

        /// <summary>
        /// Opens the chat page with the saved user email and name added as siq_email and siq_name,
        /// then UTM tags with pSource as the content. The caller cannot await this method, because
        /// it returns void.
        /// </summary>
        public async static void funcCallChatWebPageAsync(string pSource)
        {
            clsSoftwareService varSofService = new clsSoftwareService(null);
            // An empty source becomes "", and funcOpenUrl then omits utm_content.
            if (clsFunction.IsEmpty(pSource))
            {
                pSource = String.Empty;
            }
            string varPageAddress = @"https://salesiq.zohopublic.com/signaturesupport.ls?widgetcode=YOUR_WIDGET_CODE";
            // The configuration lookup is awaited before any URL work. A missing record is
            // replaced by an empty Configuration, so the checks below never dereference null.
            Configuration varConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            if (varConfig == null)
            {
                varConfig = new Configuration();
            }
            // Both values are set in replace mode and are percent-encoded by
            // funcAppendOrReplaceQueryParam, so for example "Ana Souza" is sent as "Ana%20Souza".
            if (!clsFunction.IsEmpty(varConfig.UserEmail))
            {
                varPageAddress = funcAppendOrReplaceQueryParam(varPageAddress, "siq_email", varConfig.UserEmail, true);
            }
            if (!clsFunction.IsEmpty(varConfig.UserName))
            {
                varPageAddress = funcAppendOrReplaceQueryParam(varPageAddress, "siq_name", varConfig.UserName, true);
            }

            funcOpenUrl(varPageAddress, "sales_chat", null, pSource);
        }

        /// <summary>
        /// Opens the plans page with the form title as content, then stores today's date under
        /// PRICING_CALL_DATE.
        /// </summary>
        public async static void funcCallProductPricePageAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            // The page is launched before the save is awaited, so the browser request is made even
            // if storing the date later fails.
            funcOpenUrl("https://site.example/monitor/planos", "monitor_planos", pclsForm, varFormTitle);
            // The date is local time in year-month-day form, fixed to the "yyyy-MM-dd" pattern.
            string varCallDate = DateTime.Now.ToString("yyyy-MM-dd");
            await new clsDataParameter().funcSetAsync("PRICING_CALL_DATE", varCallDate, false, false);
        }

        /// <summary>
        /// Returns the text used as utm_content for a form. Callers must pass a non-null form:
        /// funcOpenUrl checks for null itself, but the wrappers below call this method directly.
        /// </summary>
        static string funcGetFormTitle(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = pclsForm.Text;
            // The form named "frmMonitor" always reports the fixed label "Tela Principal", which
            // normalizes to "tela_principal", whatever its caption says.
            if (clsFunction.IsEqual(pclsForm.Name, "frmMonitor", true))
            {
                varFormTitle = "Tela Principal";
            }
            return varFormTitle;
        }

        /// <summary>
        /// This wrapper and the four after it pass the form title both as explicit content and as
        /// the form. The form is only consulted again if the title is empty, which then yields no
        /// utm_content.
        /// </summary>
        public static void funcCallAddCreditToSignAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            funcOpenUrl("https://app.example/", "add_credit_to_sign", pclsForm, varFormTitle);
        }

        public static void funcCallManagerSignatureAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            funcOpenUrl("https://app.example/Home", "manager_signature", pclsForm, varFormTitle);
        }

        public static void funcCallBuyCreditAdHocAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            funcOpenUrl("https://app.example/product/adhoc", "buy_credit_adhoc", pclsForm, varFormTitle);
        }

        public static void funcCallLicenseManagerAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            funcOpenUrl("https://app.example/", "license_manager", pclsForm, varFormTitle);
        }

        public static void funcCallStorageLimitAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            funcOpenUrl("https://help.example/portal/pt/kb/articles/limite-de-armazenamento", "storage_banner", pclsForm, varFormTitle);
        }

        /// <summary>
        /// Builds the credit pricing URL from saved configuration, opens it, then stores today's
        /// date under PRICING_CALL_DATE in the same way as funcCallProductPricePageAsync.
        /// </summary>
        public async static void funcCallCreditPricePageAsync(System.Windows.Forms.Form pclsForm)
        {
            string varFormTitle = funcGetFormTitle(pclsForm);
            Configuration varConfig = await new clsDataConfig().funcGetItemByKeyAsync("", true);
            string varAppUrl = "https://app.example";
            // When ContactId is set it is appended raw as an extra path segment, so "123" gives
            // ".../product/meadownprice/123". A null configuration or an empty id leaves the path
            // without it.
            varAppUrl += "/product/meadownprice";
            if (varConfig != null && !clsFunction.IsEmpty(varConfig.ContactId))
            {
                varAppUrl += "/" + varConfig.ContactId;
            }
            funcOpenUrl(varAppUrl, "credit_price", pclsForm, varFormTitle);
            // As in funcCallProductPricePageAsync, the date is saved only after the page has been
            // launched.
            string varCallDate = DateTime.Now.ToString("yyyy-MM-dd");
            await new clsDataParameter().funcSetAsync("PRICING_CALL_DATE", varCallDate, false, false);
        }

        /// <summary>
        /// Marked async but with no await, so it runs synchronously like the plain wrappers.
        /// </summary>
        public async static void funcCallTaskCustom()
        {
            funcOpenUrl("https://help.example/portal/pt/kb/articles/como-configurar-tarefas-personalizadas", "help_tarefas_personalizadas");
        }
    }
}
