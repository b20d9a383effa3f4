/*
 * Carries one status update for a panel: whether to show it, which panel it targets, message text,
 * progress, error and warning flags, an optional image and button, reflected methods with argument
 * arrays, and untyped object slots. The constructors fill three common shapes: visibility only, a
 * busy message, or a summary taken from a clsReturn.
 */
namespace util.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Reflection;
    using System.Windows.Forms;

    public class clsTaskStatus
    {
        public bool Show;

        public enPanelName FormName = enPanelName.Undefined;

        public string Message01 = "";

        public string Message02 = "";

        public bool Progress;

        /// <summary>
        /// Exibe imagem no painel
        /// </summary>
        public Image Image;

        /// <summary>
        /// Mensagem de erro
        /// </summary>
        public bool Error;

        /// <summary>
        /// Mensagem amarela
        /// </summary>
        public bool Warning;

        /// <summary>
        /// Exibe botão na mensagem
        /// </summary>
        public string ButtonText = "";

        public string FormAction = string.Empty;

        public LinkLabelLinkClickedEventHandler Event;

        public MethodInfo Action01;

        public object[] Paramt01;

        public MethodInfo Action02;

        public object[] Paramt02;

        public MethodInfo Action03;

        public object[] Paramt03;

        /// <summary>
        /// Both lists are created with the object, so they start empty rather than null.
        /// </summary>
        public List<clsObjData> TotalList = new List<clsObjData>();

        public List<object> ParameterList = new List<object>();

        public clsReturn Return;

        public object ObjectList;

        public object ObjectItem;

        public int PanelHeight;

        public bool Reload;

        /// <summary>
        /// Construtor
        /// </summary>
        public clsTaskStatus()
        {
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="pShow"></param>
        public clsTaskStatus(bool pShow)
        {
            this.Show = pShow;
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="pMessage01"></param>
        public clsTaskStatus(string pMessage01)
        {
            // A plain message is treated as work in progress, so Show and Progress are both
            // switched on.
            this.Show = true;
            this.Progress = true;
            this.Message01 = pMessage01;
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="pclsReturn"></param>
        public clsTaskStatus(clsReturn pclsReturn)
        {
            // Only the first message of the clsReturn goes into Message01, and Message02 stays
            // empty. A null argument throws a NullReferenceException at the FirstMessage call,
            // after Return has already been set.
            this.Return = pclsReturn;
            this.Show = true;
            this.Message01 = pclsReturn.FirstMessage();
            this.Warning = pclsReturn.HasWarning;
            this.Error = pclsReturn.HasError;
        }
    }
}
