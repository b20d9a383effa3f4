using data.fiscal.io;
using System;
using System.ComponentModel;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Reflection;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using XamlStaticHelperNamespace;

namespace wpf.fiscal.io
{
    /// <summary>
    /// Deve retornar true ou false para indicar se deve enviar o documento
    /// </summary>
    [ComVisible(false)]
    public class ProcChannelOutModel01 : Activity , ISupportInitialize
    {
        #region Attributes

        private bool _contentLoaded;
        InArgument<DFeInScopeModel> _DFe;
        OutArgument<bool> _Enviar;
        #endregion


        #region Constructor

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        public ProcChannelOutModel01()
        {
            this.InitializeComponent();
        }
        
        #endregion


        #region Properties

        /// <summary>
        /// Registro do documento em foco
        /// </summary>
        public InArgument<DFeInScopeModel> DFe
        {
            get
            {
                return _DFe;
            }
            set
            {
                _DFe = value;
            }
        }

        /// <summary>
        /// Resposta indicativa de uso (true) ou não uso (false)
        /// do documento na operação WSSaida.Run
        /// </summary>
        public OutArgument<bool> Enviar
        {
            get
            {
                return _Enviar;
            }
            set
            {
                _Enviar = value;
            }
        }
        #endregion


        #region Methods
        private void BeforeInitializeComponent(ref bool isInitialized)
        {
            if (isInitialized)
            {
                return;
            }
            ActivityXamlServices.InitializeComponent(typeof(ProcChannelOutModel01), this);
            isInitialized = true;
        }

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        [DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            bool isInitialized = false;
            this.BeforeInitializeComponent(ref isInitialized);
            
            if (isInitialized)
            {
                return;
            }

            // XamlReader/XamlWriter used instead of activated XamlReader.Load() to data-bind local activity arguments
            // (so that XAML file may appear in the same project as custom activity)
            string resourceName = this.FindResource();
            System.IO.Stream s = typeof(ProcChannelOutModel01).Assembly.GetManifestResourceStream(resourceName);
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(s))
                using (System.Xaml.XamlReader xamlReader = new System.Xaml.XamlXmlReader(xmlReader, _XamlStaticHelper.SchemaContext, new System.Xaml.XamlXmlReaderSettings { LocalAssembly = Assembly.GetExecutingAssembly(), AllowProtectedMembersOnRoot = true }))
                        using (System.Xaml.XamlWriter xamlWriter = new System.Xaml.XamlObjectWriter(_XamlStaticHelper.SchemaContext, new System.Xaml.XamlObjectWriterSettings { RootObjectInstance = this, AccessLevel = System.Xaml.Permissions.XamlAccessLevel.PrivateAccessTo(typeof(ProcChannelOutModel01)) }))
                        {
                            System.Xaml.XamlServices.Transform(xamlReader, xamlWriter);
                        }
        }

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        #pragma warning disable 0108 // implicit hiding
        private string FindResource()
        {
            var xamlPath = ".PROC_CHANNEL_OUT_SAMPLE_01.g.xaml";

            foreach (var r in typeof(ProcChannelOutModel01).Assembly.GetManifestResourceNames())
            {
                if (r.Contains(xamlPath) || r.Equals("PROC_CHANNEL_OUT_SAMPLE_01.g.xaml"))
                {
                    return r;
                }
            }
            throw new InvalidOperationException("Resource not found.");
        }

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        void System.ComponentModel.ISupportInitialize.BeginInit()
        {
        }

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        #pragma warning restore 0108 // implicit hiding
        void System.ComponentModel.ISupportInitialize.EndInit()
        {
            this.InitializeComponent();
        }
        #endregion
    }
}
