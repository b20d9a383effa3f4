using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace data.fiscal.io
{
    /// <summary>
    /// Documentos fiscais (tabela document; chave Filial + Chave).
    /// </summary>
    public class clsDataDoc : clsAbsDataAccess<Document>
    {
        public clsDataDoc() : base() { }
        public clsDataDoc(intDatabase pclsDatabase) : base(pclsDatabase) { }

        /// <summary>O documento da filial com a chave, ou null.</summary>
        public Task<Document> funcGetItemByKeyAsync(string pFilial, string pChave)
        {
            return funcGetItemAsync<Document>("filial = @Filial AND chave = @Chave", new { Filial = pFilial ?? "", Chave = pChave ?? "" });
        }

        /// <summary>O primeiro documento com a chave, de qualquer filial, ou null.</summary>
        public Task<Document> funcGetItemByChaveAsync(string pChave)
        {
            return funcGetItemAsync<Document>("chave = @Chave", new { Chave = pChave ?? "" });
        }

        /// <summary>O documento já gravado com a mesma filial e chave do documento informado, ou null.</summary>
        public Task<Document> funcGetItemByMainDocAsync(Document pclsDoc)
        {
            if (pclsDoc == null) return Task.FromResult<Document>(null);
            return funcGetItemByKeyAsync(pclsDoc.Filial, pclsDoc.Chave);
        }

        /// <summary>Os documentos com a chave (um por filial).</summary>
        public Task<List<Document>> funcGetListByChaveAsync(string pChave)
        {
            return funcGetListAsync<Document>("chave = @Chave", new { Chave = pChave ?? "" });
        }

        /// <summary>Os documentos autorizados no período (datas "yyyy.MM.dd"), até pLimit (0 = todos).</summary>
        public Task<List<Document>> funcGetListAsync(string pDateStart, string pDateEndOf, long pLimit)
        {
            return funcGetListAsync<Document>("dtaut >= @DateStart AND dtaut <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = pDateEndOf ?? "" }, "", (int)pLimit);
        }

        /// <summary>Quantos documentos foram autorizados no período (datas "yyyy.MM.dd").</summary>
        public Task<long> funcGetTotalAsync(string pDateStart, string pDateEndOf)
        {
            return funcGetTotalAsync<Document>("dtaut >= @DateStart AND dtaut <= @DateEndOf", new { DateStart = pDateStart ?? "", DateEndOf = pDateEndOf ?? "" });
        }

        /// <summary>Quantos documentos atendem ao filtro (texto depois de WHERE).</summary>
        public Task<long> funcGetTotalBySql(string pWhere)
        {
            return funcGetTotalAsync<Document>(pWhere);
        }

        /// <summary>Os documentos lidos por um SQL completo sobre a tabela document.</summary>
        public Task<List<Document>> funcGetListByFullSqlAsync(string pSql)
        {
            return funcGetListByFullSqlAsync<Document>(pSql);
        }

        /// <summary>
        /// Uma página (pPageSize linhas a partir de pStart; 0 = todas) dos documentos lidos por um
        /// SQL completo sobre a tabela document, na ordem da chave (filial, chave).
        /// </summary>
        public Task<List<Document>> funcGetListByFullSqlAsync(string pSql, long pPageSize, long pStart)
        {
            if (pPageSize <= 0 && pStart <= 0) return funcGetListByFullSqlAsync<Document>(pSql);
            return funcRunAsync(typeof(Document), db => db.funcQueryAsync<Document>(
                db.funcGetSqlPage<Document>("", "filial, chave", pPageSize <= 0 || pPageSize > int.MaxValue ? int.MaxValue : (int)pPageSize, pStart, typeof(Document), "(" + pSql + ") pagesrc", "*")));
        }

        /// <summary>
        /// Os documentos de um lançamento externo: número, modelo, emitente, data de emissão e
        /// valor (o bruto ou o líquido).
        /// </summary>
        public Task<List<Document>> funcGetListByExtDocModelFieldsAsync(string pNum, string pModel, string pEmitID, string pValor, string pDtEmi, string pValorLiq, string pInOutDoc)
        {
            return funcGetListAsync<Document>(
                "num = @Num AND model = @Model AND emitid = @EmitID AND dtemi = @DtEmi AND (valor = @Valor OR valor = @ValorLiq)",
                new { Num = pNum ?? "", Model = pModel ?? "", EmitID = pEmitID ?? "", DtEmi = pDtEmi ?? "", Valor = pValor ?? "", ValorLiq = clsFunction.IsEmpty(pValorLiq) ? (pValor ?? "") : pValorLiq });
        }

        /// <summary>
        /// A versão gravada de cada documento da lista (por filial e chave); os que não estão no
        /// banco ficam fora.
        /// </summary>
        public async Task<List<Document>> funcGetSyncListByListAsync(List<Document> pDocList)
        {
            List<Document> varList = new List<Document>();
            foreach (Document varItem in pDocList ?? new List<Document>())
            {
                Document varStored = await funcGetItemByKeyAsync(varItem.Filial, varItem.Chave);
                if (varStored != null) varList.Add(varStored);
            }
            return varList;
        }

        /// <summary>
        /// Soma de quantidade e valor de uma consulta de resumo, lidos das colunas informadas
        /// (por exemplo "Quant" e "Value").
        /// </summary>
        public async Task<DataResume> funcGetQuantValueByFullSqlAsync(string pQuantColumn, string pValueColumn, string pSql)
        {
            List<object> varRows = await funcRunAsync<List<object>>(typeof(Document), db => db.funcQueryAsync<object>(pSql));
            DataResume varResume = new DataResume();
            foreach (object varRow in varRows)
            {
                varResume.Quant += Convert.ToInt64(clsDataSqlList.funcGetColumn(varRow, pQuantColumn) ?? 0L, System.Globalization.CultureInfo.InvariantCulture);
                varResume.Value += Convert.ToDecimal(clsDataSqlList.funcGetColumn(varRow, pValueColumn) ?? 0M, System.Globalization.CultureInfo.InvariantCulture);
            }
            return varResume;
        }

        /// <summary>Quantos documentos há de cada modelo.</summary>
        public Task<List<DataQuant>> funcGetTotalGroupByModelAsync()
        {
            return funcRunAsync(typeof(Document), db => db.funcQueryAsync<DataQuant>("SELECT model AS Item, COUNT(*) AS Quant FROM document GROUP BY model"));
        }

        /// <summary>
        /// Documento montado a partir da chave de acesso (modelo, emitente, ano, mês, série e
        /// número), para uma chave que ainda não está no banco.
        /// </summary>
        public Document funcGetDocFromKey(string pFilial, string pChave)
        {
            Document varDoc = new Document();
            varDoc.Filial = pFilial;
            varDoc.Chave = pChave;
            if (clsFunction.IsEmpty(pChave) || pChave.Length < 44) return varDoc;
            varDoc.cUF = pChave.Substring(0, 2);
            varDoc.Model = clsFunction.funcGetDFeModel(pChave);
            varDoc.EmitID = pChave.Substring(6, 14);
            varDoc.Ano = clsFunction.funcGetDFeYear(pChave);
            varDoc.Mes = clsFunction.funcGetDFeMonth(pChave);
            varDoc.Serie = clsFunction.funcGetDFeSerie(pChave);
            varDoc.Num = clsFunction.funcGetDFeNum(pChave);
            return varDoc;
        }

        /// <summary>Documento montado a partir da chave de acesso, para a filial informada.</summary>
        public Document funcGetDocFromKey(FilialView pclsFilial, string pChave)
        {
            return funcGetDocFromKey(pclsFilial?.CNPJ, pChave);
        }

        /// <summary>Marca usuário e data/hora da etiqueta (não grava).</summary>
        public Task<Document> funcSetUserAndDateTagAsync(Document pclsDoc)
        {
            if (pclsDoc != null)
            {
                pclsDoc.TagDtHr = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
                pclsDoc.TagUser = Environment.UserName;
            }
            return Task.FromResult(pclsDoc);
        }

        /// <summary>Marca usuário e data/hora da observação (não grava).</summary>
        public Task<Document> funcSetUserAndDateDocNoteAsync(Document pclsDoc)
        {
            if (pclsDoc != null)
            {
                pclsDoc.DocNoteDtHr = DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss");
                pclsDoc.DocNoteUser = Environment.UserName;
            }
            return Task.FromResult(pclsDoc);
        }

        /// <summary>
        /// Keeps a copy of the document as it is now (as clsDataTaskAction does): the callers give the
        /// document they then change and write, so the copy is what the next funcUpdateAsync compares with.
        /// </summary>
        public new void funcSetBuffer(object pclsObject)
        {
            Document varclsDoc = pclsObject as Document;
            base.funcSetBuffer(varclsDoc != null ? varclsDoc.GetClone() : pclsObject);
        }

        /// <summary>Aplica a etiqueta ao documento e grava (se mudou).</summary>
        public async Task<Document> funcSetTagAsync(Document pclsDoc, string pTagCode)
        {
            if (pclsDoc == null || string.Equals(pclsDoc.Tag ?? "", pTagCode ?? "")) return pclsDoc;
            pclsDoc.Tag = pTagCode ?? "";
            await funcSetUserAndDateTagAsync(pclsDoc);
            return await funcUpdateAsync(pclsDoc);
        }

        /// <summary>Aplica a etiqueta aos documentos (lidos antes do banco, se pedido) e grava.</summary>
        public async Task<List<Document>> funcSetTagAsync(List<Document> pDocList, string pTagCode, bool pSyncFromDbaFirst)
        {
            List<Document> varList = pSyncFromDbaFirst ? await funcGetSyncListByListAsync(pDocList) : (pDocList ?? new List<Document>());
            foreach (Document varItem in varList) await funcSetTagAsync(varItem, pTagCode);
            return varList;
        }

        /// <summary>Grava a observação do documento (se mudou).</summary>
        public async Task<Document> funcSetDocNoteAsync(Document pclsDoc, string pDocNote)
        {
            if (pclsDoc == null || string.Equals(pclsDoc.DocNote ?? "", pDocNote ?? "")) return pclsDoc;
            pclsDoc.DocNote = pDocNote ?? "";
            await funcSetUserAndDateDocNoteAsync(pclsDoc);
            return await funcUpdateAsync(pclsDoc);
        }

        /// <summary>Apaga os documentos da lista (por filial e chave).</summary>
        public async Task<int> funcReleaseAsync(List<Document> pDocList)
        {
            int varTotal = 0;
            foreach (Document varItem in pDocList ?? new List<Document>())
            {
                if (await funcDeleteAsync(varItem)) varTotal++;
            }
            return varTotal;
        }
    }
}
