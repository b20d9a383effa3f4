// Stand-in for System.Activities.WorkflowInvoker of the Windows Workflow Foundation (WF4) run time,
// which Mono does not ship. It checks the inputs against the workflow's declared arguments the way
// WF4 does, runs no step of the workflow and returns its out-arguments at their default values:
// the workflow takes no decision here.
using System.Collections.Generic;
using System.Linq;

namespace System.Activities
{
    public static class WorkflowInvoker
    {
        /// <summary>
        /// Every input must name an In or InOut argument of the workflow and fit its type, else
        /// ArgumentException (as WF4 throws). Returns every Out and InOut argument: an InOut
        /// argument keeps the value passed in, an Out argument has the default of its type
        /// (false for x:Boolean, 0 for numbers, null otherwise).
        /// </summary>
        public static IDictionary<string, object> Invoke(Activity workflow, IDictionary<string, object> inputs)
        {
            if (workflow == null) throw new ArgumentNullException(nameof(workflow));
            inputs = inputs ?? new Dictionary<string, object>();

            foreach (KeyValuePair<string, object> varInput in inputs)
            {
                clsArgumentInfo varArg = workflow.varArgumentList.FirstOrDefault(a => a.Name == varInput.Key);
                if (varArg == null || varArg.Direction == "Out")
                {
                    throw new ArgumentException("The values provided for the root activity's arguments did not satisfy the root activity's requirements: "
                        + "the argument '" + varInput.Key + "' is not an input argument of the workflow '" + workflow.varClassName + "'.", nameof(inputs));
                }
                if (varInput.Value != null && !funcFitsType(varInput.Value.GetType(), varArg.TypeName))
                {
                    throw new ArgumentException("The values provided for the root activity's arguments did not satisfy the root activity's requirements: "
                        + "the value of '" + varInput.Key + "' is a " + varInput.Value.GetType().Name + ", the argument takes " + varArg.TypeName + ".", nameof(inputs));
                }
            }

            Dictionary<string, object> varOutputs = new Dictionary<string, object>();
            foreach (clsArgumentInfo varArg in workflow.varArgumentList)
            {
                if (varArg.Direction == "Out")
                {
                    varOutputs[varArg.Name] = funcGetDefault(varArg.TypeName);
                }
                else if (varArg.Direction == "InOut")
                {
                    object varValue;
                    varOutputs[varArg.Name] = inputs.TryGetValue(varArg.Name, out varValue) ? varValue : funcGetDefault(varArg.TypeName);
                }
            }
            return varOutputs;
        }

        /// <summary>
        /// Compares the local type name of the XAML (after the prefix, before any generic
        /// argument list: "scg:List(dfi:Item)" gives "List") with the value's type, its base types
        /// and interfaces. "x:Object" takes anything.
        /// </summary>
        private static bool funcFitsType(Type pType, string pTypeName)
        {
            string varName = funcLocalName(pTypeName);
            if (string.IsNullOrEmpty(varName) || varName == "Object") return true;

            Type varXType = funcGetXamlType(pTypeName);
            if (varXType != null) return varXType.IsAssignableFrom(pType);

            for (Type varType = pType; varType != null; varType = varType.BaseType)
            {
                if (funcStripArity(varType.Name) == varName) return true;
            }
            return pType.GetInterfaces().Any(i => funcStripArity(i.Name) == varName);
        }

        private static object funcGetDefault(string pTypeName)
        {
            Type varType = funcGetXamlType(pTypeName);
            if (varType != null && varType.IsValueType) return Activator.CreateInstance(varType);
            return null;
        }

        /// <summary>
        /// The XAML language types (x:String, x:Boolean, x:Int32, ...), which map to CLR types.
        /// </summary>
        private static Type funcGetXamlType(string pTypeName)
        {
            if (pTypeName == null || !pTypeName.StartsWith("x:")) return null;
            switch (funcLocalName(pTypeName))
            {
                case "String": return typeof(string);
                case "Boolean": return typeof(bool);
                case "Int16": return typeof(short);
                case "Int32": return typeof(int);
                case "Int64": return typeof(long);
                case "Double": return typeof(double);
                case "Single": return typeof(float);
                case "Decimal": return typeof(decimal);
                case "Char": return typeof(char);
                case "Byte": return typeof(byte);
                case "DateTime": return typeof(DateTime);
                case "TimeSpan": return typeof(TimeSpan);
                default: return null;
            }
        }

        private static string funcLocalName(string pTypeName)
        {
            if (pTypeName == null) return null;
            string varName = pTypeName;
            int varParen = varName.IndexOf('(');
            if (varParen >= 0) varName = varName.Substring(0, varParen);
            int varColon = varName.IndexOf(':');
            if (varColon >= 0) varName = varName.Substring(varColon + 1);
            return varName.Trim();
        }

        private static string funcStripArity(string pName)
        {
            int varTick = pName.IndexOf('`');
            return varTick >= 0 ? pName.Substring(0, varTick) : pName;
        }
    }
}
