/*
 * Scrapes the national NFe portal's recipient manifest pages for invoices addressed to one branch
 * and passes each invoice it finds to the regular document save path. funcExecuteAsync drives the
 * scan. It sets the branch certificate and opens the search form with one web request object. It
 * then loops, posting either the search or a next-page postback, and builds each post from the
 * cookies and HTML of the previous response. Every result row is parsed into a Document, saved
 * through clsXMLNFeDFeBot and tagged with its authorization time. At the end the latest of those
 * times, or a not-found status, is written back to the branch record and task planning is
 * requested; the branch object in _Filial is shared and changed by the private methods along the
 * way.
 */
using System;
using System.Collections.Generic;
using data.fiscal.io;
using util.fiscal.io;
using NLog;
using System.Linq;
using HtmlAgilityPack;
using srv.fiscal.io.DFeData;
using System.Net;
using System.Threading.Tasks;

namespace srv.fiscal.io
{
    // -----------------------------------------------------------------------------
    // Bot para Busca de NFes Externas Diretamente no Portal Nacional ...
    // -----------------------------------------------------------------------------

    public class clsNFeDistInBot : clsAbsDFeService, intDocScan
    {
        #region Private Constants ...

        /// <summary>
        /// Entry page of the portal; funcGetPageDocSearchAsync issues the only GET against it, and
        /// every later request posts to the page address taken from the previous response.
        /// </summary>
        private const string _consInitialUrl = "https://www.nfe.fazenda.gov.br/portal/manifestacaoDestinatario.aspx";

        #endregion

        #region Private Fields ...

        /// <summary>
        /// Label used as the title in every trace call and in the status messages of this scan.
        /// </summary>
        private string _ScanTitle = "NFes de Entrada";
        /// <summary>
        /// Converts the total value text of a row into the document's value field in
        /// funcGetDocItemAsync.
        /// </summary>
        private clsXmlHelper _clsHelper = new clsXmlHelper();
        /// <summary>
        /// Derives the canceled flag and the status description from the cStat chosen for each
        /// parsed row.
        /// </summary>
        private clsDFeCodes _clsDFeCodes = new clsDFeCodes();
        /// <summary>
        /// Persists the branch status fields at the end of a scan and when a page reports no
        /// documents.
        /// </summary>
        private clsDataFilial _clsDataFilial = new clsDataFilial();
        /// <summary>
        /// Builds a Document from an access key and checks whether a key is already stored.
        /// </summary>
        private clsDataDoc _clsDataDoc = new clsDataDoc();

        #endregion

        #region Public Methods ...

        /// <summary>
        /// Stores the branch and a clone of it in the base class fields; no request is made until
        /// funcExecuteAsync is called.
        /// </summary>
        public clsNFeDistInBot(FilialView pFilial) 
        {
            _Filial = pFilial;
            _FilialClone = _Filial.GetClone();
        }

