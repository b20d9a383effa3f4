/*
 * Records one NFSe access key as a stored document and then runs the follow-up work for it.
 * funcReadHeaderAsync builds a Document header from the key options and hands it back under the
 * "Object" value. funcSaveDocKeyAsync reads that header, drops keys outside the scan period, and
 * inserts the document or merges it into the stored one. It then runs the status query, the
 * analysis and the XML download. The _Reload flag set in the constructor turns off the status
 * query and the analysis. Errors from each step are gathered into one clsReturn rather than
 * stopping the flow.
 */
using data.fiscal.io;
using System;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io;

public class clsXMLNFSeKey : clsAbsXmlObject, intXmlObject
{
    /// <summary>
    /// Keeps the configuration and the reload flag; _Reload later decides which follow-up steps
    /// funcSaveDocKeyAsync runs.
    /// </summary>
    public clsXMLNFSeKey(Configuration pclsConfig, bool pReload)
    {
        _clsConfig = pclsConfig;
        _Reload = pReload;
    }

    public async Task<clsReturn> funcSaveDocKeyAsync(clsDocKeyOption pOptions)
    {
        clsReturn varclsReturnFunc = new clsReturn();
        clsDataDoc varclsDataDoc = new clsDataDoc();

        try
        {
            // ParDocData is created when missing so later reads of it cannot throw; the header
            // step then finds an empty key and returns nothing.
            if (pOptions.ParDocData == null)
            {
                pOptions.ParDocData = new();
            }

            // A key containing this fixed run of digits returns an empty result before any header
            // is built or any lookup is made.
            if (clsFunction.Contains(pOptions.ParDocData.Chave, "99999999999999999999999999") == true) return varclsReturnFunc;

            clsReturn varHeaderResult = await funcReadHeaderAsync(pOptions);

            if (varHeaderResult.HasError)
            {
                return varHeaderResult;
            }

            // A null header ends the call with the without-link process type and warning 888.
            Document varDocHeader = (Document)varHeaderResult.GetObject("Object");

            if (varDocHeader == null)
            {
                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enWithoutLink));
                clsMessage varMessage = new("W", "888", "Chave não pertence a nenhuma empresa cadastrada no Monitor.", null, "");
                varclsReturnFunc.AddMessage(varMessage);
                return varclsReturnFunc;
            }

            // Se está fora do escopo da escuta pula o registro para otimizar o processamento.
            if (!(await funcDFeInIsOnScanPeriodAsync(pOptions, varDocHeader)))
            {
                varclsReturnFunc.AddValue(new clsValue("ProcType", enProcessType.enOutOfEscope));
                return varclsReturnFunc;
            }

            // The lookup by branch and key decides between inserting a new record and merging into
            // the stored one.
            Document? varDoc = await varclsDataDoc.funcGetItemByKeyAsync(varDocHeader.Filial, varDocHeader.Chave);

            if (varDoc == null)
            {
                varDocHeader = await funcCheckDocEventLinkAsync(varDocHeader);
                await varclsDataDoc.funcInsertAsync(varDocHeader);
            }
            else
            {
                // The clone is taken before any changes so funcIsEqual can tell whether the merge
                // changed anything; an unchanged record is not written.
                Document varDocClone = varDoc.GetClone();
                varDoc = await funcCheckDocEventLinkAsync(varDoc);

                // Only blank stored fields take the incoming values, so data already on the record
                // wins.
                if (clsFunction.IsEmpty(varDoc.TomaID)) varDoc.TomaID = pOptions.ParDocData.TomaID;
                if (clsFunction.IsEmpty(varDoc.TomaNome)) varDoc.TomaNome = pOptions.ParDocData.TomaNome;
                if (clsFunction.IsEmpty(varDoc.EmitNome)) varDoc.EmitNome = pOptions.ParDocData.EmitNome;

                if (varclsDataDoc.funcIsEqual(varDoc, varDocClone) == false)
                {
                    await varclsDataDoc.funcUpdateAsync(varDoc!);
                }
            }

            // The status query runs only outside reload mode and when the caller has not turned it
            // off; its errors are added to the result without stopping the later steps.
            if (_Reload == false && pOptions.ParNotStQuery == false)
            {
                clsReturn varStatusResult = await funcTaskStatusQueryWebServiceAsync(pOptions.ParFilial, varDocHeader, pOptions.ParDFeSource, true, 3);

                if (varStatusResult.HasError)
                {
                    varclsReturnFunc.AddRange(varStatusResult);
                }
            }

            if (_Reload == false)
            {
                clsReturn varAnalizerResult = await funcDocAnalizerAsync(varDocHeader);

                if (varAnalizerResult.HasError)
                {
                    varclsReturnFunc.AddRange(varAnalizerResult);
                }
            }

            // The download runs in every mode and uses the freshly built header, not the stored
            // record.
            clsReturn varDownloadResult = await funcTaskDownloadXmlAsync(varDocHeader, _Reload, pOptions.ParBatchNum);

            if (varDownloadResult.HasError)
            {
                varclsReturnFunc.AddRange(varDownloadResult);
            }

