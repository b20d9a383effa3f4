/*
 * Builds the dispatch summary report with FastReport from one transport document (NF-e or CT-e), a
 * main document and a list of shipped documents. funcGetReportAsync reads the transport document's
 * stored XML and parses it to get the emitter, the transport partner and the operation nature. It
 * groups the listed documents by destination partner and adds freight mode, truck and driver
 * labels. It then loads the embedded template, binds the single ModelNFe row as data source
 * "DocRepMinutaDespacho" and prepares the report. funcGetReport is a design path that registers an
 * empty model on the template file and opens the designer.
 */
using data.fiscal.io;
using FastReport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using util.fiscal.io;

namespace srv.fiscal.io
{
    public class clsPDFMinutaDespacho : clsAbsPdfObject
    {

        /// <summary>
        /// The one data row bound to the report; the properties here and in ModelNFeDestin are the
        /// fields the registered data source exposes, so renaming one changes what the template can
        /// reference.
        /// </summary>
        public class ModelNFe
        {
            public string Frete { get; set; }
            public string Natureza { get; set; }
            public string Truck { get; set; }
            public string Driver { get; set; }

            public Partner EmitPartner { get; set; }
            public Partner TransportPartner { get; set; }
            public List<ModelNFeDestin> DestinList { get; set; }
        }

        /// <summary>
        /// One destination partner with the documents delivered to it; Items keeps the order of
        /// pDocList.
        /// </summary>
        public class ModelNFeDestin
        {
            public Partner DestinPartner { get; set; }
            public List<Document> Items { get; set; }
        }

        /// <summary>
        /// Lookup helpers for truck and driver records, kept for the instance's lifetime and reused
        /// by each funcGetReportAsync call.
        /// </summary>
        private clsDataTruck _clsDataTruck = new clsDataTruck();
        private clsDataDriver _clsDataDriver = new clsDataDriver();

        /// <summary>
        /// Returns an empty model, so funcGetReport registers only the schema with the designer,
        /// with no values.
        /// </summary>
        private ModelNFe funcGetModel()
        {
            var varclsDocReport = new ModelNFe();
            return varclsDocReport;
        }

        /// <summary>
        /// Loads the template from a fixed file path, registers the empty model as a business
        /// object and saves the file before Design(), so the saved template already carries the
        /// data source when the designer opens.
        /// </summary>
        public Report funcGetReport()
        {

            var varReport = new Report();

            var varModel = funcGetModel();
            var varReportFullPath = "C:\\fiscal.io\\zalsaria_desktop\\srv.fiscal.io\\Resources\\DocRepMinutaDespacho.frx";

            varReport.Load(varReportFullPath);
            // 20 is the nesting depth FastReport walks into child objects, enough to reach
            // DestinList, then Items, then each Document's properties; true enables the source.
            varReport.Dictionary.RegisterBusinessObject(new List<ModelNFe> { varModel }, "DocRepMinutaDespacho", 20, true);

            //Salvar
            varReport.Report.Save(varReportFullPath);

            //Desenhar
            varReport.Design();

            return varReport;
        }

