// Generated half of the workflow activities: the schema-context helper the XAML build
// (XamlBuildTask) writes once per assembly, "_" + assembly name + ".g.cs". Every activity's
// InitializeComponent reads its *.g.xaml resource through this SchemaContext.
#pragma warning disable 1591

namespace XamlStaticHelperNamespace {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("XamlBuildTask", "17.0.0.0")]
    internal class _XamlStaticHelper {
        
        private static global::System.WeakReference schemaContextField;
        
        private static global::System.Collections.Generic.IList<global::System.Reflection.Assembly> assemblyListField;
        
        internal static global::System.Xaml.XamlSchemaContext SchemaContext {
            get {
                global::System.Xaml.XamlSchemaContext xsc = null;
                if ((schemaContextField != null)) {
                    xsc = ((global::System.Xaml.XamlSchemaContext)(schemaContextField.Target));
                    if ((xsc != null)) {
                        return xsc;
                    }
                }
                if ((AssemblyList.Count > 0)) {
                    xsc = new global::System.Xaml.XamlSchemaContext(AssemblyList);
                }
                else {
                    xsc = new global::System.Xaml.XamlSchemaContext();
                }
                schemaContextField = new global::System.WeakReference(xsc);
                return xsc;
            }
        }
        
        internal static global::System.Collections.Generic.IList<global::System.Reflection.Assembly> AssemblyList {
            get {
                if ((assemblyListField == null)) {
                    assemblyListField = LoadAssemblies();
                }
                return assemblyListField;
            }
        }
        
        private static global::System.Collections.Generic.IList<global::System.Reflection.Assembly> LoadAssemblies() {
            global::System.Collections.Generic.IList<global::System.Reflection.Assembly> assemblyList = new global::System.Collections.Generic.List<global::System.Reflection.Assembly>();
            assemblyList.Add(Load("mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            assemblyList.Add(Load("System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            assemblyList.Add(Load("System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            assemblyList.Add(Load("System.Xml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            assemblyList.Add(Load("System.Xaml, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"));
            assemblyList.Add(Load("System.Activities, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"));
            assemblyList.Add(Load("data.fiscal.io, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null"));
            assemblyList.Add(Load("model.audit.fiscal.io, Version=0.0.0.0, Culture=neutral, PublicKeyToken=null"));
            assemblyList.Add(global::System.Reflection.Assembly.GetExecutingAssembly());
            return assemblyList;
        }
        
        private static global::System.Reflection.Assembly Load(string assemblyNameVal) {
            global::System.Reflection.AssemblyName assemblyName = new global::System.Reflection.AssemblyName(assemblyNameVal);
            byte[] publicKeyToken = assemblyName.GetPublicKeyToken();
            global::System.Reflection.Assembly asm = null;
            try {
                asm = global::System.Reflection.Assembly.Load(assemblyName.FullName);
            }
            catch (global::System.Exception ) {
                global::System.Reflection.AssemblyName shortName = new global::System.Reflection.AssemblyName(assemblyName.Name);
                if ((publicKeyToken != null)) {
                    shortName.SetPublicKeyToken(publicKeyToken);
                }
                asm = global::System.Reflection.Assembly.Load(shortName);
            }
            return asm;
        }
    }
}

#pragma warning restore 1591
