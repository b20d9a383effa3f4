/*
 * Hosts the Windows Workflow designer inside a WPF UserControl for editing one kind of fiscal
 * processing workflow, chosen by a work type string. The constructor normalizes the work type,
 * registers the standard activity designers and adds a toolbox in grid column 0. It then builds a
 * WorkflowDesigner from the given XAML, or from a template picked by work type. RecreateDesigner
 * places the designer's views in the two borders and publishes a ValidationErrorService that
 * copies error messages into the shared _ErrorList, which NrValidationErrors counts after a
 * validation pass. Text reads flushed XAML back out or, when set, rebuilds the designer, and model
 * changes are re-raised through ModelChanged.
 */
namespace wpf.fiscal.io
{
    using System;
    using System.Activities;
    using System.Activities.Core.Presentation;
    using System.Activities.Presentation;
    using System.Activities.Presentation.Toolbox;
    using System.Activities.Presentation.Validation;
    using System.Activities.Statements;
    using System.Collections;
    using System.Collections.Generic;
    using System.Windows.Controls;
    /// <summary>
    /// Interação lógica para WFDesigner.xam
    /// </summary>
    public partial class WFDesigner : UserControl
    {
        /// <summary>
        /// Receives validation results from the designer and copies them into the list it was
        /// given, which is the control's _ErrorList, so the count can be read outside the designer.
        /// </summary>
        public class ValidationErrorService : IValidationErrorService
        {
            IList errorList;

            public ValidationErrorService(IList errorList)
            {
                this.errorList = errorList;
            }

            #region IValidationErrorService Members

            public void ShowValidationErrors(IList<ValidationErrorInfo> errors)
            {
                // Clears the list first so it holds only the latest validation pass; with no
                // errors it ends up empty and NrValidationErrors reports 0.
                errorList.Clear();
                foreach (ValidationErrorInfo info in errors)
                {
                    // Only the message text is kept; the other details of each ValidationErrorInfo
                    // are dropped.
                    errorList.Add(info.Message);
                }
            }

            #endregion
        }

        /// <summary>
        /// The constructor turns this into a non-null string with hyphens replaced by underscores,
        /// so the Equals comparisons below never run on null.
        /// </summary>
        private string _WorkType = string.Empty;
        /// <summary>
        /// Shared with every ValidationErrorService created by RecreateDesigner; holds the message
        /// strings from the last validation.
        /// </summary>
        private IList _ErrorList = new List<Object>();
        /// <summary>
        /// Replaced on each RecreateDesigner call; NrValidationErrors and Text act on the current
        /// instance.
        /// </summary>
        WorkflowDesigner _WFDesigner;

        public delegate void ModelChangedEventHandler(object sender, EventArgs e);
        public event ModelChangedEventHandler ModelChanged;

        /// <summary>
        /// pWorkType picks the template and the samples. pContent is workflow XAML to load; a null
        /// or empty value makes the designer start from the template for the work type instead.
        /// </summary>
        public WFDesigner(string pWorkType, string pContent)
        {
            // Must run first, because grid1 and the two borders used below are created by it.
            this.InitializeComponent();
            this._WorkType = pWorkType;
            if (string.IsNullOrEmpty(this._WorkType))
            {
                this._WorkType = string.Empty;
            }
            // After this step, matching is exact and case-sensitive. For example,
            // "PROC-CHANNEL-IN" becomes "PROC_CHANNEL_IN" and matches, while "proc_channel_in"
            // does not.
            this._WorkType = this._WorkType.Replace("-", "_");
            DesignerMetadata DM = new DesignerMetadata();
            // Registers the standard designers for the built-in activities, so the toolbox items
            // below can be shown and edited on the canvas.
            DM.Register();
            ToolboxControl TBC = this.GetToolboxControl();
            Grid.SetColumn(TBC, 0);
            this.grid1.Children.Add(TBC);
            if(string.IsNullOrEmpty(pContent) == true)
            {
                this.RecreateDesigner(GetActivityEmpty());
            }
            else
            {
                this.RecreateDesigner(pContent);
            }
        }