            // funcReadHeaderAsync sets Emitida to "X" when the key contains the branch CNPJ, so
            // such keys count as outbound and all others as inbound.
            if (!clsFunction.IsEmpty(varDocHeader.Emitida))
            {
                varclsReturnFunc.AddValue(new clsValue("NFeDocOut", "1"));
            }
            else
            {
                varclsReturnFunc.AddValue(new clsValue("NFeDocInb", "1"));
            }
        }
        catch (Exception ex)
        {
            // Exceptions, including the one the header step raises for admins, end up as entries
            // in the returned result.
            varclsReturnFunc.AddException(ex);
        }

        return varclsReturnFunc;

    }

    /// <summary>
    /// Builds a Document from the options, filling its fields from the key and from the partner
    /// table. It returns a result without an "Object" value when there is no branch or key, when an
    /// inbound key has no stored record, or when emitter and taker match.
    /// </summary>
    public async Task<clsReturn> funcReadHeaderAsync(clsDocKeyOption pOptions)
    {
        clsReturn varclsReturnFunc = new clsReturn();
        clsDataPartner varclsDataPartner = new clsDataPartner();
        clsDataDoc varclsDataDoc = new clsDataDoc();

        try
        {
            Partner? varPartner = null;
            Filial? varFilial = pOptions.ParFilial;

            if (varFilial == null)
            {
                return varclsReturnFunc;
            }

            Document varDocument = new Document();

            //NFSe

            varDocument.Filial = varFilial.CNPJ;
            varDocument.Chave = pOptions.ParDocData.Chave;

            varDocument.cStat = pOptions.ParDocData.cStat;
            varDocument.xMotivo = pOptions.ParDocData.xMotivo;
            varDocument.Canceled = pOptions.ParDocData.Canceled;

            if (string.IsNullOrEmpty(varDocument.Chave))
            {
                // A missing key throws only for admins; the catch below turns that into an
                // exception entry. Other users get a silent empty result.
                if (clsFunction.IsAdmin == true)
                {
                    throw new Exception("Falta a Chave de Acesso do Documento");
                }
                return varclsReturnFunc;
            }

            varDocument.DFeSource = pOptions.ParDFeSource;
            varDocument.DFeDtLoad = DateTime.Now.ToString("yyyy.MM.dd");
            varDocument.DFeHrLoad = DateTime.Now.ToString("HH:mm:ss");

            // An explicit batch number takes priority over the channel's batch number.
            if (!string.IsNullOrEmpty(pOptions.ParBatchNum))
            {
                varDocument.BatchNum = pOptions.ParBatchNum;
            }
            else if (pOptions.ParChannel != null)
            {
                varDocument.BatchNum = pOptions.ParChannel.BatchNum;
            }

            if (clsFunction.Contains(varDocument.Chave, varDocument.Filial) == true)
            {
                varDocument.Emitida = "X";
            }
            else
            {
                varDocument.Emitida = string.Empty;
            }

            // Unless ParSkipEmit is set, an inbound key is accepted only if it is already stored.
            if (!pOptions.ParSkipEmit && string.IsNullOrEmpty(varDocument.Emitida))
            {
                Document? varDoc = await varclsDataDoc.funcGetItemByKeyAsync(varDocument.Filial, varDocument.Chave);
                if (varDoc == null)
                {
                    return varclsReturnFunc;
                }
            }

            // Inicio - EMIT
            varDocument.EmitID = clsFunction.funcGetDFeIdent(varDocument.Chave);
            varPartner = await varclsDataPartner.funcGetItemByKeyAsync(varDocument.EmitID);
            if (varPartner != null)
            {
                varDocument.EmitNome = varPartner.Name;
            }
            // Fim - EMIT

            // Inicio - toma
            varDocument.TomaID = pOptions.ParDocData.TomaID;
            varPartner = await varclsDataPartner.funcGetItemByKeyAsync(varDocument.TomaID);
            if (varPartner != null)
            {
                varDocument.TomaNome = varPartner.Name;
            }

            // Both IDs are normalized with an empty default before the comparison, so two missing
            // IDs also count as equal and drop the document.
            varDocument.EmitID = clsFunction.funcGetValue(varDocument.EmitID, "");
            varDocument.TomaID = clsFunction.funcGetValue(varDocument.TomaID, "");

            if (clsFunction.IsEqual(varDocument.EmitID, varDocument.TomaID))
            {
                return varclsReturnFunc;
            }
            // Fim - toma

            varDocument.DtEmi = pOptions.ParDocData.DtEmi;
            varDocument.HrEmi = pOptions.ParDocData.HrEmi;
            varDocument.DtAut = clsFunction.funcGetDateFromDocKey(varDocument.Chave);
            varDocument.Valor = pOptions.ParDocData.Valor;
            varDocument.Num = clsFunction.funcGetDFeNum(varDocument.Chave);
            // Number and series are re-rendered from their long conversion instead of being kept
            // as the raw text taken from the key.
            varDocument.Num = clsFunction.funcConvStrToLong(varDocument.Num).ToString();
            varDocument.Serie = clsFunction.funcGetDFeSerie(varDocument.Chave);
            varDocument.Serie = clsFunction.funcConvStrToLong(varDocument.Serie).ToString();
            // Substring throws on a key shorter than two characters; the catch records it.
            varDocument.cUF = varDocument.Chave.Substring(0, 2);

            varDocument.Ano = clsFunction.funcGetDFeYear(varDocument.Chave);
            varDocument.Mes = clsFunction.funcGetDFeMonth(varDocument.Chave);
            varDocument.Model = clsFunction.funcGetDFeModel(varDocument.Chave);

            // A blank status defaults to "100" before the canceled flag and the status description
            // are derived from the document.
            if (clsFunction.IsEmpty(varDocument.cStat)) varDocument.cStat = "100";

            // These calls overwrite the Canceled and xMotivo values copied from the options
            // earlier.
            varDocument.Canceled = _clsDFeCodes.GetCanceled(varDocument);
            varDocument.xMotivo = _clsDFeCodes.GetStatusDesc(varDocument);

            // funcSaveDocKeyAsync reads the header back under this "Object" name.
            varclsReturnFunc.AddValue(new clsValue("Object", varDocument));
        }
        catch (Exception ex)
        {
            varclsReturnFunc.AddException(ex);
        }
        return varclsReturnFunc;
    }
}
