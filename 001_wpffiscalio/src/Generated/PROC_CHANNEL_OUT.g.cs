// Generated half of the partial activity ProcChannelOut (the XAML build writes it from PROC_CHANNEL_OUT.xaml):
// InitializeComponent, which calls the BeforeInitializeComponent of the hand-written half and
// otherwise loads the PROC_CHANNEL_OUT.g.xaml manifest resource into this instance.
#pragma warning disable 1591

namespace wpf.fiscal.io {
    
    
    public partial class ProcChannelOut : global::System.ComponentModel.ISupportInitialize {
        
        private bool _contentLoaded;
        
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        public void InitializeComponent() {
            if ((this._contentLoaded == true)) {
                return;
            }
            this._contentLoaded = true;
            bool isInitialized = false;
            this.BeforeInitializeComponent(ref isInitialized);
            if ((isInitialized == true)) {
                this.AfterInitializeComponent();
                return;
            }
            string resourceName = this.FindResource();
            global::System.IO.Stream initializeXaml = typeof(ProcChannelOut).Assembly.GetManifestResourceStream(resourceName);
            global::System.Xml.XmlReader xmlReader = null;
            global::System.Xaml.XamlReader reader = null;
            global::System.Xaml.XamlObjectWriter objectWriter = null;
            try {
                global::System.Xaml.XamlSchemaContext schemaContext = XamlStaticHelperNamespace._XamlStaticHelper.SchemaContext;
                xmlReader = global::System.Xml.XmlReader.Create(initializeXaml);
                global::System.Xaml.XamlXmlReaderSettings readerSettings = new global::System.Xaml.XamlXmlReaderSettings();
                readerSettings.LocalAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                readerSettings.AllowProtectedMembersOnRoot = true;
                reader = new global::System.Xaml.XamlXmlReader(xmlReader, schemaContext, readerSettings);
                global::System.Xaml.XamlObjectWriterSettings writerSettings = new global::System.Xaml.XamlObjectWriterSettings();
                writerSettings.RootObjectInstance = this;
                writerSettings.AccessLevel = global::System.Xaml.Permissions.XamlAccessLevel.PrivateAccessTo(typeof(ProcChannelOut));
                objectWriter = new global::System.Xaml.XamlObjectWriter(schemaContext, writerSettings);
                global::System.Xaml.XamlServices.Transform(reader, objectWriter);
            }
            finally {
                if ((xmlReader != null)) {
                    ((global::System.IDisposable)(xmlReader)).Dispose();
                }
                if ((reader != null)) {
                    ((global::System.IDisposable)(reader)).Dispose();
                }
                if ((objectWriter != null)) {
                    ((global::System.IDisposable)(objectWriter)).Dispose();
                }
            }
            this.AfterInitializeComponent();
        }
        
        partial void BeforeInitializeComponent(ref bool isInitialized);

        partial void AfterInitializeComponent();

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        private string FindResource() {
            string[] resources = typeof(ProcChannelOut).Assembly.GetManifestResourceNames();
            for (int i = 0; (i < resources.Length); i = (i + 1)) {
                string resource = resources[i];
                if ((resource.Contains(".PROC_CHANNEL_OUT.g.xaml") || resource.Equals("PROC_CHANNEL_OUT.g.xaml"))) {
                    return resource;
                }
            }
            throw new global::System.InvalidOperationException("Resource not found.");
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        void global::System.ComponentModel.ISupportInitialize.BeginInit() {
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        void global::System.ComponentModel.ISupportInitialize.EndInit() {
            this.InitializeComponent();
        }
    }
}

#pragma warning restore 1591
