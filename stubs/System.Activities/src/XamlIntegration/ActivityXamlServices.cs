// Stand-in for System.Activities.XamlIntegration.ActivityXamlServices of the Windows Workflow
// Foundation (WF4) run time, which Mono does not ship. Loading a stored workflow reads only its
// signature: the x:Members of the root Activity element.
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace System.Activities.XamlIntegration
{
    public static class ActivityXamlServices
    {
        private const string _XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

        /// <summary>
        /// Reads the workflow XAML from the stream. Each x:Property under x:Members becomes an
        /// argument: Type="InArgument(x:String)" is an In argument of x:String, likewise
        /// OutArgument and InOutArgument; a property of another kind is not an argument. XAML that
        /// is not XML throws XmlException, as WF4 throws on unreadable XAML.
        /// </summary>
        public static Activity Load(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException(nameof(stream));
            XDocument varDoc = XDocument.Load(stream);
            XNamespace varX = _XamlNs;

            Activity varActivity = new Activity();
            varActivity.varClassName = (string)varDoc.Root.Attribute(varX + "Class");

            XElement varMembers = varDoc.Root.Element(varX + "Members");
            if (varMembers == null) return varActivity;

            foreach (XElement varProperty in varMembers.Elements(varX + "Property"))
            {
                string varType = ((string)varProperty.Attribute("Type") ?? string.Empty).Trim();
                int varParen = varType.IndexOf('(');
                if (varParen <= 0 || !varType.EndsWith(")")) continue;

                string varKind = varType.Substring(0, varParen);
                string varDirection = varKind == "InArgument" ? "In" : varKind == "OutArgument" ? "Out" : varKind == "InOutArgument" ? "InOut" : null;
                if (varDirection == null) continue;

                varActivity.varArgumentList.Add(new clsArgumentInfo
                {
                    Name = (string)varProperty.Attribute("Name"),
                    Direction = varDirection,
                    TypeName = varType.Substring(varParen + 1, varType.Length - varParen - 2)
                });
            }
            return varActivity;
        }
    }
}