        public int NrValidationErrors
        {
            get
            {
                // Running validation makes the designer report through the published
                // ValidationErrorService, which refills _ErrorList. The count read next comes from
                // that list, so it depends on that report having arrived.
                _WFDesigner.Context.Services.GetService<ValidationService>().ValidateWorkflow();
                return _ErrorList.Count;
            }
        }
        
        public string Sample01
        {
            get
            {
                // Only the channel-in, channel-out and setting-tag types have a sample.
                // Download-xml and every other type, including the EFD ones, yield an empty
                // string.
                if (this._WorkType.Equals("PROC_CHANNEL_IN") == true)
                {
                    return Resource.PROC_CHANNEL_IN_SAMPLE_01;
                }
                if (this._WorkType.Equals("PROC_CHANNEL_OUT") == true)
                {
                    return Resource.PROC_CHANNEL_OUT_SAMPLE_01;
                }
                if (this._WorkType.Equals("PROC_DOWNLOAD_XML") == true)
                {
                    return string.Empty;
                }
                if (this._WorkType.Equals("PROC_SETTING_TAG") == true)
                {
                    return Resource.PROC_SETTING_TAG_SAMPLE_01;
                }
                return string.Empty;
            }
        }

        public string Sample02
        {
            get
            {
                // Same mapping as Sample01, but it returns the second sample resource.
                if (this._WorkType.Equals("PROC_CHANNEL_IN") == true)
                {
                    return Resource.PROC_CHANNEL_IN_SAMPLE_02;
                }
                if (this._WorkType.Equals("PROC_CHANNEL_OUT") == true)
                {
                    return Resource.PROC_CHANNEL_OUT_SAMPLE_02;
                }
                if (this._WorkType.Equals("PROC_DOWNLOAD_XML") == true)
                {
                    return string.Empty;
                }
                if (this._WorkType.Equals("PROC_SETTING_TAG") == true)
                {
                    return Resource.PROC_SETTING_TAG_SAMPLE_02;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a toolbox entry from a type's full name and assembly name, using the short type
        /// name as the display name.
        /// </summary>
        private ToolboxItemWrapper GetToolboxItemWrapper(Type t)
        {
            var type = t;
            var TIW = new ToolboxItemWrapper(type.FullName, type.Assembly.FullName, null, type.Name);
            return TIW;
        }

        private ToolboxControl GetToolboxControl()
        {
            // The nested braces are only scope blocks. TC is reused for each category, and each
            // category is added to the toolbox once it is filled.
            ToolboxControl TBC = new ToolboxControl();
            {
                ToolboxCategory TC = new ToolboxCategory("Tipos de Fluxo");
                {
                    TC.Add(new ToolboxItemWrapper(typeof(Flowchart), "Fluxo em Mapa"));
                    TC.Add(new ToolboxItemWrapper(typeof(FlowDecision), "Objeto de Decisão"));
                    TC.Add(new ToolboxItemWrapper(typeof(Sequence), "Fluxo em Sequência"));
                    TBC.Categories.Add(TC);
                }
                TC = new ToolboxCategory("Lógicas");
                {
                    TC.Add(new ToolboxItemWrapper(typeof(If), "Condição SE"));
                    // The factory type is listed instead of ForEach<T>, so dropping it creates a
                    // ForEach with its body already set up. Switch<> is likewise left open, so its
                    // type argument is chosen when it is dropped.
                    TC.Add(new ToolboxItemWrapper(typeof(System.Activities.Core.Presentation.Factories.ForEachWithBodyFactory<>), "Loop em Lista"));
                    TC.Add(new ToolboxItemWrapper(typeof(Switch<>), "Comutar SE"));
                    TC.Add(new ToolboxItemWrapper(typeof(While), "Enquanto faça"));
                    TC.Add(new ToolboxItemWrapper(typeof(DoWhile), "Faça enquanto"));
                    TBC.Categories.Add(TC);
                }
                TC = new ToolboxCategory("Atribuição");
                {
                    TC.Add(new ToolboxItemWrapper(typeof(Assign), "Atribuir valor"));
                    TBC.Categories.Add(TC);
                }
                TC = new ToolboxCategory("Erros");
                {
                    TC.Add(new ToolboxItemWrapper(typeof(TryCatch), "Tratar Exceções"));
                    TBC.Categories.Add(TC);
                }
            }
            return TBC;
        }

        /// <summary>
        /// Maps the normalized work type to the XAML template a new workflow starts from. An empty
        /// or unrecognized work type falls through to the channel-out template.
        /// </summary>
        private string GetActivityEmpty()
        {
            if (this._WorkType.Equals("PROC_CHANNEL_IN") == true)
            {
                return Resource.PROC_CHANNEL_IN;
            }
            if (this._WorkType.Equals("PROC_CHANNEL_OUT") == true)
            {
                return Resource.PROC_CHANNEL_OUT;
            }
            if (this._WorkType.Equals("PROC_DOWNLOAD_XML") == true)
            {
                return Resource.PROC_DOWNLOAD_XML;
            }
            if (this._WorkType.Equals("PROC_SETTING_TAG") == true)
            {
                return Resource.PROC_SETTING_TAG;
            }
            // The EFD ICMS IPI types map to resources named without underscores. For example,
            // "PROC-EFD-ICMS-IPI-C100" is normalized to "PROC_EFD_ICMS_IPI_C100" and returns
            // PROC_EFDICMSIPIC100.
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_1105"))
            {
                return Resource.PROC_EFDICMSIPI1105;
            }
            if(this._WorkType.Equals("PROC_EFD_ICMS_IPI_1110"))
            {
                return Resource.PROC_EFDICMSIPI1110;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_1923"))
            {
                return Resource.PROC_EFDICMSIPI1923;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_B020"))
            {
                return Resource.PROC_EFDICMSIPIB020;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_C100"))
            {
                return Resource.PROC_EFDICMSIPIC100;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_E313"))
            {
                return Resource.PROC_EFDICMSIPIE313;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_C113"))
            {
                return Resource.PROC_EFDICMSIPIC113;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_C116"))
            {
                return Resource.PROC_EFDICMSIPIC116;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_C176"))
            {
                return Resource.PROC_EFDICMSIPIC176;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_C465"))
            {
                return Resource.PROC_EFDICMSIPIC465;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_C800"))
            {
                return Resource.PROC_EFDICMSIPIC800;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_D100"))
            {
                return Resource.PROC_EFDICMSIPID100;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_E113"))
            {
                return Resource.PROC_EFDICMSIPIE113;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_E240"))
            {
                return Resource.PROC_EFDICMSIPIE240;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_E531"))
            {
                return Resource.PROC_EFDICMSIPIE531;
            }
            if (this._WorkType.Equals("PROC_EFD_ICMS_IPI_G130"))
            {
                return Resource.PROC_EFDICMSIPIG130;
            }
            return Resource.PROC_CHANNEL_OUT;
        }

        /// <summary>
        /// Re-raises the designer's event with this control as sender, so listeners never need a
        /// reference to the inner WorkflowDesigner.
        /// </summary>
        private void OnModelChanged(object sender, EventArgs e)
        {
            ModelChanged?.Invoke(this, e);
        }

        private void RecreateDesigner(string text)
        {
            // A new designer is built on every call, so the views, the handler and the validation
            // service below are attached again each time.
            _WFDesigner = new WorkflowDesigner();
            _WFDesigner.ModelChanged += new EventHandler(OnModelChanged);
            _WFDesigner.Text = text;
            // Load is skipped for null or empty text, so nothing is parsed in that case.
            if (string.IsNullOrEmpty(_WFDesigner.Text) == false)
            {
                _WFDesigner.Load();
            }
            // Setting the borders' children replaces any views from a previous designer.
            WfDesignerBorder.Child = _WFDesigner.View;
            WfPropertyBorder.Child = _WFDesigner.PropertyInspectorView;
            // Publishing into the new designer's context routes its validation errors into
            // _ErrorList. Each rebuilt designer gets its own service over the same list.
            ValidationErrorService validationService = new WFDesigner.ValidationErrorService(_ErrorList);
            _WFDesigner.Context.Services.Publish<IValidationErrorService>(validationService);
        }

        public string Text
        {
            get
            {
                // Flush writes the designer's current model into Text, so edits made on the canvas
                // are included in the returned XAML.
                _WFDesigner.Flush();
                return _WFDesigner.Text;
            }
            set
            {
                // Setting Text does not edit the current model; it discards the designer and
                // builds a new one from the given XAML.
                RecreateDesigner(value);
            }
        }
    }
}
