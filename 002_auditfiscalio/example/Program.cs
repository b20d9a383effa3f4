using System;
using System.Linq;
using System.Threading.Tasks;
using data.fiscal.io;
using util.fiscal.io;

namespace audit.fiscal.io.example
{
    /// <summary>
    /// What the desktop program did as the audit library's caller, and no more:
    ///   audit.fiscal.io.example.exe DBATYPE "CONNECTION STRING" SPED-FILE [EXPORT-CFOPS] [CODE-PAGE]
    /// sets the user's settings (export CFOPs, code page of the SPED files), imports and audits the
    /// EFD ICMS/IPI file against the program database and prints the findings, resets the audit,
    /// then writes the Comex block (1100/1105) from the DU-E data into a copy of the file.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("uso: audit.fiscal.io.example.exe DBATYPE \"CONNECTION STRING\" ARQUIVO-SPED [CFOPS-EXPORTACAO] [CODE-PAGE]");
                return 2;
            }
            clsDbaFactory.funcSetDba(args[0], args[1], "fiscal", "audit example");
            return funcRunAsync(args[2], args.Length > 3 ? args[3] : "7101;7102", args.Length > 4 ? args[4] : "1252").GetAwaiter().GetResult() ? 0 : 1;
        }

        private static async Task<bool> funcRunAsync(string pSpedFile, string pCfopList, string pCodePage)
        {
            clsDataParameter varclsDataParam = new clsDataParameter();
            await varclsDataParam.funcSetAsync("Exp-Dir-NFe-Mae-Cfop-List", pCfopList, true);
            await varclsDataParam.funcSetAsync("DefaultEncodingPage", pCodePage, false);

            intDocFile varDocFile = new clsDocFileFactory().funcGetClass("SPED-ICMS-IPI");
            clsReturn varclsReturn = await varDocFile.funcImportAsync(pSpedFile);
            DocFiscal varclsFisc = varclsReturn.GetObject<DocFiscal>("DocFiscal");
            if (funcShow("Importação", varclsReturn) || varclsFisc == null) return false;
            if (clsFunction.IsEmpty(varclsFisc.DocId))
            {
                // the company of the file is not registered (the desktop program asked the user here)
                Console.WriteLine("Importação: empresa " + varclsFisc.Filial + " não cadastrada; o arquivo não foi gravado.");
                return false;
            }

            if (funcShow("Auditoria", await varDocFile.funcAuditAsync(varclsFisc, false))) return false;
            varclsFisc = await new clsDataDocFiscal().funcGetItemByDocIdntAsync(varclsFisc.DocIdnt);
            Console.WriteLine("Arquivo " + varclsFisc.DocIdnt + ": " + varclsFisc.TErrors + " erro(s), " + varclsFisc.TWarnin + " aviso(s)");
            foreach (DocAudit varclsAudit in (await new clsDataDocAudit().funcGetListAsync<DocAudit>("docid = @DocId", new { varclsFisc.DocId })).OrderBy(r => r.LinePos))
            {
                AuditRole varclsRole = new clsDataAuditRole().funcGetItemByKey(varclsAudit.AudRole);
                Console.WriteLine("  [" + varclsAudit.StaType + "] " + varclsAudit.DocPart + " " + varclsAudit.DocKey + " " + varclsAudit.AudRole + " - " + varclsRole?.AudDesc
                    + (clsFunction.IsEmpty(varclsAudit.FisValue + varclsAudit.DocValue) ? "" : " (arquivo: " + varclsAudit.FisValue + ", documento: " + varclsAudit.DocValue + ")"));
            }
            if (funcShow("Reinício da auditoria", await varDocFile.funcResetAsync(varclsFisc))) return false;

            clsSpedComex varclsComex = new clsSpedComex();
            varclsReturn = await varclsComex.funcGetDataAsync(pSpedFile);
            if (funcShow("Leitura do SPED Comex", varclsReturn) || varclsReturn.HasWarning) return false;
            varclsReturn = await varclsComex.funcSetDataAsync(pSpedFile, varclsReturn.GetObject<model.audit.fiscal.io.Comex.clsBlockLine0000>("Object"));
            if (funcShow("Bloco Comex", varclsReturn)) return false;
            if (!clsFunction.IsEmpty(varclsReturn.GetValue("DocFilePath"))) Console.WriteLine("Bloco Comex gravado em " + varclsReturn.GetValue("DocFilePath"));
            return true;
        }

        /// <summary>Prints the step's messages; true when the step ended in error.</summary>
        private static bool funcShow(string pStep, clsReturn pclsReturn)
        {
            if (pclsReturn.HasMessage()) Console.WriteLine(pStep + ": " + pclsReturn.funcGetAllMessageResult(true));
            return pclsReturn.HasError;
        }
    }
}