        /// <summary>
        /// Returns an empty result with no request when the branch NFeInBot setting is empty, and
        /// returns early on a certificate message or a request error. The result accumulates every
        /// row result, so its DtHrAutPoint and DocNotFound values drive the branch update at the
        /// end; UserCancel from a row stops paging but still lets that update run.
        /// </summary>
        public async Task<clsReturn> funcExecuteAsync(TaskAction pclsTaksAction)
        {
            clsReturn varclsReturnFunc = new clsReturn();
            clsTraceService varclsTracerService = new clsTraceService();
            clsDataFilial varclsDataFilial = new clsDataFilial();

            // <> -----------------------------------------------------------------------  <>
            // Se o parâmetro de Configuração da Filial NFeInBot estiver vazio, 
            // o robô de busca, via Portal Nacional não será executado 
            // -----------------------------------------------------------------------------

            if (util.fiscal.io.clsFunction.IsEmpty(((data.fiscal.io.Filial)_Filial).GetNFeInBot))
            {
                return varclsReturnFunc;
            }
        
            // -----------------------------------------------------------------------------
            // Obtendo a configuração global do robô
            // -----------------------------------------------------------------------------

            Configuration varclsConfig = await _clsDataConfig.funcGetItemByKeyAsync("", true);

            // -----------------------------------------------------------------------------
            // Definindo o certificado para ser utilizado na requisição ...
            // -----------------------------------------------------------------------------

            varclsTracerService.funcTrace(LogLevel.Info, _ScanTitle, "NFe Portal Nacional", "--> Definindo certificado digital", "funcExecuteAsync");
            // The certificate must be set before the web request object is built from
            // _Certificado, since that object carries it on every call.
            varclsReturnFunc = await funcSetCertificateAsync(_Filial, false, true);

            // HasMessage rather than HasError, so any message from the certificate step stops the
            // scan before the start event is raised.
            if (varclsReturnFunc.HasMessage())
            {
                return varclsReturnFunc;
            }

            // -----------------------------------------------------------------------------
            // Disparando evento de início do processamento de uma rotina 
            // -----------------------------------------------------------------------------

            EventStatusProcessEventArgs varArguments = new EventStatusProcessEventArgs();

            varArguments.ScanFilial = _Filial;
            varArguments.ScanType = _ScanTitle;
            varArguments.ScanTaskAction = pclsTaksAction;

            // Subscribers receive the branch, scan title and task action before any portal request
            // is made.
            OnEventStatusProcess(varArguments);

            // -----------------------------------------------------------------------------
            // Obtendo o lote e limpando o status da busca ...
            // -----------------------------------------------------------------------------

            string varBatchNum = string.Empty;

            if (pclsTaksAction != null)
            {
                varBatchNum = pclsTaksAction.BatchNum;
            }

            ((Filial)_Filial).NFeInStCode = string.Empty;
            ((Filial)_Filial).NFeInStDesc = string.Empty;

            varArguments.Message = $"{ _ScanTitle } : Iniciando a busca via Portal Nacional da NFe ...";

            // One request object is reused for the whole scan so the portal session cookies carry
            // across the search page, the result page and each next page.
            clsWebRequest varclsWebRequest = new clsWebRequest(_Certificado, 30);

            // -----------------------------------------------------------------------------
            // Loop controler do processo de busca das NFes destinadas ...
            // -----------------------------------------------------------------------------

            varclsTracerService.funcTrace(LogLevel.Info, _ScanTitle, "NFe Portal Nacional", "--> Iniciando página de Manifestação para definir parâmetros ...", "funcExecuteAsync");
            // Returns the response to the postback that selects search without key, whose HTML and
            // cookies feed the first search post.
            clsReturn varclsRetPage = await funcGetPageDocSearchAsync(varclsWebRequest);

            if (varclsRetPage.HasError)
            {
                return varclsRetPage;
            }

            bool varExitLoop = false;
            bool varNextPage = false;
            // Holds the latest page response; each loop pass replaces it so the next-page postback
            // is built from the page just read.
            clsReturn varclsRetPostTime = varclsRetPage;

            int varPageNum = 0;

            while (!varExitLoop)
            {
                varPageNum = varPageNum + 1;
                varArguments.Message = $"{ _ScanTitle } : Realizando via Portal Nacional da NFe : Pagina { varPageNum }...";

                varclsTracerService.funcTrace(LogLevel.Info, _ScanTitle, "NFe Portal Nacional", $"--> Realizando via Portal Nacional da NFe : Pagina { varPageNum } ...", "funcExecuteAsync");
                // On the first pass varNextPage is false, so the search button is posted; on later
                // passes the grid Page$Next postback is posted.
                varclsRetPostTime = await funcGetPageDocListAsync(varclsWebRequest, varclsRetPostTime, varNextPage);
                
                if (varclsRetPostTime.HasError)
                {
                    return varclsRetPostTime;
                }

                clsReturn varclsReturnItemList = await funcGetDocTableListAsync(varclsConfig, varclsWebRequest, varclsRetPostTime);
                  
                // Row results are merged so their DtHrAutPoint values survive across pages for the
                // final update.
                varclsReturnFunc.AddRange(varclsReturnItemList);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // A row already saved and at or before the stored bot point sets UserCancel;
                // paging stops there, but the branch update below still runs with the points
                // gathered so far.
                if (varclsReturnItemList.UserCancel)
                {
                    varclsReturnFunc.UserCancel = true;
                    break;
                }

//              Dentre os valores de retorno, caso exista o valor "DocNotFound", nenhum documento foi localizado pela consulta ...

                if (varclsReturnFunc.HasValue("DocNotFound"))
                {
                    // DocNotFound is checked on the accumulated result, so once any page has
                    // reported it the loop ends.
                    break;
                }

                // HasNextPage reflects whether the Page$Next postback text appears in the page
                // just read; false ends the loop.
                bool varHasNextPage = varclsReturnItemList.GetObject<bool>("HasNextPage");

                if (!varHasNextPage)
                {
                    varExitLoop = true;
                    break;
                }

                // From here on each pass posts the grid paging event instead of the search button.
                varNextPage = true;
            }

            if (varclsReturnFunc.HasError)
            {
                return varclsReturnFunc;
            }

            // ---------------------------------------------------------------------------------------------------
            // Ao final de todas as rotinas, verificar o último horário da ultima autorização salvo no documento ...
            // Esse horário será salvo na Filial, para controle dos próximos pontos de busca ...
            // Esse controle é utilizado, para definir a data inicial da busca à partir do último ponto ...
            // ---------------------------------------------------------------------------------------------------

            var datePoints = new List<DateTime>();

            // Collects the authorization time of every saved row from all pages, as added by
            // funcGetDocItemAsync.
            foreach (clsValue varItem in varclsReturnFunc.Values)
            {
                if (clsFunction.IsEqual(varItem.Name, "DtHrAutPoint", true))
                {
                    datePoints.Add((DateTime)varItem.ObjDoc);
                }
            }

            datePoints = datePoints.OrderByDescending(r => r).ToList();
            // Takes the latest time; for example, rows authorized at 10:00 and 12:30 give 12:30.
            // On an empty list this is DateTime.MinValue, but that case takes the not-found branch
            // below and is never stored.
            DateTime varDtHrAutPoint = datePoints.FirstOrDefault();

            // ---------------------------------------------------------------------------------------------------
            // Caso o documento tenha sido localizado, atualizar o mesmo, com a data da autorização ...
            // Caso o documento não tenha sido localizado, atualizar a filial com valores default ...
            // ---------------------------------------------------------------------------------------------------

            bool varUpdateHeader = false;

            // If any page reported DocNotFound this branch is taken even when earlier pages added
            // points, so NFeInBotPoint keeps its old value while the status, first-scan flag and
            // last-scan time are reset.
            if (varclsReturnFunc.HasValue("DocNotFound") || (datePoints.Count <= 0))
            {
                ((Filial)_Filial).NFeInFirstScan = string.Empty;
                varUpdateHeader = true;
                ((Filial)_Filial).LastScanNFe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                ((Filial)_Filial).NFeInStCode = "137";
                ((Filial)_Filial).NFeInStDesc = "Nenhum documento localizado via Portal Nacional";

                varclsReturnFunc.ActionDone = true;
            }
            else
            {

                ((Filial)_Filial).NFeInFirstScan = string.Empty;
                // The stored point keeps the time zone offset (zzz) and becomes the limit that
                // funcGetDocItemAsync compares row authorization times against on the next run.
                varUpdateHeader = true;
                ((Filial)_Filial).NFeInBotPoint = varDtHrAutPoint.ToString("yyyy-MM-ddTHH:mm:sszzz");
                ((Filial)_Filial).LastScanNFe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                ((Filial)_Filial).NFeInStCode = "138";
                ((Filial)_Filial).NFeInStDesc = "Documento localizado via Portal Nacional";

                varclsReturnFunc.ActionDone = true;
            }

            if (varUpdateHeader)
            {
                // The returned branch replaces _Filial so the task planning call works on the
                // saved record.
                _Filial = await _clsDataFilial.funcUpdateAsync(_Filial, false);

                // -----------------------------------------------------------------------------
                // Atualizando as tarefas em andamento para a empresa ...
                // -----------------------------------------------------------------------------

                clsBatchService varclsBatchService = new clsBatchService();
                // Planning errors are appended to the result but do not change ActionDone, which
                // both branches set to true.
                clsReturn varclsReturnPlan = await varclsBatchService.funcPlanTaskRequestAsync(_Filial);

                if (varclsReturnPlan.HasError)
                {
                    varclsReturnFunc.AddRange(varclsReturnPlan);
                }
            }

            return varclsReturnFunc;
        }

