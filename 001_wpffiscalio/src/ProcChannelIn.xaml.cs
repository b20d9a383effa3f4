/*
 * Code-behind for a workflow activity whose body is defined in XAML. It receives a list of
 * DFeInScopeModel documents and reports a boolean named Receber. Constructing the activity loads
 * that XAML body into the instance, and the two properties hold the argument slots the body binds
 * to.
 */
namespace wpf.fiscal.io
{
    using System.Activities;
    using System.Activities.Presentation.Metadata;
    using System.Activities.XamlIntegration;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using data.fiscal.io;

    /// <summary>
    /// Lógica de interação para ProcChannelIn.xam
    /// </summary>
    [ComVisible(false)]
    public partial class ProcChannelIn : Activity
    {
        InArgument<IList<DFeInScopeModel>> _DFe;
        OutArgument<bool> _Receber;
    
        /// <summary>
        /// Loads the XAML definition only while the flag is false and then sets the flag, so a
        /// second pass leaves the instance untouched.
        /// </summary>
        partial void BeforeInitializeComponent(ref bool isInitialized)
        {
            if (isInitialized)
            {
                return;
            }
            ActivityXamlServices.InitializeComponent(typeof(global::wpf.fiscal.io.ProcChannelIn), this);
            isInitialized = true;
        }
    
        public ProcChannelIn()
        {
            this.InitializeComponent();
        }
        
        public InArgument<IList<DFeInScopeModel>> DFe 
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
        public OutArgument<bool> Receber 
        {
            get 
            {
                return this._Receber;
            }
            set
            {
                this._Receber = value;
            }
        }
    }
}
