using System;
using System.Activities;
using System.Reflection;
using System.ComponentModel;
using System.Diagnostics;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using model.audit.fiscal.io;
using data.fiscal.io;
using System.Activities.XamlIntegration;
using XamlStaticHelperNamespace;

namespace wpf.fiscal.io
{
    /// <summary>
    /// Valida se o nivel do documento está de acordo
    /// com a regra e com o nível declarado para o campo
    /// nível da linha 010 do documento EFD. Considera o
    /// registro em registros gerados tanto para uma EFD
    /// Original quando possa vir de uma EFD Retificadora
    /// e função da alteração nas datas
    /// </summary>
    [ComVisible(false)]
    public class ProcEfdIcmsIpiB020 : Activity, ISupportInitialize
    {
        #region Attributes

        private bool _contentLoaded;
        InArgument<String> _BlockLine;
        InArgument<String> _AuditRole;
        OutArgument<Boolean> _PularRegra;
        InArgument<Document> _XmlDocLine;
        InArgument<clsEfdIcmsIpi001B020DocLine> _EfdDocLine;

        #endregion


        #region Constructor

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        public ProcEfdIcmsIpiB020()
        {
            this.InitializeComponent();
        }

        #endregion


        #region Properties

        /// <summary>
        /// Identificador do bloco para o registro do log no banco de dados
        /// Utilizar valor fixo: "EFD_ICMSIPI"
        /// </summary>
        public InArgument<String> BlockLine
        {
            get
            {
                return _BlockLine;
            }
            set
            {
                _BlockLine = value;
            }
        }

        /// <summary>
        /// Indica se deve pular o uso desta regra. Deve obter de Properties em ProcessControl
        /// </summary>
        public InArgument<String> AuditRole
        {
            get
            {
                return _AuditRole;
            }
            set
            {
                _AuditRole = value;
            }
        }

        /// <summary>
        /// Indica se a aplicação desta regra deve ser ignorada (true) ou aplicada.
        /// Obter de: Properties
        /// </summary>
        public OutArgument<Boolean> PularRegra
        {
            get
            {
                return _PularRegra;
            }
            set
            {
                _PularRegra = value;
            }
        }

        /// <summary>
        /// Documento considerado na apuração
        /// </summary>
        public InArgument<Document> XmlDocLine
        {
            get
            {
                return _XmlDocLine;
            }
            set
            {
                _XmlDocLine = value;
            }
        }

        /// <summary>
        /// Linha em retenção de documento fiscal de terceiros em um determinado período
        /// Aplicar regras tendo como origem do registro as linhas de documentos fiscais (C100)
        /// tipo B020 informado em períodos anteriores.
        /// Obter de: Properties
        /// </summary>
        public InArgument<clsEfdIcmsIpi001B020DocLine> EfdDocLine
        {
            get
            {
                return _EfdDocLine;
            }
            set
            {
                _EfdDocLine = value;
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
            ActivityXamlServices.InitializeComponent(typeof(ProcEfdIcmsIpiB020), this);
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
            System.IO.Stream s = typeof(ProcEfdIcmsIpiB020).Assembly.GetManifestResourceStream(resourceName);
            using (System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(s))
                using (System.Xaml.XamlReader xamlReader = new System.Xaml.XamlXmlReader(xmlReader, _XamlStaticHelper.SchemaContext, new System.Xaml.XamlXmlReaderSettings { LocalAssembly = Assembly.GetExecutingAssembly(), AllowProtectedMembersOnRoot = true }))
                        using (System.Xaml.XamlWriter xamlWriter = new System.Xaml.XamlObjectWriter(_XamlStaticHelper.SchemaContext, new System.Xaml.XamlObjectWriterSettings { RootObjectInstance = this, AccessLevel = System.Xaml.Permissions.XamlAccessLevel.PrivateAccessTo(typeof(ProcEfdIcmsIpiB020)) }))
                        {
                            System.Xaml.XamlServices.Transform(xamlReader, xamlWriter);
                        }
        }

        [GeneratedCode("XamlBuildTask", "17.0.0.0")]
        #pragma warning disable 0108 // implicit hiding
        private string FindResource()
        {
            var xamlPath = ".PROC_EFDICMSIPIB020.g.xaml";

            foreach (var r in typeof(ProcEfdIcmsIpiB020).Assembly.GetManifestResourceNames())
            {
                if (r.Contains(xamlPath) || r.Equals("PROC_EFDICMSIPIB020.g.xaml"))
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