        /// <summary>
        /// Returns an empty result without any request; this class scans only incoming documents.
        /// </summary>
        public Task<clsReturn> funcDFeOutScanAsync(TaskAction pclsTaskAction)
        {
            return Task.FromResult(new clsReturn());
        }

        #endregion

        #region Private Methods ...

        // ===============================================================================
        // Validar se a requisição retornou a página para realizar a consulta das NFes ...
        // Realizar o obtenção de todos os parâmetros para realizar a requisição ...
        // ===============================================================================

        private async Task<clsReturn> funcGetPageDocSearchAsync(clsWebRequest pclsWebRequest)
        {
            // Opens the search form in two steps: a GET of the entry page, then a postback that
            // selects the search-without-key option together with the branch identification. Any
            // exception is added to the returned result instead of propagating, so callers check
            // HasError.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                // -----------------------------------------------------------------------------
                // Obtendo a página de busca de NFe
                // -----------------------------------------------------------------------------

                varclsReturnFunc = await pclsWebRequest.funcGetAsync(_consInitialUrl, null, true);

                if (varclsReturnFunc.HasError)
                {
                    return varclsReturnFunc;
                }

                // The cookies, HTML and page address of this response are what the following
                // postback is built from; the page address is used as the post target.
                CookieContainer varCookieContainer = pclsWebRequest.funcGetCookie(varclsReturnFunc);
                string varHtmlCode = varclsReturnFunc.GetValue("HtmlCode");
                pclsWebRequest.funcGetHtmlDoc(varHtmlCode);
                string varPage = pclsWebRequest.funcGetPageRet(varclsReturnFunc);

                // Starts the post body with the form fields that funcGetPostData reads from the
                // page HTML; the remaining fields are appended URL encoded.
                string varPostData = pclsWebRequest.funcGetPostData(varHtmlCode, false, true);

                // ASP.NET postback fields: __EVENTTARGET names the radio control that raised the
                // event, and the ScriptManager field names the panel and control of the partial
                // update.
                varPostData = varPostData + "&__EVENTTARGET=" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$rbtSemChave");

                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ScriptManager") + "=" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$pnlInformacoesConsulta|ctl00$ContentPlaceHolder1$rbtSemChave");
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$Escolha") + "=rbtSemChave";

