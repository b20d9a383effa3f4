/*
 * Code-behind for a XAML-defined workflow activity with the same argument shape as ProcSettingTag:
 * one DFeInScopeModel in, and the strings Etiqueta and Comentario out. Construction loads this
 * type's own XAML body, which is what sets it apart from ProcSettingTag. The properties only store
 * the argument objects that body binds to.
 */
namespace wpf.fiscal.io
{
    using System.Activities;
    using System.Activities.XamlIntegration;
    using System.Runtime.InteropServices;
    using data.fiscal.io;

    /// <summary>
    /// Lógica de interação para ProcSettingTagModel01.xam
    /// </summary>
    [ComVisible(false)]
    public partial class ProcSettingTagModel01 : Activity
    {
        InArgument<DFeInScopeModel> _DFe;
        OutArgument<string> _Etiqueta;
        OutArgument<string> _Comentario;

        /// <summary>
        /// The type passed here selects the XAML for ProcSettingTagModel01, and the flag keeps it
        /// from being loaded twice.
        /// </summary>
        partial void BeforeInitializeComponent(ref bool isInitialized)
        {
            if (isInitialized)
            {
                return;
            }
            ActivityXamlServices.InitializeComponent(typeof(global::wpf.fiscal.io.ProcSettingTagModel01), this);
            isInitialized = true;
        }
    
        public ProcSettingTagModel01()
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
        public OutArgument<string> Etiqueta 
        {
            get 
            {
                return this._Etiqueta;
            }
            set
            {
                this._Etiqueta = value;
            }
        }
        public OutArgument<string> Comentario 
        {
            get 
            {
                return this._Comentario;
            }
            set
            {
                this._Comentario = value;
            }
        }
    }
}
