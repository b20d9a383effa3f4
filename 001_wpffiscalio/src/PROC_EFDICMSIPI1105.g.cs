#pragma warning disable 1591

namespace wpf.fiscal.io {
    
    
    /// <summary>
    /// ProcEfdIcmsIpi1105
    /// </summary>
    [global::System.Runtime.InteropServices.ComVisible(false)]
    public class ProcEfdIcmsIpi1105 : global::System.Activities.Activity, global::System.ComponentModel.ISupportInitialize {
        
        private bool _contentLoaded;
        
        private global::System.Activities.InArgument<string> _BlockLine;
        
        private global::System.Activities.InArgument<string> _AuditRole;
        
        private global::System.Activities.OutArgument<bool> _PularRegra;
        
        private global::System.Activities.InArgument<data.fiscal.io.Document> _XmlDocLine;
        
        private global::System.Activities.InArgument<model.audit.fiscal.io.clsEfdIcmsIpi0131105DocLine> _EfdDocLine;
        
        private void BeforeInitializeComponent(ref bool isInitialized) {
            if (isInitialized) {
                return;
            }
            global::System.Activities.XamlIntegration.ActivityXamlServices.InitializeComponent(typeof(ProcEfdIcmsIpi1105), this);
            isInitialized = true;
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        public ProcEfdIcmsIpi1105() {
            InitializeComponent();
        }
        
        public global::System.Activities.InArgument<string> BlockLine {
            get {
                return _BlockLine;
            }
            set {
                _BlockLine = value;
            }
        }
        
        public global::System.Activities.InArgument<string> AuditRole {
            get {
                return _AuditRole;
            }
            set {
                _AuditRole = value;
            }
        }
        
        public global::System.Activities.OutArgument<bool> PularRegra {
            get {
                return _PularRegra;
            }
            set {
                _PularRegra = value;
            }
        }
        
        public global::System.Activities.InArgument<data.fiscal.io.Document> XmlDocLine {
            get {
                return _XmlDocLine;
            }
            set {
                _XmlDocLine = value;
            }
        }
        
        public global::System.Activities.InArgument<model.audit.fiscal.io.clsEfdIcmsIpi0131105DocLine> EfdDocLine {
            get {
                return _EfdDocLine;
            }
            set {
                _EfdDocLine = value;
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            bool initializeComponentIsInitialized = false;
            BeforeInitializeComponent(ref initializeComponentIsInitialized);
            if (initializeComponentIsInitialized) {
                return;
            }
            string resourceName = FindResource();
            global::System.IO.Stream current = typeof(ProcEfdIcmsIpi1105).Assembly.GetManifestResourceStream(resourceName);
            global::System.Xml.XmlReader xmlReader = null;
            global::System.Xaml.XamlReader xamlReader = null;
            global::System.Xaml.XamlObjectWriter objectWriter = null;
            try {
                global::System.Xaml.XamlSchemaContext schema = XamlStaticHelperNamespace._XamlStaticHelper.SchemaContext;
                xmlReader = global::System.Xml.XmlReader.Create(current);
                global::System.Xaml.XamlXmlReaderSettings settings = new global::System.Xaml.XamlXmlReaderSettings();
                settings.LocalAssembly = global::System.Reflection.Assembly.GetExecutingAssembly();
                settings.AllowProtectedMembersOnRoot = true;
                xamlReader = new global::System.Xaml.XamlXmlReader(xmlReader, schema, settings);
                global::System.Xaml.XamlObjectWriterSettings objectSettings = new global::System.Xaml.XamlObjectWriterSettings();
                objectSettings.RootObjectInstance = this;
                objectSettings.AccessLevel = global::System.Xaml.Permissions.XamlAccessLevel.PrivateAccessTo(typeof(ProcEfdIcmsIpi1105));
                objectWriter = new global::System.Xaml.XamlObjectWriter(schema, objectSettings);
                global::System.Xaml.XamlServices.Transform(xamlReader, objectWriter);
            }
            finally {
                if ((xmlReader != null)) {
                    ((global::System.IDisposable)(xmlReader)).Dispose();
                }
                if ((xamlReader != null)) {
                    ((global::System.IDisposable)(xamlReader)).Dispose();
                }
                if ((objectWriter != null)) {
                    ((global::System.IDisposable)(objectWriter)).Dispose();
                }
            }
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        private string FindResource() {
            foreach (string name in typeof(ProcEfdIcmsIpi1105).Assembly.GetManifestResourceNames()) {
                if (name.Contains(".PROC_EFDICMSIPI1105.g.xaml") || name.Equals("PROC_EFDICMSIPI1105.g.xaml")) {
                    return name;
                }
            }
            throw new global::System.InvalidOperationException("Resource not found.");
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        void global::System.ComponentModel.ISupportInitialize.BeginInit() {
        }
        
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
        void global::System.ComponentModel.ISupportInitialize.EndInit() {
            InitializeComponent();
        }
    }
}

#pragma warning restore 1591