                // A CNPJ is split into two inputs; for example, 12345678000195 posts 12345678 as
                // the base and 000195 as the rest. Any other value is posted whole in the CPF
                // input.
                if (clsFunction.funcIsCNPJ(((Filial)_Filial).CNPJ))
                {
                    string varCNPJBase = clsFunction.funcSubString(((Filial)_Filial).CNPJ, 0, 8);
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$iptCNPJBase") + "=" + varCNPJBase;

                    string varCNPJ = clsFunction.funcSubString(((Filial)_Filial).CNPJ, 8, 6);
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$iptCNPJ") + "=" + varCNPJ;

                }
                else
                {
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$iptCPF") + "=" + ((Filial)_Filial).CNPJ;
                }

                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$hdfStatusAssinatura") + "=SemAssinatura";

                varPostData += "&hiddenInputToUpdateATBuffer_CommonToolkitScripts=1";
                varPostData += "&__ASYNCPOST=false&";


                // The response to this post holds the HTML and cookies from which
                // funcGetPageDocListAsync builds the search post.
                varclsReturnFunc = await pclsWebRequest.funcPostAsync(varPage, varCookieContainer, true, varPostData, "");


            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        // ===============================================================================
        // Validar se a requisição da página para busca das NFes foi possível ...
        // Realizar a requisição, obtendo a página com a tabela com os resultados da busca
        // ===============================================================================

        private async Task<clsReturn> funcGetPageDocListAsync(clsWebRequest pclsWebRequest, clsReturn pclsRetPage, bool pNextPage)
        {
            // Posts either the search button (pNextPage false) or the grid Page$Next event
            // (pNextPage true) on the page held in pclsRetPage, repeating the branch and filter
            // fields each time. An error in pclsRetPage is returned unchanged without a request.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                // -----------------------------------------------------------------------------
                // Validar o objeto de retorno do método anterior ...
                // Caso o mesmo tenha erro, retornar o mesmo, sem fazer a requisição ...
                // -----------------------------------------------------------------------------

                if (pclsRetPage.HasError)
                {
                    return pclsRetPage;
                }

                CookieContainer varCookieContainer = pclsWebRequest.funcGetCookie(pclsRetPage);
                string varHtmlCode = pclsRetPage.GetValue("HtmlCode");
                pclsWebRequest.funcGetHtmlDoc(varHtmlCode);
                string varPage = pclsWebRequest.funcGetPageRet(pclsRetPage);

                // The two flags passed to funcGetPostData are flipped between the first search
                // post and the next-page posts, which changes how the form fields are taken from
                // the page.
                string varPostData = pclsWebRequest.funcGetPostData(varHtmlCode, !pNextPage, !pNextPage);

                if (!pNextPage)
                {
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ScriptManager") + "=" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$pnlInformacoesConsulta|ctl00$ContentPlaceHolder1$btnPesquisar");

                }
                else
                {
                    // Paging is a grid postback: __EVENTTARGET is the result grid and
                    // __EVENTARGUMENT is Page$Next, the same text funcGetDocTableListAsync looks
                    // for to decide HasNextPage.
                    varPostData = varPostData + "&__EVENTTARGET=" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$gdvResultadoPesquisa");
                    varPostData = varPostData + "&__EVENTARGUMENT=" + WebUtility.UrlEncode("Page$Next");

                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ScriptManager") + "=" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$pnlInformacoesConsulta|ctl00$ContentPlaceHolder1$gdvResultadoPesquisa");

                }

                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$Escolha") + "=rbtSemChave";

