/*
 * Code-behind for a XAML-defined workflow activity that receives one DFeInScopeModel and returns
 * the boolean Baixar. Construction loads the XAML body, and the properties carry the in and out
 * arguments it binds to.
 */
namespace wpf.fiscal.io
{
    using System.Activities;
    using System.Activities.XamlIntegration;
    using System.Runtime.InteropServices;
    using data.fiscal.io;

    /// <summary>
    /// Lógica de interação para ProcDownloadXml.xam
    /// </summary>
    [ComVisible(false)]
    public partial class ProcDownloadXml : Activity
    {
        InArgument<DFeInScopeModel> _DFe;
        OutArgument<bool> _Baixar;
    
        /// <summary>
        /// Skips loading when the flag is already true; otherwise it loads the XAML once and marks
        /// it done.
        /// </summary>
        partial void BeforeInitializeComponent(ref bool isInitialized)
        {
            if (isInitialized)
            {
                return;
            }
            ActivityXamlServices.InitializeComponent(typeof(global::wpf.fiscal.io.ProcDownloadXml), this);
            isInitialized = true;
        }
    
        public ProcDownloadXml()
        {
            this.InitializeComponent();
        }
        
        public InArgument<DFeInScopeModel> DFe 
        {
            get 
            {
                return this._DFe;
            }
            set
            {
                this._DFe = value;
            }
        }
        public OutArgument<bool> Baixar 
        {
            get 
            {
                return this._Baixar;
            }
            set
            {
                this._Baixar = value;
            }
        }
    }
}
