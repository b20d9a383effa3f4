/*
 * Turns HTML pages that list voided number ranges and document events into record lists for the
 * FilialView passed in, copying its CNPJ and Estado into each record. Each public method takes an
 * already parsed HtmlDocument or raw response text. It finds one table by a page-specific id,
 * class or text marker, then reads each row's cells by fixed position. The result is a clsReturn
 * holding the list under "DocList", "EvtList" or "Evt790700List", or holding the exception caught
 * along the way. Private helpers shared by every reader turn cell text into "yyyy.MM.dd" dates and
 * "HH:mm:ss" times, read label/span pairs out of event detail blocks, and map event descriptions
 * to six-digit codes through a lookup table that is built once and cached in a static field. None
 * of the async methods awaits anything, so each result is complete by the time its task is
 * returned.
 */
using data.fiscal.io;
using util.fiscal.io;
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace srv.fiscal.io.DFeData
{
    /// <summary>
    /// Instances hold no state of their own; the only shared state is the static description table,
    /// so the public methods can be called in any order and on any instance.
    /// </summary>
    public class clsDFeParse
    {

        /// <summary>
        /// Event-description lookup table, null until the first funcGetEvtCode call fills it from
        /// funcGetEvtList. After that it is reused by every instance for the life of the process.
        /// Its names are stored already cleared and upper-cased, so lookups only need to normalise
        /// the scraped side.
        /// </summary>
        private static List<clsObjectType> _EvtDescList;

        #region INUTILIZACAO

        /// <summary>
        /// Reads the voided-range grid with id ctl00_ContentPlaceHolder1_gdvInutilizacao. Cells are
        /// 0 year, 1 model, 2 series, 3 first number, 4 last number, 5 protocol and 6 authorization
        /// date/time. Every number in a row's range becomes its own Document with a computed key.
        /// </summary>
        public async Task<clsReturn> funcGetInutListDFeAnAsync(FilialView pclsFilial, HtmlDocument pHtmlDoc)
        {
            clsReturn varclsReturn = new clsReturn();
            clsDFeNumService varclsDFeNumService = new clsDFeNumService();
            try
            {
                // A page without the grid returns a clsReturn that has neither a "DocList" value
                // nor an exception, which callers see differently from an empty list.
                HtmlNode tableNode = pHtmlDoc.DocumentNode.SelectSingleNode(".//table[@id='ctl00_ContentPlaceHolder1_gdvInutilizacao']");
                if (tableNode == null)
                {
                    return varclsReturn;
                }
                List<Document> varDocList = new List<Document>();
                // If the table holds no tr at all, SelectNodes yields null and the foreach throws;
                // the catch below then records that exception on the result instead of a list.
                foreach (HtmlNode rowNode in tableNode.SelectNodes(".//tr"))
                {
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes(".//td");
                    // Header rows built from th cells have no td, so they fall out here; a data
                    // row with fewer than seven td cells throws on the indexes below and ends the
                    // whole parse in the catch.
                    if (tdNodeList == null)
                    {
                        continue;
                    }
                    Document varclsDoc = new Document();
                    varclsDoc.Filial = pclsFilial.CNPJ;
                    varclsDoc.cUF = pclsFilial.Estado;
                    varclsDoc.EmitID = pclsFilial.CNPJ;
                    // The year cell is the only one not trimmed, so any surrounding space the
                    // clearing keeps stays in Ano.
                    varclsDoc.Ano = clsFunction.funcClearSpecialCaracter(tdNodeList[0].InnerText);
                    varclsDoc.Model = clsFunction.funcClearSpecialCaracter(tdNodeList[1].InnerText).Trim();
                    varclsDoc.Serie = clsFunction.funcClearSpecialCaracter(tdNodeList[2].InnerText).Trim();
                    varclsDoc.Protc = clsFunction.funcClearSpecialCaracter(tdNodeList[5].InnerText).Trim();
                    // The row gives only the authorization date/time, so the same text feeds both
                    // the authorization fields and the emission fields below.
                    string varDhAut = clsFunction.funcClearSpecialCaracter(tdNodeList[6].InnerText).Trim();
                    varclsDoc.DtAut = this.funcGetDateFromHtml(varDhAut);
                    varclsDoc.HrAut = this.funcGetTimeFromHtml(varDhAut);
                    varclsDoc.DtEmi = this.funcGetDateFromHtml(varDhAut);
                    varclsDoc.HrEmi = this.funcGetTimeFromHtml(varDhAut);
                    // Mes depends on DtAut having been set first, because it is read back from
                    // that "yyyy.MM.dd" string through funcGetDate.
                    varclsDoc.Mes = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("MM");
                    int varNumIni = clsFunction.funcConvStrToInt(clsFunction.funcClearSpecialCaracter(tdNodeList[3].InnerText).Trim());
                    int varNumFinal = clsFunction.funcConvStrToInt(clsFunction.funcClearSpecialCaracter(tdNodeList[4].InnerText).Trim());
                    // The range is inclusive on both ends: first number 15 and last 17 with series
                    // "1" give three documents, Num "000000015" to "000000017", each with Serie
                    // "001". A last number below the first adds nothing for that row.
                    for (int i = varNumIni; i <= varNumFinal; i++)
                    {
                        // The template is filled once per row, and each number gets its own clone,
                        // so changing Num, Serie or Chave on one document never touches the
                        // others.
                        Document varclsNewDoc = varclsDoc.GetClone();
                        varclsNewDoc.Num = i.ToString().PadLeft(9, '0');
                        varclsNewDoc.Serie = varclsDoc.Serie.PadLeft(3, '0');
                        // The key is computed only after Num and Serie have been padded, because
                        // it is built from the clone's fields; the second argument "1" is passed
                        // unchanged for every voided number.
                        varclsNewDoc.Chave = varclsDFeNumService.funcGetDocKey(varclsNewDoc, "1");
                        varDocList.Add(varclsNewDoc);
                    }
                }
                varclsReturn.AddValue("DocList", varDocList);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Reads the voided-range table with class "table table-striped table-sm". It has no year
        /// column, so cells are 0 model, 1 series, 2 first number, 3 last number, 4 protocol and 5
        /// authorization date/time; expansion then works as in funcGetInutListDFeAnAsync.
        /// </summary>
        public async Task<clsReturn> funcGetInutListDFeSvRsAsync(FilialView pclsFilial, HtmlDocument pHtmlDoc)
        {
            clsReturn varclsReturn = new clsReturn();
            clsDFeNumService varclsDFeNumService = new clsDFeNumService();
            try
            {
                HtmlNode tableNode = pHtmlDoc.DocumentNode.SelectSingleNode(".//table[@class='table table-striped table-sm']");
                if (tableNode == null)
                {
                    return varclsReturn;
                }
                List<Document> varDocList = new List<Document>();
                // Only rows under tbody are visited, so thead rows are never read; a table without
                // tbody rows makes SelectNodes return null and the loop throw into the catch.
                foreach (HtmlNode rowNode in tableNode.SelectNodes(".//tbody/tr"))
                {
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes(".//td");
                    if (tdNodeList == null)
                    {
                        continue;
                    }
                    Document varclsDoc = new Document();
                    varclsDoc.Filial = pclsFilial.CNPJ;
                    varclsDoc.cUF = pclsFilial.Estado;
                    varclsDoc.EmitID = pclsFilial.CNPJ;
                    varclsDoc.Model = clsFunction.funcClearSpecialCaracter(tdNodeList[0].InnerText).Trim();
                    varclsDoc.Serie = clsFunction.funcClearSpecialCaracter(tdNodeList[1].InnerText).Trim();
                    varclsDoc.Protc = clsFunction.funcClearSpecialCaracter(tdNodeList[4].InnerText).Trim();
                    string varDhAut = clsFunction.funcClearSpecialCaracter(tdNodeList[5].InnerText).Trim();
                    varclsDoc.DtAut = this.funcGetDateFromHtml(varDhAut);
                    varclsDoc.HrAut = this.funcGetTimeFromHtml(varDhAut);
                    varclsDoc.DtEmi = this.funcGetDateFromHtml(varDhAut);
                    varclsDoc.HrEmi = this.funcGetTimeFromHtml(varDhAut);
                    // With no year cell, Ano is taken as the two-digit year of the authorization
                    // date, and Mes as its month.
                    varclsDoc.Ano = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("yy");
                    varclsDoc.Mes = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("MM");
                    int varNumIni = clsFunction.funcConvStrToInt(clsFunction.funcClearSpecialCaracter(tdNodeList[2].InnerText).Trim());
                    int varNumFinal = clsFunction.funcConvStrToInt(clsFunction.funcClearSpecialCaracter(tdNodeList[3].InnerText).Trim());
                    for (int i = varNumIni; i <= varNumFinal; i++)
                    {
                        Document varclsNewDoc = varclsDoc.GetClone();
                        varclsNewDoc.Num = i.ToString().PadLeft(9, '0');
                        varclsNewDoc.Serie = varclsDoc.Serie.PadLeft(3, '0');
                        varclsNewDoc.Chave = varclsDFeNumService.funcGetDocKey(varclsNewDoc, "1");
                        varDocList.Add(varclsNewDoc);
                    }
                }
                varclsReturn.AddValue("DocList", varDocList);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Reads the first page of a grid wrapped in a div with class ui-datatable-tablewrapper and
        /// hands each row's cells to funcGetInutListDFeMgItem. That helper uses the same seven-cell
        /// layout as funcGetInutListDFeAnAsync, and its lists are concatenated in row order.
        /// </summary>
        public async Task<clsReturn> funcGetInutListDFeMgMainAsync(FilialView pclsFilial, HtmlDocument pHtmlDoc)
        {
            clsReturn varclsReturn = new clsReturn();
            clsDFeNumService varclsDFeNumService = new clsDFeNumService();
            try
            {
                HtmlNode tableNode = pHtmlDoc.DocumentNode.SelectSingleNode(".//div[@class='ui-datatable-tablewrapper']");
                if (tableNode == null)
                {
                    return varclsReturn;
                }
                List<Document> varDocList = new List<Document>();
                foreach (HtmlNode rowNode in tableNode.SelectNodes(".//tbody/tr"))
                {
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes(".//td");
                    if (tdNodeList == null)
                    {
                        continue;
                    }
                    List<Document> varDocListItem = this.funcGetInutListDFeMgItem(pclsFilial, tdNodeList);
                    varDocList.AddRange(varDocListItem);
                }
                varclsReturn.AddValue("DocList", varDocList);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Reads later pages of that grid from raw response text in which the row markup sits
        /// inside a CDATA section. It finds the block holding rows (marked by "data-ri"), parses it
        /// as HTML, and expands each row through funcGetInutListDFeMgItem. Empty text or a response
        /// without a CDATA block returns a result with no list.
        /// </summary>
        public async Task<clsReturn> funcGetInutListDFeMgPageAsync(FilialView pclsFilial, string pHtmlCode)
        {
            clsReturn varclsReturn = new clsReturn();
            try
            {
                if (clsFunction.IsEmpty(pHtmlCode))
                {
                    return varclsReturn;
                }
                // The pattern uses the single-line option, so a CDATA body spanning several lines
                // still matches.
                Match varMatch = Regex.Match(pHtmlCode, @"\[CDATA\[(.*?)\]\]>", RegexOptions.Singleline);
                if (!varMatch.Success)
                {
                    return varclsReturn;
                }
                HtmlDocument varHtmlDoc = null;
                // Regex.Match stops at the first CDATA block, so later blocks in the same response
                // are never examined. Group 0, the whole match including the "[CDATA[" and "]]>"
                // markers, is tested before group 1. When it holds "data-ri" it is the one parsed,
                // and the markers become stray text that the tr selection below ignores.
                foreach (var item in varMatch.Groups)
                {
                    if (item.ToString().Contains("data-ri"))
                    {
                        varHtmlDoc = this.funcGetHtmlDoc(item.ToString());
                        if (varHtmlDoc is null)
                        {
                            continue;
                        }
                        break;
                    }
                }
                if (varHtmlDoc is null)
                {
                    return varclsReturn;
                }
                List<Document> varDocList = new List<Document>();
                // Rows are searched anywhere in the fragment, since it has no table wrapper of its
                // own; a fragment with no tr throws here and is recorded by the catch.
                foreach (HtmlNode rowNode in varHtmlDoc.DocumentNode.SelectNodes(".//tr"))
                {
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes(".//td");
                    if (tdNodeList == null)
                    {
                        continue;
                    }
                    List<Document> varDocListItem = this.funcGetInutListDFeMgItem(pclsFilial, tdNodeList);
                    varDocList.AddRange(varDocListItem);
                }
                varclsReturn.AddValue("DocList", varDocList);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Like the other expansions, this sets cUF, EmitID and Mes on the template before the
        /// documents are cloned from it.
        /// </summary>
        private List<Document> funcGetInutListDFeMgItem(FilialView pclsFilial, HtmlNodeCollection pNodeList)
        {
            // Builds one template from cells 0 to 6 (year, model, series, first number, last
            // number, protocol, authorization date/time) and clones it once per number in the
            // inclusive range. An inverted range returns an empty list. Fewer than seven cells
            // throws to the caller, whose catch records it.
            clsDFeNumService varclsDFeNumService = new clsDFeNumService();
            List<Document> varDocList = new List<Document>();
            Document varclsDoc = new Document();
            varclsDoc.Filial = pclsFilial.CNPJ;
            varclsDoc.cUF = pclsFilial.Estado;
            varclsDoc.EmitID = pclsFilial.CNPJ;
            varclsDoc.Ano = clsFunction.funcClearSpecialCaracter(pNodeList[0].InnerText);
            varclsDoc.Model = clsFunction.funcClearSpecialCaracter(pNodeList[1].InnerText).Trim();
            varclsDoc.Serie = clsFunction.funcClearSpecialCaracter(pNodeList[2].InnerText).Trim();
            varclsDoc.Protc = clsFunction.funcClearSpecialCaracter(pNodeList[5].InnerText).Trim();
            string varDhAut = clsFunction.funcClearSpecialCaracter(pNodeList[6].InnerText).Trim();
            varclsDoc.DtAut = this.funcGetDateFromHtml(varDhAut);
            varclsDoc.HrAut = this.funcGetTimeFromHtml(varDhAut);
            varclsDoc.DtEmi = this.funcGetDateFromHtml(varDhAut);
            varclsDoc.HrEmi = this.funcGetTimeFromHtml(varDhAut);
            varclsDoc.Mes = clsFunction.funcGetDate(varclsDoc.DtAut).ToString("MM");
            int varNumIni = clsFunction.funcConvStrToInt(clsFunction.funcClearSpecialCaracter(pNodeList[3].InnerText).Trim());
            int varNumFinal = clsFunction.funcConvStrToInt(clsFunction.funcClearSpecialCaracter(pNodeList[4].InnerText).Trim());
            for (int i = varNumIni; i <= varNumFinal; i++)
            {
                Document varclsNewDoc = varclsDoc.GetClone();
                varclsNewDoc.Num = i.ToString().PadLeft(9, '0');
                varclsNewDoc.Serie = varclsDoc.Serie.PadLeft(3, '0');
                varclsNewDoc.Chave = varclsDFeNumService.funcGetDocKey(varclsNewDoc, "1");
                varDocList.Add(varclsNewDoc);
            }
            return varDocList;
        }

        #endregion

        #region EVENTOS

        #region CTe

        /// <summary>
        /// Reads the event table of a CTe page into Event objects for the key pDocKey. A row is
        /// kept only when its first cell's description maps to a known event code. pclsFilial is
        /// not read here.
        /// </summary>
        public async Task<clsReturn> funcGetCTeEventListAsync(FilialView pclsFilial, string pDocKey, HtmlDocument pHtmlDoc)
        {
            clsReturn varclsReturn = new clsReturn();
            List<Event> varEvtList = new List<Event>();
            try
            {
                if (pHtmlDoc is null)
                {
                    return varclsReturn;
                }
                string varDocName = clsFunction.funcGetDocTypeFromKey(pDocKey, true);
                // The table is looked up first by id tbSituacao and then by class tabCTe, so
                // either page layout is accepted.
                HtmlNode tableNode = pHtmlDoc.GetElementbyId("tbSituacao");
                if (tableNode is null)
                {
                    tableNode = pHtmlDoc.DocumentNode.SelectSingleNode(".//table[@class='tabCTe']");
                }
                if (tableNode is null)
                {
                    return varclsReturn;
                }
                // HtmlAgilityPack keeps rows where the markup puts them, so rows directly under
                // the table are tried when there is no tbody.
                HtmlNodeCollection rowNodeList = tableNode.SelectNodes("./tbody/tr");
                if (rowNodeList is null)
                {
                    rowNodeList = tableNode.SelectNodes("./tr");
                }
                if (rowNodeList is null)
                {
                    return varclsReturn;
                }
                foreach (HtmlNode rowNode in rowNodeList)
                {
                    Event varclsEvent;
                    string varOuterHtml = rowNode.OuterHtml;
                    // The header row is recognised by its "Data da Autorização" caption and
                    // skipped before any cell is read.
                    if (varOuterHtml is null || varOuterHtml.Contains("Data da Autorização"))
                    {
                        continue;
                    }
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes("./td");
                    if (tdNodeList is null || tdNodeList.Count <= 0)
                    {
                        continue;
                    }
                    varclsEvent = new Event()
                    {
                        Chave = pDocKey
                    };
                    // When the row embeds a detail div, funcGetDFeEvtDetail fills the event from
                    // its label/span pairs first. The cell reads below then overwrite tpEvento,
                    // xEvento, Protc and all four date/time fields, so the detail block
                    // contributes only nSeqEvento, cStat, xMotivo, Cnpj, cOrgao, xJust and xObs.
                    HtmlNode varHtmlNode = rowNode.SelectSingleNode(".//div");
                    if (varHtmlNode != null)
                    {
                        varclsEvent = this.funcGetDFeEvtDetail(varclsEvent, pDocKey, varHtmlNode);
                    }
                    // The description is the first anchor's text in cell 0, or the whole cell text
                    // if it has no anchor. Line breaks and double spaces are collapsed before the
                    // lookup.
                    string varEvtDesc = this.funcGetInnerText(tdNodeList[0], ".//a");
                    varEvtDesc = clsFunction.funcClearBreakLine(varEvtDesc);
                    varEvtDesc = clsFunction.funcClearDoubleSpace(varEvtDesc).Trim();
                    // The code always comes from the description table, even when the detail block
                    // supplied one. A description with no match leaves tpEvento empty and drops
                    // the row.
                    varclsEvent.tpEvento = this.funcGetEvtCode(varEvtDesc);
                    if (clsFunction.IsEmpty(varclsEvent.tpEvento))
                    {
                        continue;
                    }
                    varclsEvent.xEvento = varEvtDesc;
                    // Protocol comes from the anchor in cell 1, or from the whole cell. It is
                    // cleared of special characters and spaces, then cut with funcSubString at 15
                    // characters.
                    varclsEvent.Protc = this.funcGetInnerText(tdNodeList[1], ".//a");
                    varclsEvent.Protc = this.funcClearContent(varclsEvent.Protc);
                    varclsEvent.Protc = clsFunction.funcSubString(varclsEvent.Protc, 15);
                    // Cell 2 holds one date/time text that sets both authorization and emission
                    // values through chained assignment.
                    varclsEvent.DtAut = varclsEvent.DtEmi = this.funcGetDateFromHtml(tdNodeList[2].InnerText);
                    varclsEvent.HrAut = varclsEvent.HrEmi = this.funcGetTimeFromHtml(tdNodeList[2].InnerText);
                    // These defaults apply only when no detail block ran or it left the field
                    // empty, so sequence "1", status "100" and the generic message fill rows
                    // without detail.
                    if (string.IsNullOrEmpty(varclsEvent.nSeqEvento))
                    {
                        varclsEvent.nSeqEvento = "1";
                    }
                    if (string.IsNullOrEmpty(varclsEvent.cStat))
                    {
                        varclsEvent.cStat = "100";
                    }
                    if (string.IsNullOrEmpty(varclsEvent.xMotivo))
                    {
                        varclsEvent.xMotivo = "Evento registrado e vinculado ao " + varDocName;
                    }
                    if (varclsEvent is null)
                    {
                        continue;
                    }
                    // When an earlier row already has the same tpEvento and nSeqEvento, the
                    // sequence is raised by one. The check runs once, so two cancellation rows
                    // with sequence "1" become "1" and "2", and a third such row also becomes "2".
                    if (varEvtList.Any(r => clsFunction.IsEqual(r.tpEvento, varclsEvent.tpEvento) && clsFunction.IsEqual(r.nSeqEvento, varclsEvent.nSeqEvento)))
                    {
                        varclsEvent.nSeqEvento = (clsFunction.funcConvStrToInt(varclsEvent.nSeqEvento) + 1).ToString();
                    }
                    varEvtList.Add(varclsEvent);
                }
                varclsReturn.AddValue("EvtList", varEvtList);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        #endregion

        #region NFe

        /// <summary>
        /// Reads the event table of an NFe page into Event objects for pDocKey, skipping rows whose
        /// description has no known code. For export registration events (790700) it also reads
        /// each item table nested in cell 1 into Event790700 records. Both lists are returned even
        /// when one is empty.
        /// </summary>
        public async Task<clsReturn> funcGetNFeEventListAsync(FilialView pclsFilial, string pDocKey, HtmlDocument pHtmlDoc)
        {
            clsReturn varclsReturn = new clsReturn();
            List<Event> varEvtList = new List<Event>();
            List<Event790700> varEvt790700List = new List<Event790700>();
            try
            {
                if (pHtmlDoc is null)
                {
                    return varclsReturn;
                }
                string varDocName = clsFunction.funcGetDocTypeFromKey(pDocKey, true);

                // Tables are looked for under div#NFe/fieldset first and by class tabNFe second.
                // The first table whose markup mentions "Evento" is taken as the event table.
                HtmlNodeCollection tableNodeList = pHtmlDoc.DocumentNode.SelectNodes(".//div[@id='NFe']/fieldset/table");
                if (tableNodeList is null)
                {
                    tableNodeList = pHtmlDoc.DocumentNode.SelectNodes(".//table[@class='tabNFe']");
                }
                if (tableNodeList is null)
                {
                    return varclsReturn;
                }
                HtmlNode tableNode = null;
                foreach (HtmlNode item in tableNodeList)
                {
                    if (item.InnerHtml.Contains("Evento"))
                    {
                        tableNode = item;
                        break;
                    }
                }
                if (tableNode is null)
                {
                    return varclsReturn;
                }
                HtmlNodeCollection rowNodeList = tableNode.SelectNodes("./tbody/tr");
                if (rowNodeList is null)
                {
                    rowNodeList = tableNode.SelectNodes("./tr");
                }
                if (rowNodeList is null)
                {
                    return varclsReturn;
                }
                foreach (HtmlNode rowNode in rowNodeList)
                {
                    Event varclsEvent;
                    string varOuterHtml = rowNode.OuterHtml;
                    // Caption rows containing "Eventos da" are skipped; the true argument is
                    // passed to clsFunction.Contains unchanged.
                    if (varOuterHtml is null || clsFunction.Contains(varOuterHtml, "Eventos da", true))
                    {
                        continue;
                    }
                    // Only the row's td elements are taken, so the indexes 0, 1 and 2 below refer
                    // to cells in markup order regardless of whitespace between them.
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes("./td");
                    if (tdNodeList is null)
                    {
                        continue;
                    }
                    varclsEvent = new Event()
                    {
                        Chave = pDocKey
                    };
                    // Only a div with class GeralXslt counts as a detail block here. As in the CTe
                    // reader, cell values read afterwards overwrite the code, description,
                    // protocol and dates it set.
                    HtmlNode varHtmlNode = rowNode.SelectSingleNode(".//div[@class='GeralXslt']");
                    if (varHtmlNode != null)
                    {
                        varclsEvent = this.funcGetDFeEvtDetail(varclsEvent, pDocKey, varHtmlNode);
                    }
                    // The description comes from the first div in cell 0, or the whole cell when
                    // it has none.
                    string varEvtDesc = this.funcGetInnerText(tdNodeList[0], ".//div");
                    varEvtDesc = clsFunction.funcClearBreakLine(varEvtDesc);
                    varEvtDesc = clsFunction.funcClearDoubleSpace(varEvtDesc).Trim();
                    varclsEvent.tpEvento = this.funcGetEvtCode(varEvtDesc);
                    if (clsFunction.IsEmpty(varclsEvent.tpEvento))
                    {
                        continue;
                    }
                    varclsEvent.xEvento = varEvtDesc;
                    varclsEvent.Protc = this.funcGetInnerText(tdNodeList[1], ".//a");
                    varclsEvent.Protc = this.funcClearContent(varclsEvent.Protc);
                    varclsEvent.Protc = clsFunction.funcSubString(varclsEvent.Protc, 15);
                    varclsEvent.DtAut = varclsEvent.DtEmi = this.funcGetDateFromHtml(tdNodeList[2].InnerText);
                    varclsEvent.HrAut = varclsEvent.HrEmi = this.funcGetTimeFromHtml(tdNodeList[2].InnerText);
                    if (clsFunction.IsEmpty(varclsEvent.nSeqEvento))
                    {
                        varclsEvent.nSeqEvento = "1";
                    }
                    if (clsFunction.IsEmpty(varclsEvent.cStat))
                    {
                        varclsEvent.cStat = "100";
                    }
                    if (clsFunction.IsEmpty(varclsEvent.xMotivo))
                    {
                        varclsEvent.xMotivo = "Evento registrado e vinculado ao " + varDocName;
                    }
                    if (varclsEvent is null)
                    {
                        continue;
                    }
                    if (varEvtList.Any(r => clsFunction.IsEqual(r.tpEvento, varclsEvent.tpEvento) && clsFunction.IsEqual(r.nSeqEvento, varclsEvent.nSeqEvento)))
                    {
                        varclsEvent.nSeqEvento = (clsFunction.funcConvStrToInt(varclsEvent.nSeqEvento) + 1).ToString();
                    }
                    // Export items are read after the sequence number may have been raised, so
                    // each Event790700 carries the same nSeqEvento as the Event it belongs to.
                    if (clsFunction.IsEqual(varclsEvent.tpEvento, "790700"))
                    {
                        try
                        {
                            HtmlNode varHtmlNode790700 = tdNodeList[1];
                            // Items are expected in the third fieldset of cell 1, one table per
                            // item. A missing fieldset or table throws, which the inner catch
                            // records while the parent event is still added below.
                            HtmlNodeCollection varTableNodeList = varHtmlNode790700.SelectNodes(".//fieldset")[2].SelectNodes(".//table");
                            foreach (HtmlNode item in varTableNodeList)
                            {
                                Event790700 varcls790700 = new Event790700()
                                {
                                    Chave = varclsEvent.Chave,
                                    tpEvento = varclsEvent.tpEvento,
                                    nSeqEvento = varclsEvent.nSeqEvento
                                };
                                // Each item table has two rows. Row 0 holds item number, export
                                // item number, export document number and quantity; row 1 holds
                                // shipment date, registration date and the change reason. A table
                                // missing any of the first three values is skipped without adding
                                // a record.
                                varcls790700.nItem = this.funcGetExportTableColumn(item, 0, 0);
                                if (clsFunction.IsEmpty(varcls790700.nItem))
                                {
                                    continue;
                                }
                                varcls790700.nItemDue = this.funcGetExportTableColumn(item, 0, 1);
                                if (clsFunction.IsEmpty(varcls790700.nItemDue))
                                {
                                    continue;
                                }
                                varcls790700.nDue = this.funcGetExportTableColumn(item, 0, 2);
                                if (clsFunction.IsEmpty(varcls790700.nDue))
                                {
                                    continue;
                                }
                                // The quantity's decimal point is swapped for a comma, so "12.5"
                                // is stored as "12,5"; a missing span leaves it null.
                                varcls790700.qItem = this.funcGetExportTableColumn(item, 0, 3)?.Replace(".", ",");
                                // Only the part of the reason text before its first hyphen is
                                // kept, through funcGetFirstNumberOnString.
                                varcls790700.motAlteracao = this.funcGetFirstNumberOnString(this.funcGetExportTableColumn(item, 1, 2));
                                string varEmbarqueDate = this.funcGetExportTableColumn(item, 1, 0);
                                string varAverbacaoDate = this.funcGetExportTableColumn(item, 1, 1);
                                // Export dates arrive in ISO form, so "2024-03-25T14:30:00" gives
                                // dtEmbarque "2024.03.25" and hrEmbarque "14:30:00".
                                varcls790700.dtEmbarque = this.funcGetExportDateFromHtml(varEmbarqueDate);
                                varcls790700.hrEmbarque = this.funcGetExportTimeFromHtml(varEmbarqueDate);
                                varcls790700.dtAverbacao = this.funcGetExportDateFromHtml(varAverbacaoDate);
                                varcls790700.hrAverbacao = this.funcGetExportTimeFromHtml(varAverbacaoDate);
                                varEvt790700List.Add(varcls790700);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Recording the exception here keeps one bad export block from
                            // stopping the other rows, but the result then carries both the lists
                            // and an exception.
                            varclsReturn.AddException(ex);
                        }
                    }
                    varEvtList.Add(varclsEvent);
                }
                varclsReturn.AddValue("EvtList", varEvtList);
                varclsReturn.AddValue("Evt790700List", varEvt790700List);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        /// <summary>
        /// Returns the text before the first hyphen, passed through clsFunction.funcClear, so "3 -
        /// other reason" keeps "3 " before clearing. Text with no hyphen, and null or empty text,
        /// are returned unchanged.
        /// </summary>
        private string funcGetFirstNumberOnString(string varStrToSearch)
        {
            if (string.IsNullOrEmpty(varStrToSearch))
            {
                return varStrToSearch;
            }
            int varIndexOfHyphen = varStrToSearch.IndexOf('-');
            if (varIndexOfHyphen == -1)
            {
                return varStrToSearch;
            }
            return clsFunction.funcClear(varStrToSearch.Substring(0, varIndexOfHyphen));
        }

        /// <summary>
        /// Returns the inner text of the first span inside cell pColumn of row pRow, both
        /// zero-based. A missing row or cell, or any other failure, gives null, and so does a cell
        /// with no span, so callers only need an emptiness check.
        /// </summary>
        private string funcGetExportTableColumn(HtmlNode pTable, int pRow, int pColumn)
        {
            try
            {
                HtmlNode varRowNode = pTable.SelectNodes(".//tr")[pRow];
                HtmlNodeCollection varColNodeList = varRowNode.SelectNodes(".//td");
                HtmlNode varColNode = varColNodeList[pColumn];
                HtmlNode varSpan = varColNode.SelectSingleNode(".//span");
                return varSpan?.InnerText;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the part after 'T' in an ISO date/time, so "2024-03-25T14:30:00" gives "14:30:00".
        /// Any offset after the time stays attached. Text with no 'T' makes index 1 throw, and the
        /// positional parser funcGetTimeFromHtml is used instead.
        /// </summary>
        private string funcGetExportTimeFromHtml(string pDateTime)
        {
            if (clsFunction.IsEmpty(pDateTime))
            {
                return null;
            }
            try
            {
                return pDateTime?.Split('T')[1];
            }
            catch (Exception)
            {
                return this.funcGetTimeFromHtml(pDateTime);
            }
        }

        /// <summary>
        /// Takes the part before 'T' and turns hyphens into dots, matching the "yyyy.MM.dd" form
        /// used elsewhere. Without a 'T', element 0 is the whole text, so only the hyphen
        /// replacement is applied and the catch fallback is not reached by that case.
        /// </summary>
        private string funcGetExportDateFromHtml(string pDateTime)
        {
            if (clsFunction.IsEmpty(pDateTime))
            {
                return null;
            }
            try
            {
                return pDateTime?.Split('T')[0].Replace("-", ".");
            }
            catch (Exception)
            {
                return this.funcGetDateFromHtml(pDateTime);
            }
        }

        #endregion

        #region NFCe

        /// <summary>
        /// Reads the event table of an NFCe page, the first "table table-hover" whose markup
        /// mentions "Protocolo". Rows use the same cell layout as the NFe reader, but no detail
        /// block is parsed. Unlike the CTe and NFe readers, rows whose description has no code are
        /// still added, with an empty tpEvento.
        /// </summary>
        public async Task<clsReturn> funcGetNFCeMgEventListAsync(FilialView pclsFilial, string pDocKey, HtmlDocument pHtmlDoc)
        {
            clsReturn varclsReturn = new clsReturn();
            List<Event> varEvtList = new List<Event>();
            try
            {
                if (pHtmlDoc is null)
                {
                    return varclsReturn;
                }
                string varDocName = clsFunction.funcGetDocTypeFromKey(pDocKey, true);

                HtmlNodeCollection tableNodeList = pHtmlDoc.DocumentNode.SelectNodes(".//table[@class='table table-hover']");
                if (tableNodeList is null)
                {
                    return varclsReturn;
                }
                HtmlNode tableNode = null;
                foreach (HtmlNode item in tableNodeList)
                {
                    if (item.InnerHtml.Contains("Protocolo"))
                    {
                        tableNode = item;
                        break;
                    }
                }
                if (tableNode is null)
                {
                    return varclsReturn;
                }
                HtmlNode tbody = tableNode.SelectSingleNode(".//tbody");
                if (tbody is null)
                {
                    return varclsReturn;
                }
                // Iterating ChildNodes also visits the whitespace text nodes between rows; they
                // contain no td and are skipped by the check below.
                foreach (HtmlNode rowNode in tbody.ChildNodes)
                {
                    Event varclsEvent;
                    if (rowNode.OuterHtml is null)
                    {
                        continue;
                    }
                    HtmlNodeCollection tdNodeList = rowNode.SelectNodes(".//td");
                    if (tdNodeList is null)
                    {
                        continue;
                    }
                    varclsEvent = new Event()
                    {
                        Chave = pDocKey
                    };
                    string varEvtDesc = this.funcGetInnerText(tdNodeList[0], ".//div");
                    varEvtDesc = clsFunction.funcClearBreakLine(varEvtDesc);
                    varEvtDesc = clsFunction.funcClearDoubleSpace(varEvtDesc).Trim();
                    varclsEvent.tpEvento = this.funcGetEvtCode(varEvtDesc);
                    varclsEvent.xEvento = varEvtDesc;
                    varclsEvent.Protc = this.funcGetInnerText(tdNodeList[1], ".//a");
                    varclsEvent.Protc = this.funcClearContent(varclsEvent.Protc);
                    varclsEvent.Protc = clsFunction.funcSubString(varclsEvent.Protc, 15);
                    varclsEvent.DtAut = varclsEvent.DtEmi = this.funcGetDateFromHtml(tdNodeList[2].InnerText);
                    varclsEvent.HrAut = varclsEvent.HrEmi = this.funcGetTimeFromHtml(tdNodeList[2].InnerText);
                    if (string.IsNullOrEmpty(varclsEvent.nSeqEvento))
                    {
                        varclsEvent.nSeqEvento = "1";
                    }
                    if (string.IsNullOrEmpty(varclsEvent.cStat))
                    {
                        varclsEvent.cStat = "100";
                    }
                    if (string.IsNullOrEmpty(varclsEvent.xMotivo))
                    {
                        varclsEvent.xMotivo = "Evento registrado e vinculado ao " + varDocName;
                    }
                    if (varclsEvent is null)
                    {
                        continue;
                    }
                    // Duplicate handling matches the other readers: one bump of the sequence when
                    // tpEvento and nSeqEvento both repeat an earlier event.
                    if (varEvtList.Any(r => clsFunction.IsEqual(r.tpEvento, varclsEvent.tpEvento) && clsFunction.IsEqual(r.nSeqEvento, varclsEvent.nSeqEvento)))
                    {
                        varclsEvent.nSeqEvento = (clsFunction.funcConvStrToInt(varclsEvent.nSeqEvento) + 1).ToString();
                    }
                    varEvtList.Add(varclsEvent);
                }
                varclsReturn.AddValue("EvtList", varEvtList);
            }
            catch (Exception ex)
            {
                varclsReturn.AddException(ex);
            }
            return varclsReturn;
        }

        #endregion

        #region MDFe

        /// <summary>
        /// Returns the text of the first descendant matching pTag, or the whole node's text when
        /// none matches, so a cell without the expected wrapper still yields its content.
        /// </summary>
        private string funcGetInnerText(HtmlNode pHtmlNode, string pTag)
        {
            HtmlNode varHtmlNode = pHtmlNode.SelectSingleNode(".//" + pTag);
            if (varHtmlNode is null)
            {
                return pHtmlNode.InnerText;
            }
            return varHtmlNode.InnerText;
        }

        /// <summary>
        /// Fills pclsEvent in place from the label/span pairs of an event detail block and returns
        /// the same object. Missing labels leave empty strings, and the final defaults then fill
        /// sequence, status and message.
        /// </summary>
        private Event funcGetDFeEvtDetail(Event pclsEvent, string pDocKey, HtmlNode pHtmlNode)
        {
            string varInnerHtml = pHtmlNode.InnerHtml;
            // The inner HTML is passed through funcGetValue with an empty default before any
            // IndexOf search runs on it.
            varInnerHtml = clsFunction.funcGetValue(varInnerHtml, "");
            string varDocName = clsFunction.funcGetDocTypeFromKey(pDocKey, true);

            pclsEvent.Chave = pDocKey;
            pclsEvent.tpEvento = this.funcGetValueBaseLabel(varInnerHtml, "Tipo de Evento");
            // Only the first six characters of the event type text are kept as the code, so
            // "110111 - Cancelamento" gives "110111".
            pclsEvent.tpEvento = clsFunction.funcSubString(pclsEvent.tpEvento, 0, 6);
            pclsEvent.nSeqEvento = this.funcGetValueBaseLabel(varInnerHtml, "Sequencial do Evento");
            pclsEvent.xEvento = this.funcGetValueBaseLabel(varInnerHtml, "Descrição do Evento");
            pclsEvent.Protc = this.funcGetValueBaseLabel(varInnerHtml, "Protocolo");
            pclsEvent.Cnpj = this.funcGetValueBaseLabel(varInnerHtml, "Autor Evento (CNPJ / CPF)");
            pclsEvent.Cnpj = clsFunction.SemFormat(pclsEvent.Cnpj);
            string varDhEvento = this.funcGetValueBaseLabel(varInnerHtml, "Data Evento");
            pclsEvent.DtEmi = this.funcGetDateFromHtml(varDhEvento);
            pclsEvent.HrEmi = this.funcGetTimeFromHtml(varDhEvento);
            string varDhAut = this.funcGetValueBaseLabel(varInnerHtml, "Data/Hora Autorização");
            pclsEvent.DtAut = this.funcGetDateFromHtml(varDhAut);
            pclsEvent.HrAut = this.funcGetTimeFromHtml(varDhAut);
            string varMsgAut = this.funcGetValueBaseLabel(varInnerHtml, "Mensagem de Autorização");
            // The authorization message is split by position: "135 - Evento registrado" gives
            // cStat "135" from the first three characters and xMotivo "Evento registrado" from
            // index 5 on.
            pclsEvent.cStat = clsFunction.funcSubString(varMsgAut, 0, 3).Trim();
            pclsEvent.xMotivo = clsFunction.funcSubString(varMsgAut, 5, 9999).Trim();
            pclsEvent.cOrgao = this.funcGetValueBaseLabel(varInnerHtml, "Orgão Recepção do Evento");
            // Only the first two characters of the receiving body text are kept as cOrgao.
            pclsEvent.cOrgao = clsFunction.funcSubString(pclsEvent.cOrgao, 0, 2);
            pclsEvent.xJust = this.funcGetValueBaseLabel(varInnerHtml, "Justificativa");
            pclsEvent.xObs = this.funcGetValueBaseLabel(varInnerHtml, "Observacao");
            // The defaults only fill gaps, so a status or message read from the page is never
            // replaced.
            if (string.IsNullOrEmpty(pclsEvent.nSeqEvento))
            {
                pclsEvent.nSeqEvento = "1";
            }
            if (string.IsNullOrEmpty(pclsEvent.cStat))
            {
                pclsEvent.cStat = "100";
            }
            if (string.IsNullOrEmpty(pclsEvent.xMotivo))
            {
                pclsEvent.xMotivo = "Evento registrado e vinculado a " + varDocName;
            }
            return pclsEvent;
        }

        #endregion

        #endregion

        /// <summary>
        /// Reads an event code, description and document key from CTe event markup. It uses the
        /// first anchor's text up to and from "(Cód.:", and then finds the key right after the code
        /// followed by ",'CTe" in the raw HTML. At each step where a marker is missing, the event
        /// is returned with only the fields set so far.
        /// </summary>
        private Event funcGetCTeEvtData(Event pclsEvent, string pInnerHtml)
        {
            HtmlDocument varHtmlDoc = new HtmlDocument();
            varHtmlDoc.LoadHtml(pInnerHtml);
            if (varHtmlDoc is null)
            {
                return pclsEvent;
            }
            HtmlNode varAnchorNode = varHtmlDoc.DocumentNode.SelectSingleNode("//a");
            if (varAnchorNode is null)
            {
                return pclsEvent;
            }
            string varOnClickText = varAnchorNode.InnerText;
            if (string.IsNullOrEmpty(varOnClickText))
            {
                return pclsEvent;
            }
            // Everything from "(Cód.:" on is cleared into the code, and everything before it
            // becomes the description. "Cancelamento (Cód.: 110111)" thus gives a code built from
            // the cleared tail and the description "Cancelamento".
            int varPos = varOnClickText.IndexOf("(Cód.:");
            if (varPos < 0)
            {
                return pclsEvent;
            }
            pclsEvent.tpEvento = clsFunction.funcSubString(varOnClickText, varPos, 9999);
            pclsEvent.tpEvento = this.funcClearContent(pclsEvent.tpEvento);
            // The "Cod" text that survives clearing is removed so only the code digits remain.
            pclsEvent.tpEvento = pclsEvent.tpEvento.Replace("Cod", "").Trim();
            pclsEvent.xEvento = clsFunction.funcSubString(varOnClickText, varPos - 1).Trim();
            // The key is searched for in pInnerHtml, not in the anchor text, as the code followed
            // by ",'CTe"; a key only counts when it comes right after its own event code.
            string varChaveBaseStr = pclsEvent.tpEvento + ",'CTe";
            varPos = pInnerHtml.IndexOf(varChaveBaseStr);
            if (varPos < 0)
            {
                return pclsEvent;
            }
            varPos += varChaveBaseStr.Length;
            // The next 44 characters, the length of an access key, are taken; fewer than 44
            // remaining characters throws to the caller.
            pclsEvent.Chave = pInnerHtml.Substring(varPos, 44);
            return pclsEvent;
        }

        /// <summary>
        /// Finds a value in a header/value table pair. It locates pLabel inside a th (or after any
        /// '&gt;'), cuts out the surrounding table, and then takes the cell of the next row at the
        /// label's position. Any failure or missing piece returns an empty string.
        /// </summary>
        private string funcGetValueBaseHeader(string pHtmlCode, string pLabel)
        {
            string varValue = string.Empty;
            try
            {
                // The three searches go from most to least specific: a bare th, a th with colspan
                // 2, and finally any element whose text starts with the label.
                int varLabelIndex = pHtmlCode.IndexOf("<th>" + pLabel);
                if (varLabelIndex < 0)
                {
                    varLabelIndex = pHtmlCode.IndexOf("<th colspan=\"2\">" + pLabel);
                }
                if(varLabelIndex < 0)
                {
                    varLabelIndex = pHtmlCode.IndexOf(">" + pLabel);
                }
                if (varLabelIndex < 0)
                {
                    return string.Empty;
                }
                string varStrPrevLabel = clsFunction.funcSubString(pHtmlCode, 0, varLabelIndex);
                if (string.IsNullOrEmpty(varStrPrevLabel))
                {
                    return string.Empty;
                }
                // The enclosing table is taken from the last "<table" before the label to the
                // first "</table>" after that point. A nested table closing earlier would end the
                // cut there.
                int varPrevIndex = varStrPrevLabel.LastIndexOf("<table");
                if (varPrevIndex < 0)
                {
                    return string.Empty;
                }
                int varNextIndex = pHtmlCode.IndexOf("</table>", varPrevIndex);
                if (varNextIndex < 0)
                {
                    return string.Empty;
                }
                varNextIndex += "</table>".Length;
                string varStrHtml = pHtmlCode.Substring(varPrevIndex, varNextIndex - varPrevIndex);
                if (string.IsNullOrEmpty(varStrHtml))
                {
                    return string.Empty;
                }
                HtmlDocument varHtmlDoc = new HtmlDocument();
                varHtmlDoc.LoadHtml(varStrHtml);
                HtmlNodeCollection varNodeList = varHtmlDoc.DocumentNode.SelectNodes("//tr");
                if(varNodeList == null)
                {
                    return string.Empty;
                }
                if (varNodeList.Count == 0)
                {
                    return string.Empty;
                }
                // Rows are scanned until a header row holding the label is followed by a value row
                // that yields a cell. A header match whose next row has no td, or whose index
                // fails, lets the scan go on to later rows.
                bool varFound = false;
                int varNL = -1;
                while (!varFound)
                {
                    varNL++;
                    if(varNL >= varNodeList.Count)
                    {
                        varFound = true;
                        break;
                    }
                    HtmlNode varNodeLabel = varNodeList[varNL];
                    string varOuterHtmlLabel = clsFunction.funcGetValue(varNodeLabel.InnerHtml, "");
                    if (varOuterHtmlLabel.Contains("<th"))
                    {
                        int varIndexLabel = 0;
                        bool varEncontrouIndex = false;
                        // varIndexLabel counts the non-empty child nodes up to and including the
                        // label cell. That count is then used directly as an index into the next
                        // row's ChildNodes, which also contain whitespace text nodes.
                        foreach (HtmlNode item in varNodeLabel.ChildNodes)
                        {
                            if (!string.IsNullOrEmpty(this.funcClearContent(item.OuterHtml)))
                            {
                                varIndexLabel++;
                                if (clsFunction.funcGetValue(item.InnerText, "").StartsWith(pLabel))
                                {
                                    varEncontrouIndex = true;
                                    break;
                                }
                            }
                        }
                        if (varEncontrouIndex)
                        {
                            if (varNL + 1 >= varNodeList.Count)
                            {
                                varFound = true;
                                break;
                            }
                            HtmlNode varNodeValue = varNodeList[varNL + 1];
                            string varOuterHtmlValue = clsFunction.funcGetValue(varNodeValue.InnerHtml, "");
                            if (varOuterHtmlValue.Contains("<td"))
                            {
                                try
                                {
                                    // An index past the end throws and is swallowed by the empty
                                    // catch, so the scan simply moves on to the next row.
                                    HtmlNode varChildNode = varNodeValue.ChildNodes[varIndexLabel];
                                    if(varChildNode is null)
                                    {
                                        break;
                                    }
                                    varValue = clsFunction.funcGetValue(varChildNode.InnerText, "");
                                    varFound = true;
                                    break;
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                varValue = string.Empty;
            }
            return varValue;
        }

        /// <summary>
        /// Returns the text of the first span after "&lt;label&gt;" plus pLabel, with the span tags
        /// and line breaks removed and the text trimmed. For example,
        /// "&lt;label&gt;Protocolo&lt;/label&gt;&lt;span&gt;135240000012345&lt;/span&gt;" gives
        /// "135240000012345". The match is by prefix, so the first label beginning with pLabel
        /// wins. A missing label or span gives an empty string.
        /// </summary>
        private string funcGetValueBaseLabel(string pHtmlCode, string pLabel)
        {
            string varValue = string.Empty;
            try
            {
                int varLabelIndex = pHtmlCode.IndexOf("<label>" + pLabel);
                if (varLabelIndex < 0)
                {
                    return string.Empty;
                }
                // The span is searched for from the label's position onward, so a value that
                // belongs to an earlier label is never taken.
                int varSpanEntryIndex = pHtmlCode.IndexOf("<span>", varLabelIndex);
                if(varSpanEntryIndex < 0)
                {
                    return string.Empty;
                }
                int varSpanEndIndex = pHtmlCode.IndexOf("</span>", varSpanEntryIndex);
                if (varSpanEndIndex < 0)
                {
                    return string.Empty;
                }
                varValue = pHtmlCode.Substring(varSpanEntryIndex, varSpanEndIndex - varSpanEntryIndex);
                varValue = varValue.Replace("<span>", "");
                varValue = varValue.Replace("</span>", "");
                varValue = clsFunction.funcClearBreakLine(varValue);
                varValue = varValue.Trim();
            }
            catch (Exception)
            {
                varValue = string.Empty;
            }
            return varValue;
        }

        /// <summary>
        /// Builds "yyyy.MM.dd" by position from the cleared text, reading day at 0, month at 2 and
        /// year at 4. If clearing leaves "25032024143015", the result is "2024.03.25". Empty text
        /// gives an empty string.
        /// </summary>
        private string funcGetDateFromHtml(string pInnerText)
        {
            string varDateTime = funcClearContent(pInnerText);
            // Every "as" substring is removed after clearing and before positions are counted, so
            // any letters between the date and the time do not shift the time digits.
            varDateTime = varDateTime.Replace("as", "");
            if (clsFunction.IsEmpty(varDateTime))
            {
                return string.Empty;
            }
            string varDate = string.Empty;
            varDate = clsFunction.funcSubString(varDateTime, 0, 2);
            varDate = clsFunction.funcSubString(varDateTime, 2, 2) + "." + varDate;
            varDate = clsFunction.funcSubString(varDateTime, 4, 4) + "." + varDate;
            return varDate;
        }

        /// <summary>
        /// Builds "HH:mm:ss" from positions 8, 10 and 12 of the same cleared text, so
        /// "25032024143015" gives "14:30:15".
        /// </summary>
        private string funcGetTimeFromHtml(string pInnerText)
        {
            string varDateTime = funcClearContent(pInnerText);
            varDateTime = varDateTime.Replace("as", "");
            if (clsFunction.IsEmpty(varDateTime))
            {
                return string.Empty;
            }
            string varTime = string.Empty;
            varTime = clsFunction.funcSubString(varDateTime, 8, 2) + ":";
            varTime = varTime + clsFunction.funcSubString(varDateTime, 10, 2) + ":";
            varTime = varTime + clsFunction.funcSubString(varDateTime, 12, 2);
            // When the seconds slice comes back empty, for example from "250320241430", the text
            // ends in ':' and "00" is appended, giving "14:30:00".
            if (varTime.EndsWith(":"))
            {
                varTime = varTime + "00";
            }
            return varTime;
        }

        /// <summary>
        /// Clears special characters, removes every space and strips span tags. Protocols and
        /// date/time texts are compared and sliced in this compact form.
        /// </summary>
        private string funcClearContent(string pContent)
        {
            return clsFunction.funcClearAllSpaces(clsFunction.funcClearSpecialCaracter(pContent)).Replace("<span>", "").Replace("</span>", "").Trim();
        }

        /// <summary>
        /// Maps a scraped event description to its six-digit code by normalising it the same way
        /// the table names were normalised. It returns the value of the first table entry whose
        /// name contains the description, or an empty string when none does.
        /// </summary>
        private string funcGetEvtCode(string pEvtDesc)
        {
            // The description is cut at its first '(' only when that is not the first character,
            // so a trailing code in parentheses does not take part in the match.
            int varPos = pEvtDesc.IndexOf("(");
            if (varPos > 0)
            {
                pEvtDesc = clsFunction.funcSubString(pEvtDesc, varPos);
            }
            string varEvtDesc = clsFunction.funcClearSpecialCaracter(pEvtDesc);
            varEvtDesc = clsFunction.funcClearBreakLine(varEvtDesc).ToUpper();
            // The table is built on first use and kept in the static field for all later calls.
            if (_EvtDescList == null)
            {
                _EvtDescList = this.funcGetEvtList();
            }
            // The table name has to contain the scraped text, so a short description matches a
            // longer entry, and list order decides: "Correcao" resolves to "Carta de Correcao"
            // with 110110. Where names repeat, only the first entry's value can ever be returned.
            // An empty description matches the first entry, since every string contains the empty
            // string.
            clsObjectType varObj = _EvtDescList.FirstOrDefault(r => r.Name.Contains(varEvtDesc));
            if (varObj == null)
            {
                return string.Empty;
            }
            return varObj.Value;
        }

        /// <summary>
        /// Builds the description-to-code table that funcGetEvtCode searches in order. Entries
        /// earlier in the list take precedence over later ones whose names also contain the same
        /// text.
        /// </summary>
        private List<clsObjectType> funcGetEvtList()
        {
            List<clsObjectType> varList = new List<clsObjectType>();
            varList.Add(new clsObjectType() { Name = "Autorização de Uso", Value = "110100" });
            varList.Add(new clsObjectType() { Name = "Autorizacao de Uso", Value = "110100" });
            varList.Add(new clsObjectType() { Name = "Carta de Correcao", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Carta Correcao Registrada", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Carta de Correcao Registrada", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Carta Correcao Eletronica", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Carta de Correcao Eletronica", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Correcao", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Cancelamento", Value = "110111" });
            varList.Add(new clsObjectType() { Name = "Carta Correção Registrada", Value = "110110" });
            varList.Add(new clsObjectType() { Name = "Cancelamento", Value = "110111" });
            varList.Add(new clsObjectType() { Name = "Cancelamento registrado", Value = "110111" });
            varList.Add(new clsObjectType() { Name = "Cancelamento Homologado", Value = "110111" });
            varList.Add(new clsObjectType() { Name = "Cancelamento pelo emitente", Value = "110111" });
            varList.Add(new clsObjectType() { Name = "Encerramento", Value = "110112" });
            varList.Add(new clsObjectType() { Name = "EPEC registrado", Value = "110113" });
            varList.Add(new clsObjectType() { Name = "Inclusão de Condutor", Value = "110114" });
            varList.Add(new clsObjectType() { Name = "EPEC", Value = "110140" });
            varList.Add(new clsObjectType() { Name = "EPEC autorizado", Value = "110140" });
            varList.Add(new clsObjectType() { Name = "Comprovante de Entrega Registrado", Value = "110180" });
            varList.Add(new clsObjectType() { Name = "Evento Desconhecido", Value = "110180" });
            varList.Add(new clsObjectType() { Name = "Comprovante de Entrega do CT-e", Value = "110180" });
            varList.Add(new clsObjectType() { Name = "Cancelamento Comprovante de Entrega Registrado", Value = "110181" });
            varList.Add(new clsObjectType() { Name = "Evento Desconhecido", Value = "110181" });
            varList.Add(new clsObjectType() { Name = "Pedido de Prorrogação registrado", Value = "111500" });
            varList.Add(new clsObjectType() { Name = "Pedido de Prorrogação registrado", Value = "111501" });
            varList.Add(new clsObjectType() { Name = "Confirmacao da Operacao pelo Destinatário", Value = "210200" });
            varList.Add(new clsObjectType() { Name = "Ciencia da Operacao", Value = "210210" });
            varList.Add(new clsObjectType() { Name = "Ciencia da Operacao pelo Destinatário", Value = "210210" });
            varList.Add(new clsObjectType() { Name = "Ciencia da Emissao", Value = "210210" });
            varList.Add(new clsObjectType() { Name = "Ciencia da Emissao pelo Destinatário", Value = "210210" });
            varList.Add(new clsObjectType() { Name = "Desconhecimento da Operacao pelo Destinatário", Value = "210220" });
            varList.Add(new clsObjectType() { Name = "Operacao nao Realizada pelo Destinatário", Value = "210240" });
            varList.Add(new clsObjectType() { Name = "Autorizado CT-e Complementar", Value = "240130" });
            varList.Add(new clsObjectType() { Name = "CTe Complementar Registrado", Value = "240130" });
            varList.Add(new clsObjectType() { Name = "Cancelado CT-e Complementar", Value = "240131" });
            varList.Add(new clsObjectType() { Name = "Cancelamento CTe Complementar Registrado", Value = "240131" });
            varList.Add(new clsObjectType() { Name = "CT-e Substituido", Value = "240140" });
            varList.Add(new clsObjectType() { Name = "Substituição Registrada", Value = "240140" });
            varList.Add(new clsObjectType() { Name = "Anulação Registrada", Value = "240150" });
            varList.Add(new clsObjectType() { Name = "CT-e Anulado", Value = "240150" });
            varList.Add(new clsObjectType() { Name = "Encerramento Fisco", Value = "310112" });
            varList.Add(new clsObjectType() { Name = "Autorizado MDF-e", Value = "310610" });
            varList.Add(new clsObjectType() { Name = "MDF-e Autorizado", Value = "310610" });
            varList.Add(new clsObjectType() { Name = "Autorizado de Mdf-e", Value = "310610" });
            varList.Add(new clsObjectType() { Name = "MDF-e Cancelado", Value = "310611" });
            varList.Add(new clsObjectType() { Name = "Cancelado MDF-e", Value = "310611" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem", Value = "310620" });
            varList.Add(new clsObjectType() { Name = "Evento do Fisco registrado", Value = "411500" });
            varList.Add(new clsObjectType() { Name = "Evento do Fisco registrado", Value = "411501" });
            varList.Add(new clsObjectType() { Name = "CT-e Redespacho Registrado", Value = "440130" });
            varList.Add(new clsObjectType() { Name = "Autorizado Redespacho", Value = "440130" });
            varList.Add(new clsObjectType() { Name = "Autorizado Redespacho intermediário", Value = "440140" });
            varList.Add(new clsObjectType() { Name = "CT-e Redespacho Intermediário Registrado", Value = "440140" });
            varList.Add(new clsObjectType() { Name = "CT-e Subcontratação Registrado", Value = "440150" });
            varList.Add(new clsObjectType() { Name = "Autorizado Subcontratação", Value = "440150" });
            varList.Add(new clsObjectType() { Name = "Autorizado Serviço Vinculado a Multimodal", Value = "440160" });
            varList.Add(new clsObjectType() { Name = "Serviço Vinculado Multimodal Registrado", Value = "440160" });
            varList.Add(new clsObjectType() { Name = "Multimodal", Value = "440160" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Automático", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Auto", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "Evento Desconhecido", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Automatico", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem BRID", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem NF-e", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem NF-e BRID", Value = "510620" });
            varList.Add(new clsObjectType() { Name = "CT-e Evento Prestacao de Servico em Desacordo", Value = "610110" });
            varList.Add(new clsObjectType() { Name = "Prestação do Serviço em Desacordo", Value = "610110" });
            varList.Add(new clsObjectType() { Name = "Prestação de Serviço em Desacordo", Value = "610110" });
            varList.Add(new clsObjectType() { Name = "Prestação Serviço Desacordo Registrado", Value = "610110" });
            varList.Add(new clsObjectType() { Name = "Prestacao do servico em desacordo", Value = "610110" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Autorização", Value = "610500" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem Autorização", Value = "610500" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Cancelamento", Value = "610501" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem Cancelamento", Value = "610501" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem de NFe propagado pelo MDFe", Value = "610510" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem de NFe propagado pelo MDFe", Value = "610510" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem de NFe propagado pelo MDFe/CTe", Value = "610514" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem de NFe propagado pelo MDFe/CTe", Value = "610514" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Automatico MDFe", Value = "610552" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem Automatico MDFe", Value = "610552" });
            varList.Add(new clsObjectType() { Name = "Registro de Passagem Automatico MDF-e com CT-e", Value = "610554" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem Automatico MDF-e com CT-e", Value = "610554" });
            varList.Add(new clsObjectType() { Name = "Registro Passagem MDFe com CTe", Value = "610554" });
            varList.Add(new clsObjectType() { Name = "Registro de Autorização de CT-e para a NF-e", Value = "610600" });
            varList.Add(new clsObjectType() { Name = "Registro Autorização de CT-e para a NF-e", Value = "610600" });
            varList.Add(new clsObjectType() { Name = "CTe Autorizado", Value = "610600" });
            varList.Add(new clsObjectType() { Name = "Registro de Cancelamento de CT-e para a NF-e", Value = "610601" });
            varList.Add(new clsObjectType() { Name = "Registro Cancelamento de CT-e para a NF-e", Value = "610601" });
            varList.Add(new clsObjectType() { Name = "MDF-e autorizado", Value = "610610" });
            varList.Add(new clsObjectType() { Name = "MDF-e cancelado", Value = "610611" });
            varList.Add(new clsObjectType() { Name = "MDF-e Autorizado com CT-e", Value = "610614" });
            varList.Add(new clsObjectType() { Name = "Cancelamento de MDF-e Autorizado com CT-e", Value = "610615" });
            varList.Add(new clsObjectType() { Name = "MDF-e com CT-e Cancelado", Value = "610615" });
            varList.Add(new clsObjectType() { Name = "Consulta completa", Value = "747474" });
            varList.Add(new clsObjectType() { Name = "Averbação para Exportação", Value = "790700" });
            varList.Add(new clsObjectType() { Name = "Consulta simples", Value = "949494" });
            varList.Add(new clsObjectType() { Name = "Vistoria SUFRAMA", Value = "990900" });
            varList.Add(new clsObjectType() { Name = "Vistoria SUFRAMA SEFAZ", Value = "630690" });
            varList.Add(new clsObjectType() { Name = "Confirmacao de Internalizacao da Mercadoria na SUFRAMA", Value = "990910" });
            // Names are cleared and upper-cased once here, with the same calls funcGetEvtCode
            // applies to the scraped text, so both sides compare in the same form.
            foreach (var item in varList)
            {
                item.Name = clsFunction.funcClearSpecialCaracter(item.Name);
                item.Name = clsFunction.funcClearBreakLine(item.Name).ToUpper();
            }
            return varList;
        }

        /// <summary>
        /// Parses markup into an HtmlDocument, or returns null for null or empty text so callers
        /// can test for a page with nothing to parse.
        /// </summary>
        public HtmlDocument funcGetHtmlDoc(string pHtmlCode)
        {
            if (string.IsNullOrEmpty(pHtmlCode))
            {
                return null;
            }
            HtmlDocument varHtmlDoc = new HtmlDocument();
            varHtmlDoc.LoadHtml(pHtmlCode);
            return varHtmlDoc;
        }

    }
}