                // The branch identification is sent again on every post, split the same way as in
                // funcGetPageDocSearchAsync.
                if (clsFunction.funcIsCNPJ(((Filial)_Filial).CNPJ))
                {
                    string varCNPJBase = clsFunction.funcSubString(((Filial)_Filial).CNPJ, 0, 8);
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$iptCNPJBase") + "=" + varCNPJBase;

                    string varCNPJ = clsFunction.funcSubString(((Filial)_Filial).CNPJ, 8, 6);
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$iptCNPJ") + "=" + varCNPJ;

                }
                else
                {
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$iptCPF") + "=" + ((Filial)_Filial).CNPJ;
                }

                // The filters are fixed to all invoices and all issuers, so the result covers the
                // full list for the branch.
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$ddlOpcaoPesquisa") + "=Todas%20as%20NF-e";
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$ddlEmissor") + "=Todos%20os%20emitentes";
                varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$hdfStatusAssinatura") + "=SemAssinatura";

                varPostData += "&hiddenInputToUpdateATBuffer_CommonToolkitScripts=1";
                varPostData += "&__ASYNCPOST=false&";

                if (!pNextPage)
                {
                    // Only the first post includes the search button field; paging posts raise the
                    // grid event instead.
                    varPostData = varPostData + "&" + WebUtility.UrlEncode("ctl00$ContentPlaceHolder1$btnPesquisar") + "=Pesquisar";
                }


                // This response replaces the loop's current page in funcExecuteAsync and is parsed
                // next by funcGetDocTableListAsync.
                varclsReturnFunc = await pclsWebRequest.funcPostAsync(varPage, varCookieContainer, true, varPostData, "");


            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        // ===============================================================================
        // Validar se a página aberta é a página de busca dos documentos ...
        // ===============================================================================

