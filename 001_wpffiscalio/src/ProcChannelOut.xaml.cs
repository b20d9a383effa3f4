/*
 * Code-behind for a XAML-defined workflow activity that takes a single DFeInScopeModel and yields
 * the boolean Enviar. Construction loads the XAML body into the instance, and the properties hold
 * the arguments that body reads and writes.
 */
namespace wpf.fiscal.io
{
    using System.Activities;
    using System.Activities.XamlIntegration;
    using System.Runtime.InteropServices;
    using data.fiscal.io;
    using model.audit.fiscal.io;
    /// <summary>
    /// Lógica de interação para ProcChannelOut.xam
    /// </summary>
    [ComVisible(false)]
    public partial class ProcChannelOut : Activity
    {
        InArgument<DFeInScopeModel> _DFe;
        OutArgument<bool> _Enviar;
    
        /// <summary>
        /// Guarded by the flag: the XAML definition is loaded and the flag set only on the first
        /// pass.
        /// </summary>
        partial void BeforeInitializeComponent(ref bool isInitialized)
        {
            if (isInitialized)
            {
                return;
            }
            ActivityXamlServices.InitializeComponent(typeof(global::wpf.fiscal.io.ProcChannelOut), this);
            isInitialized = true;
        }
    
        public ProcChannelOut()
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
        public OutArgument<bool> Enviar 
        {
            get 
            {
                return this._Enviar;
            }
            set
            {
                this._Enviar = value;
            }
        }
    }
}
