/*
 * Checks that each designer template stored as a string resource in wpf.fiscal.io declares exactly
 * the arguments listed for its work type in _Expected. For each key the test reads the matching
 * non-public static property by reflection, parses it as XML and turns each x:Members/x:Property
 * into a "Direction Name Type" string through funcResolve. It then sorts that list and compares it
 * with the sorted expected list. funcDFe and funcEfd build the expected strings in that same form.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Xunit;

namespace fiscal.io.Tests.wpf
{
    /// <summary>
    /// The designer's starting templates (wpf.fiscal.io Resource) must declare the arguments that
    /// clsWorkFlowService passes to and reads from each work type. The templates are read as XML
    /// from the wpf assembly, so no WPF or System.Activities type is loaded (Mono has neither).
    /// </summary>
    public class ResourceTemplateTest
    {
        const string cDFe = "data.fiscal.io.DFeInScopeModel, data.fiscal.io";
        const string cDoc = "data.fiscal.io.Document, data.fiscal.io";

        // funcIsToIntegrateAsync / funcGetTagCodeDocNoteAsync: "DFe" in; Receber, Enviar, Baixar,
        // Etiqueta, Comentario out.
        static string[] funcDFe(params string[] pOuts)
        {
            // For example, funcDFe("Out Receber System.Boolean") gives two entries: "In DFe
            // data.fiscal.io.DFeInScopeModel, data.fiscal.io" and "Out Receber System.Boolean".
            var varList = new List<string> { "In DFe " + cDFe };
            varList.AddRange(pOuts);
            return varList.ToArray();
        }

        // funcCheckEfdIcmsRoleAsync: BlockLine, AuditRole, EfdDocLine, XmlDocLine in; PularRegra out.
        static string[] funcEfd(string pDocLine)
        {
            // The order here does not matter because both lists are sorted before comparison;
            // pDocLine "clsEfdIcmsIpi002C100DocLine" yields "In EfdDocLine
            // model.audit.fiscal.io.clsEfdIcmsIpi002C100DocLine, model.audit.fiscal.io".
            return new[] { "In BlockLine System.String", "In AuditRole System.String", "Out PularRegra System.Boolean",
                "In XmlDocLine " + cDoc, "In EfdDocLine model.audit.fiscal.io." + pDocLine + ", model.audit.fiscal.io" };
        }

        /// <summary>
        /// Each key must match a Resource property name exactly; for an unknown key GetProperty
        /// returns null and the GetValue call throws. A template that has no key here is never
        /// checked.
        /// </summary>
        static readonly Dictionary<string, string[]> _Expected = new Dictionary<string, string[]>
        {
            { "PROC_CHANNEL_IN", funcDFe("Out Receber System.Boolean") },
            { "PROC_CHANNEL_IN_SAMPLE_01", funcDFe("Out Receber System.Boolean") },
            { "PROC_CHANNEL_IN_SAMPLE_02", funcDFe("Out Receber System.Boolean") },
            { "PROC_CHANNEL_OUT", funcDFe("Out Enviar System.Boolean") },
            { "PROC_CHANNEL_OUT_SAMPLE_01", funcDFe("Out Enviar System.Boolean") },
            { "PROC_CHANNEL_OUT_SAMPLE_02", funcDFe("Out Enviar System.Boolean") },
            { "PROC_DOWNLOAD_XML", funcDFe("Out Baixar System.Boolean") },
            { "PROC_SETTING_TAG", funcDFe("Out Etiqueta System.String", "Out Comentario System.String") },
            { "PROC_SETTING_TAG_SAMPLE_01", funcDFe("Out Etiqueta System.String", "Out Comentario System.String") },
            { "PROC_SETTING_TAG_SAMPLE_02", funcDFe("Out Etiqueta System.String", "Out Comentario System.String") },
            { "PROC_EFDICMSIPI1105", funcEfd("clsEfdIcmsIpi0131105DocLine") },
            { "PROC_EFDICMSIPI1110", funcEfd("clsEfdIcmsIpi0141110DocLine") },
            { "PROC_EFDICMSIPI1923", funcEfd("clsEfdIcmsIpi0151923DocLine") },
            { "PROC_EFDICMSIPIB020", funcEfd("clsEfdIcmsIpi001B020DocLine") },
            { "PROC_EFDICMSIPIC100", funcEfd("clsEfdIcmsIpi002C100DocLine") },
            { "PROC_EFDICMSIPIC113", funcEfd("clsEfdIcmsIpi003C113DocLine") },
            { "PROC_EFDICMSIPIC116", funcEfd("clsEfdIcmsIpi003C116DocLine") },
            { "PROC_EFDICMSIPIC176", funcEfd("clsEfdIcmsIpi004C176DocLine") },
            { "PROC_EFDICMSIPIC465", funcEfd("clsEfdIcmsIpi005C465DocLine") },
            { "PROC_EFDICMSIPIC800", funcEfd("clsEfdIcmsIpi006C800DocLine") },
            { "PROC_EFDICMSIPID100", funcEfd("clsEfdIcmsIpi007D100DocLine") },
            { "PROC_EFDICMSIPIE113", funcEfd("clsEfdIcmsIpi008E113DocLine") },
            { "PROC_EFDICMSIPIE240", funcEfd("clsEfdIcmsIpi009E240DocLine") },
            { "PROC_EFDICMSIPIE313", funcEfd("clsEfdIcmsIpi010E313DocLine") },
            { "PROC_EFDICMSIPIE531", funcEfd("clsEfdIcmsIpi011E531DocLine") },
            { "PROC_EFDICMSIPIG130", funcEfd("clsEfdIcmsIpi012G130DocLine") },
        };

        /// <summary>
        /// Resolves "InArgument(p:T)" against the template's xmlns declarations to "In" and the CLR
        /// type; a prefix that names no loadable type gives null.
        /// </summary>
        static Type funcResolve(XmlElement pProperty, out string pDirection)
        {
            // Trace: "OutArgument(x:Boolean)" gives '(' at index 11, direction "OutArgument" with
            // "Argument" removed is "Out", and the inner text splits into prefix "x" and name
            // "Boolean".
            string varType = pProperty.GetAttribute("Type");
            int varOpen = varType.IndexOf('(');
            pDirection = varType.Substring(0, varOpen).Replace("Argument", "");
            // Subtracting 2 drops both the '(' and the closing ')'; the text inside is expected to
            // be a single prefix:name pair.
            string[] varName = varType.Substring(varOpen + 1, varType.Length - varOpen - 2).Split(':');
            // GetNamespaceOfPrefix searches ancestor elements too, so prefixes declared on the
            // root Activity element resolve.
            string varXmlns = pProperty.GetNamespaceOfPrefix(varName[0]);
            if (varXmlns == "http://schemas.microsoft.com/winfx/2006/xaml")
                return Type.GetType("System." + varName[1]);
            // clr-namespace:NS;assembly=ASM
            string[] varParts = varXmlns.Substring("clr-namespace:".Length).Split(new[] { ";assembly=" }, StringSplitOptions.None);
            return Type.GetType(varParts[0] + "." + varName[1] + ", " + varParts[1]);
        }

        [Fact]
        public void EachTemplateDeclaresTheArgumentsTheServicePassesForItsWorkType()
        {
            // The true argument makes GetType throw when Resource is missing, instead of returning
            // null and failing later.
            Type varResource = Assembly.Load("wpf.fiscal.io").GetType("wpf.fiscal.io.Resource", true);
            foreach (var varItem in _Expected)
            {
                // The Resource properties are static and not public, which is why these binding
                // flags are needed.
                string varXaml = (string)varResource.GetProperty(varItem.Key, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
                var varDoc = new XmlDocument();
                varDoc.LoadXml(varXaml);
                var varNs = new XmlNamespaceManager(varDoc.NameTable);
                varNs.AddNamespace("x", "http://schemas.microsoft.com/winfx/2006/xaml");
                Assert.Equal("Activity", varDoc.DocumentElement.LocalName);

                var varFound = new List<string>();
                // The XPath counts only Property elements under the root's own Members element.
                foreach (XmlElement varProperty in varDoc.SelectNodes("/*/x:Members/x:Property", varNs))
                {
                    Type varType = funcResolve(varProperty, out string varDirection);
                    // A null type fails with the template key and the argument name in the
                    // message.
                    Assert.True(varType != null, varItem.Key + ": type of " + varProperty.GetAttribute("Name") + " not found");
                    // Types from the core library (the assembly of string) are written by full
                    // name alone; all others get ", AssemblyName" appended, matching the two forms
                    // of the expected strings.
                    string varTypeName = varType.Assembly == typeof(string).Assembly ? varType.FullName : varType.FullName + ", " + varType.Assembly.GetName().Name;
                    varFound.Add(varDirection + " " + varProperty.GetAttribute("Name") + " " + varTypeName);
                }
                // The copy keeps Sort from reordering the arrays held in the static _Expected
                // dictionary.
                var varWanted = new List<string>(varItem.Value);
                varWanted.Sort();
                varFound.Sort();
                // Comparing the joined strings, each prefixed with the key, catches missing, extra
                // or mistyped arguments and shows the whole list for that template in one failure
                // message.
                Assert.Equal(varItem.Key + ": " + string.Join("; ", varWanted), varItem.Key + ": " + string.Join("; ", varFound));
            }
        }
    }
}