        private async Task<clsReturn> funcGetDocTableListAsync(Configuration pclsConfig, clsWebRequest pclsWebRequest, clsReturn pclsRetPage)
        {
            // Reads one result page. On the no-documents message it saves the branch status and
            // returns DocNotFound = X; otherwise it adds HasNextPage and passes each row of the
            // results table to funcGetDocItemAsync. A missing document node, table or row set
            // returns only HasNextPage, and the row loop stops on the first error or UserCancel.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {

                // -----------------------------------------------------------------------------
                // Validar o objeto de retorno do método anterior ...
                // Caso o mesmo tenha erro, retornar o mesmo, sem fazer a requisição ...
                // -----------------------------------------------------------------------------

                if (pclsRetPage.HasError)
                {
                    return pclsRetPage;
                }

                pclsWebRequest.funcGetCookie(pclsRetPage);
                string varHtmlCode = pclsRetPage.GetValue("HtmlCode");
                HtmlDocument varHtmlRet = pclsWebRequest.funcGetHtmlDoc(varHtmlCode);
                pclsWebRequest.funcGetPageRet(pclsRetPage);

                // -----------------------------------------------------------------------------
                // Validar se existe a mensagem "Nenhum documento localizado"
                // Caso a mensagem tenha sido localizada, atualizar os parâmetros referente 
                // ao status da Filial, e retornar com o valor DocNotFound igual a X
                // -----------------------------------------------------------------------------

                if (clsFunction.Contains(varHtmlCode, "Nenhum documento localizado", true))
                {
                    ((Filial)_Filial).NFeInFirstScan = string.Empty;
                    ((Filial)_Filial).LastScanNFe = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    ((Filial)_Filial).NFeInStCode = "137";
                    ((Filial)_Filial).NFeInStDesc = "Nenhum documento localizado via Portal Nacional";
                    _Filial = await _clsDataFilial.funcUpdateAsync(_Filial, false);
                    // funcExecuteAsync looks for this value to end paging and to choose the
                    // not-found branch update.
                    varclsReturnFunc.AddValue("DocNotFound", "X");

                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Validar se existe o link para a próxima página de resultados,
                // sendo assim, o parâmetro de próxima página se torna true
                // -----------------------------------------------------------------------------

                bool varHasNextPage = clsFunction.Contains(varHtmlCode, "Page$Next");
                // Added before the table checks, so a page without a readable table still reports
                // whether paging can go on.
                varclsReturnFunc.AddValue("HasNextPage", varHasNextPage);

                // -----------------------------------------------------------------------------
                // Validar a estrutura do DOM HML,
                // a fim de obter a tabela que contém os resultados da busca
                // -----------------------------------------------------------------------------

                if (varHtmlRet == null)
                {
                    return varclsReturnFunc;
                }

                if (varHtmlRet.DocumentNode == null)
                {
                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Buscar na grade DOM, a grade que contém os resultados DFe ...
                // -----------------------------------------------------------------------------

                HtmlNode varNodeTable = varHtmlRet.DocumentNode.SelectSingleNode(".//table[@class='tabelaListagemDadosSemMargem']");
                
                if (varNodeTable == null)
                {
                    return varclsReturnFunc;
                }

                // Rows are looked up under tbody first and then directly under the table, so
                // either layout of the parsed HTML is handled.
                HtmlNodeCollection varNodeCollectionTableLines = varNodeTable.SelectNodes("./tbody/tr");

                if (varNodeCollectionTableLines == null)
                {
                    varNodeCollectionTableLines = varNodeTable.SelectNodes("./tr");
                }

                if (varNodeCollectionTableLines == null)
                {
                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Variável que controla se o header que possui os nomes dos campos já foi pulado
                // -----------------------------------------------------------------------------

                bool varHeaderSkipped = false;

                foreach (HtmlNode varTableLine in varNodeCollectionTableLines)
                {

                    // -----------------------------------------------------------------------------
                    // Pula Header ...
                    // -----------------------------------------------------------------------------

                    if (!varHeaderSkipped)
                    {
                        // Until one row has been skipped, each row is tested against the two row
                        // class markers; the first row that fails the test is dropped as the
                        // header, and no later row is skipped.
                        if (!clsFunction.Contains(varTableLine.InnerText, "linhaImparCentralizada", "linhaParCentralizada", true))
                        {
                            varHeaderSkipped = true;
                            continue;
                        }
                    }
                   
                    // -----------------------------------------------------------------------------
                    // Realiza o tratamento da linha de documento encontrada na grade ...
                    // -----------------------------------------------------------------------------

                    clsReturn varclsRetItem = await funcGetDocItemAsync(pclsConfig, varTableLine);

                    varclsReturnFunc.AddRange(varclsRetItem);

                    // The check is on the accumulated result, so an error from any row stops the
                    // remaining rows of this page.
                    if (varclsReturnFunc.HasError)
                    {
                        break;
                    }
                  
                    // UserCancel from a row stops this page and, through funcExecuteAsync, all
                    // later pages.
                    if (varclsRetItem.UserCancel)
                    {
                        varclsReturnFunc.UserCancel = varclsRetItem.UserCancel;
                        break;
                    }

                }
            } 
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        // ===============================================================================
        // Função que realizar o parsing da linha da tabela referente ao documento ...
        // ===============================================================================

        private async Task<clsReturn> funcGetDocItemAsync(Configuration pclsConfig, HtmlNode pclsTableLine)
        {
            // Parses one grid row into a Document and saves it, returning the save result plus
            // DtHrAutPoint with the row's authorization time. It returns an empty result for a row
            // with no manifest radio input, no footnote block or an empty footnote. It returns
            // UserCancel when the row is at or before the branch NFeInBotPoint and its key is
            // already stored.
            clsReturn varclsReturnFunc = new clsReturn();

            try
            {
                if (pclsTableLine == null)
                {
                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Buscar nas células da linha, a célula que contém o radio button
                // -----------------------------------------------------------------------------

                HtmlNode varNodeTd = pclsTableLine.SelectSingleNode(".//input[@id='rbManifestacao']");

                if (varNodeTd == null)
                {
                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Definir as variáveis de loop ...
                // -----------------------------------------------------------------------------

                string varKey = varNodeTd.GetAttributeValue("value", "");

                // -----------------------------------------------------------------------------
                // Preenchendo os parâmetros do documento ...
                // -----------------------------------------------------------------------------

                Document varclsDoc = _clsDataDoc.funcGetDocFromKey(_Filial, varKey);
                // The key is the value of the row's rbManifestacao radio input; the branch is set
                // as the document's recipient.
                varclsDoc.TomaID = ((Filial)_Filial).CNPJ;
                varclsDoc.TomaNome = ((Filial)_Filial).Nome;

                // -----------------------------------------------------------------------------
                // Definindo o código do Status do Documento ...
                // -----------------------------------------------------------------------------

                if (clsFunction.Contains(pclsTableLine.InnerText, "Autorizada"))
                {
                    // The checks run in order, so a row whose text holds both Autorizada and
                    // Cancelada gets 100. A row with none of the three words keeps the cStat from
                    // funcGetDocFromKey, or 100 if that is empty.
                    varclsDoc.cStat = "100";
                }
                else if (clsFunction.Contains(pclsTableLine.InnerText, "Cancelada"))
                {
                    varclsDoc.cStat = "101";
                }
                else if (clsFunction.Contains(pclsTableLine.InnerText, "Denegada"))
                {
                    varclsDoc.cStat = "110";
                }

                if (clsFunction.IsEmpty(varclsDoc.cStat))
                {
                    varclsDoc.cStat = "100";
                }

                // Must follow the cStat choice, since both values are derived from it.
                varclsDoc.Canceled = _clsDFeCodes.GetCanceled(varclsDoc);
                varclsDoc.xMotivo = _clsDFeCodes.GetStatusDesc(varclsDoc);

                // -----------------------------------------------------------------------------
                // Obtendo a row com o conteúdo interno ...
                // -----------------------------------------------------------------------------

                string varFootnoteId = "footnote" + varclsDoc.Chave;
                // The detail text sits in a div whose id is footnote followed by the access key,
                // so the key must already be in varclsDoc.Chave.
                HtmlNode varNodeFootNote = pclsTableLine.SelectSingleNode(".//div[@id='" + varFootnoteId + "']");

                if (varNodeFootNote == null)
                {
                    return varclsReturnFunc;
                }

                if (clsFunction.IsEmpty(varNodeFootNote.InnerHtml))
                {
                    return varclsReturnFunc;
                }

                // Splitting on the opening span tag yields one piece per label and value pair;
                // tags, line breaks and surrounding spaces are stripped before the labels are
                // matched.
                string[] varSpanRows = varNodeFootNote.InnerHtml.Split(new string[] {"<span>"}, StringSplitOptions.RemoveEmptyEntries);

                if (varSpanRows.Length == 0)
                {
                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Realizando o parsing das linhas de valor ...
                // -----------------------------------------------------------------------------
                
                foreach (string varItem in varSpanRows)
                {
                    string varCurVal = clsFunction.funcGetValue(varItem, "");
                    varCurVal = varItem.Replace("<span>", "").Replace("</span>", "").Replace("<br>", "");
                    varCurVal = varCurVal.Replace("\n", "").Replace("\r", "").Trim();

                    if (clsFunction.IsEmpty(varCurVal))
                    {
                        continue;
                    }

                    // Each piece matches at most one label, checked in this order, and the label
                    // is removed to leave the value; pieces matching no label are ignored.
                    if (clsFunction.Contains(varCurVal, "Razão Social do Emitente:", true))
                    {
                        varclsDoc.EmitNome = varCurVal.Replace("Razão Social do Emitente:", "").Trim();
                    }
                    else if (clsFunction.Contains(varCurVal, "CNPJ/CPF:", true))
                    {
                        varclsDoc.EmitID = varCurVal.Replace("CNPJ/CPF:", "").Trim();
                    }
                    else if (clsFunction.Contains(varCurVal, "Inscrição Estadual:", true))
                    {
                        varclsDoc.EmitIE = varCurVal.Replace("Inscrição Estadual:", "").Trim();
                    }
                    else if (clsFunction.Contains(varCurVal, "Data de Emissão:", true))
                    {

                        // Dates are parsed in Brazilian format and stored as yyyy.MM.dd for the
                        // date and HH:mm:ss for the time.
                        DateTime varDtDocument = clsFunction.funGetBrDateTime(varCurVal.Replace("Data de Emissão:", "").Trim());
                        varclsDoc.DtEmi = varDtDocument.ToString("yyyy.MM.dd");
                        varclsDoc.HrEmi = varDtDocument.ToString("HH:mm:ss");
                    }
                    else if (clsFunction.Contains(varCurVal, "Valor Total da NF-e:", true))
                    {
                        string varValor = varCurVal.Replace("Valor Total da NF-e:", "").Trim();
                        varclsDoc.Valor = _clsHelper.funcGetValor(varValor);
                    }
                    else if (clsFunction.Contains(varCurVal, "Digest Value:", true))
                    {
                        varclsDoc.DigVal = varCurVal.Replace("Digest Value:", "").Trim();
                    }
                    else if (clsFunction.Contains(varCurVal, "Data de Autorização: ", true))
                    {
                        // The label here includes a trailing space, so the match needs a space
                        // after the colon.
                        DateTime varDtDocument = clsFunction.funGetBrDateTime(varCurVal.Replace("Data de Autorização: ", "").Trim());
                        varclsDoc.DtAut = varDtDocument.ToString("yyyy.MM.dd");
                        varclsDoc.HrAut = varDtDocument.ToString("HH:mm:ss");
                    }
                }

                // -----------------------------------------------------------------------------
                // Validar se a última execução do Bot foi maior que a data da Autorização da NFe
                // -----------------------------------------------------------------------------

                DateTime varDocDtAut = clsFunction.funcGetDateTime(varclsDoc.DtAut + "T" + varclsDoc.HrAut);

                // The authorization time is rebuilt from the stored date and time, and a null
                // NFeInBotPoint is passed as an empty string. Only when the stored point is at or
                // after this time is the key looked up, and an existing record stops the scan.
                if (clsFunction.funcGetDateTime((((Filial)_Filial).NFeInBotPoint) ?? "") >= varDocDtAut)
                {

                    //  Caso o documento já localizado, não realizar o processamento ...
                    Document varclsDocRet = await _clsDataDoc.funcGetItemByKeyAsync(varclsDoc.Filial, varclsDoc.Chave);

                    if (varclsDocRet != null)
                    {
                        // Here UserCancel is a stop signal rather than a user action; it ends this
                        // page and the paging loop.
                        varclsReturnFunc.UserCancel = true;
                    }
                }

                if (varclsReturnFunc.UserCancel)
                {
                    return varclsReturnFunc;
                }

                // -----------------------------------------------------------------------------
                // Gerando um XML para ser interpretado pelo processamento regular da Filial ...
                // -----------------------------------------------------------------------------

                clsDocKeyOption varclsDocKeyOption = new clsDocKeyOption();
                // The parsed document goes in as ParDocData and the source is marked as the
                // portal, which funcSaveDocKeyAsync stores in DFeSource.
                varclsDocKeyOption.ParFilial = _Filial;
                varclsDocKeyOption.ParRootKey = varclsDoc.Chave;
                varclsDocKeyOption.ParDocData = varclsDoc;
                varclsDocKeyOption.ParDFeSource = "Portal Nacional";
                
                // Built with pReload false, so funcSaveDocKeyAsync runs funcDocAnalizerAsync after
                // saving.
                clsXMLNFeDFeBot varclsXMLNFeDFeBot = new clsXMLNFeDFeBot(pclsConfig, false);
                varclsReturnFunc = await varclsXMLNFeDFeBot.funcSaveDocKeyAsync(varclsDocKeyOption);
                // Added even when the save ended out of scope or found the document already
                // loaded, so such rows still move the branch point forward in funcExecuteAsync.
                varclsReturnFunc.AddValue("DtHrAutPoint", varDocDtAut);
            }
            catch (Exception ex)
            {
                varclsReturnFunc.AddException(ex);
            }

            return varclsReturnFunc;
        }

        #endregion

        #region Events ...

        /// <summary>
        /// Raised once per run of funcExecuteAsync, before the first portal request.
        /// </summary>
        public event EventStatusProcessHandler EventStatusProcess;

        protected virtual void OnEventStatusProcess(EventStatusProcessEventArgs e)
        {
            // The null check avoids an exception when no handler is attached.
            if (EventStatusProcess != null)
            {
                EventStatusProcess(this, e);
            }
        }

        #endregion

    }
}
