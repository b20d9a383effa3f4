// Stand-in for System.Activities.Activity of the Windows Workflow Foundation (WF4) run time, which
// Mono does not ship. It holds only the signature of a stored workflow: the arguments its XAML
// declares under x:Members. It runs none of the workflow's steps.
using System.Collections.Generic;

namespace System.Activities
{
    /// <summary>
    /// A workflow loaded from XAML by ActivityXamlServices.Load. Keeps the declared arguments
    /// (name, direction In/Out/InOut and the type name written in the XAML).
    /// </summary>
    public class Activity
    {
        internal List<clsArgumentInfo> varArgumentList = new List<clsArgumentInfo>();

        /// <summary>
        /// The x:Class name of the stored workflow, when it has one.
        /// </summary>
        internal string varClassName;

        internal Activity() { }
    }

    /// <summary>
    /// One x:Property of the workflow: Name="BlockLine" Type="InArgument(x:String)" gives
    /// direction "In" and type name "x:String".
    /// </summary>
    internal class clsArgumentInfo
    {
        internal string Name;
        internal string Direction;
        internal string TypeName;
    }
}