        /// <summary>
        /// Returns a clsReturn that holds the prepared Report under the key "Report" on success, or
        /// an error entry and no report if any step throws.
        /// </summary>
        public async Task<clsReturn> funcGetReportAsync(Document pclsDocMain, Document pDocTransp, List<Document> pDocList, SubProc pSubproc)
        {
            var varclsReturnFunc = new clsReturn();

            try
            {
                var varclsDFeCodes = new clsDFeCodes();
                var varclsDataConfig = new clsDataConfig();
                var varclsConfiguration = await varclsDataConfig.funcGetItemByKeyAsync("");

                // The factory returns the XML handler for the transport document's model; the same
                // handler then fetches the stored XML and parses it below.
                intXmlObject varXmlObject = new clsXmlFactory().funcGetDocClass(varclsConfiguration, pDocTransp.Model, false);

                var varclsFilial = await clsSrvGeral.funcGetFilialAsync(pDocTransp.Filial);
                var varChaveXml = await varXmlObject.funcGetBinaryFileAsync(varclsFilial, pDocTransp.Chave, pDocTransp, "XML");

                var varclsDocReport = new ModelNFe();
                // Only NF-e and CT-e models fill the partners; any other model leaves EmitPartner,
                // TransportPartner and Natureza null until the fallbacks further down.
                if (pDocTransp.Model.funcIsNFe())
                {
                    var varNFe = new clsPDFNFeDoc(varXmlObject).funcGetFixedProc(varChaveXml, false);
                    // If parsing yields null, Natureza stays empty here and is later filled from
                    // pclsDocMain.NatOper.
                    if ( varNFe != null )
                    {
                        varclsDocReport.Natureza = varNFe.NFe?.infNFe?.ide?.natOp;
                    }

                    varclsDocReport.TransportPartner = await clsSrvGeral.funcGetNFePartnerTranspAsync(pDocTransp, varNFe);
                    varclsDocReport.EmitPartner = await clsSrvGeral.funcGetNFePartnerEmitAsync(pDocTransp, varNFe);

                }
                else if (pDocTransp.Model.funcIsCTe())
                {
                    // For a CT-e the CT-e's emitter is the carrier, so it becomes
                    // TransportPartner, while the sender (remetente) is shown as EmitPartner.
                    var varCTe = new clsPDFCTeDoc(varXmlObject).funcGetFixedProc(varChaveXml, false);
                    varclsDocReport.TransportPartner = await clsSrvGeral.funcGetCTePartnerEmitAsync(pDocTransp, varCTe);
                    varclsDocReport.EmitPartner = await clsSrvGeral.funcGetCTePartnerRemeteAsync(pDocTransp, varCTe);
                }

                varclsDocReport.DestinList = new List<ModelNFeDestin>();
                // Groups documents by destination with a linear search over existing groups.
                // Example: DestinIDs A, B, A give two groups, A with two items. Only the first
                // document of each group is used to look up the partner.
                foreach (var varclsDocItem in pDocList)
                {
                    var varDestinItem = varclsDocReport.DestinList.FirstOrDefault(r => util.fiscal.io.clsFunction.IsEqual(r.DestinPartner?.ID, varclsDocItem.DestinID));
                    if (varDestinItem == null)
                    {
                        varDestinItem = new ModelNFeDestin();
                        varDestinItem.DestinPartner = await clsSrvGeral.funcGetNFePartnerDestinAsync(varclsDocItem, null);
                        varclsDocReport.DestinList.Add(varDestinItem);
                    }

                    if (varDestinItem.Items == null)
                    {
                        varDestinItem.Items = new List<Document>();
                    }

                    // DtEmi is rewritten in place on the caller's Document objects, so after this
                    // call they hold the dd/MM/yyyy text instead of the original value.
                    var varDtEmi = varclsDocItem.DtEmi;
                    if (!util.fiscal.io.clsFunction.IsEmpty(varDtEmi))
                    {
                        varclsDocItem.DtEmi = varDtEmi.funcGetDate().ToString("dd/MM/yyyy");
                    }

                    varDestinItem.Items.Add(varclsDocItem);
                }

                // Freight mode comes from the main document when one is given; otherwise it comes
                // from the transport document.
                if ( pclsDocMain != null )
                {
                    varclsDocReport.Frete = varclsDFeCodes.funcGetModFrete(pclsDocMain?.Model, pclsDocMain?.ModFrete);
                }
                else if (pDocTransp != null)
                {
                    varclsDocReport.Frete = varclsDFeCodes.funcGetModFrete(pDocTransp?.Model, pDocTransp?.ModFrete);
                }

                if ( util.fiscal.io.clsFunction.IsEmpty(varclsDocReport.Natureza))
                {
                    varclsDocReport.Natureza = pclsDocMain?.NatOper;
                }

                // A missing truck becomes an empty Truck, so the label would read " :  : "; the
                // empty Placa check below blanks it instead.
                var varclsTruck = await _clsDataTruck.funcGetItemByKeyAsync(pSubproc.stepTruck);
                if ( varclsTruck == null )
                {
                    varclsTruck = new Truck();
                }

                var varTruck = varclsTruck.Placa + " : " + varclsTruck.Modelo + " : " + varclsTruck.Transportadora;
                if ( util.fiscal.io.clsFunction.IsEmpty(varclsTruck.Placa))
                {
                    varTruck = string.Empty;
                }

                varclsDocReport.Truck = varTruck.funcGetValue("");

                var varclsDriver = await _clsDataDriver.funcGetItemByKeyAsync(pSubproc.stepDriver);
                if (varclsDriver == null)
                {
                    varclsDriver = new Driver();
                }

                // Same rule for the driver: without a CPF the label is empty even if Nome is set.
                var varDriver = varclsDriver.CPF + " : " + varclsDriver.Nome;
                if (util.fiscal.io.clsFunction.IsEmpty(varclsDriver.CPF) )
                {
                    varDriver = string.Empty;
                }

                varclsDocReport.Driver = varDriver.funcGetValue("");
                // The runtime path reads the template from embedded resource bytes, not from the
                // file path used by funcGetReport.
                var varFile = srv.fiscal.io.Properties.Resources.DocRepMinutaDespacho;
                var varReport = new Report();

                using (MemoryStream varMemoryStream = new MemoryStream(varFile ))
                {
                    varReport.Load(varMemoryStream);
                }

                // The data source must be enabled after RegisterData or Prepare() will not process
                // its rows.
                varReport.RegisterData(new ModelNFe[] { varclsDocReport }, "DocRepMinutaDespacho", 20);
                varReport.GetDataSource("DocRepMinutaDespacho").Enabled = true;
                // These Config settings are static and apply to every FastReport report in the
                // process, not only this one.
                FastReport.Utils.Config.ReportSettings.ShowProgress = false;
                FastReport.Utils.Config.PreviewSettings.ShowInTaskbar = true;
                varReport.Prepare();
                varclsReturnFunc.AddValue("Report", varReport);

            }
            catch (Exception erro)
            {
                // When no main document is given, pclsDocMain?.Chave is null, so the message ends
                // with no key.
                var varMessage = "Não possível gerar o PDF para o XML " + pclsDocMain?.Chave;
                varclsReturnFunc.AddError(varMessage, erro);
                return varclsReturnFunc;
            }

            return varclsReturnFunc;
        }
    }
}
