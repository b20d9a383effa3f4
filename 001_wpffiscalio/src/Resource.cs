namespace wpf.fiscal.io
{
    using System.IO;

    /// <summary>
    /// Modelos de workflow (XAML) por tipo de trabalho, com a assinatura de argumentos que o
    /// serviço passa ao executar cada tipo. Cada modelo é o arquivo PROC_*.xaml embutido no
    /// assembly como recurso "wpf.fiscal.io.&lt;nome&gt;.xaml" e é lido a cada acesso.
    /// </summary>
    internal static class Resource
    {
        /// <summary>
        /// Lê o texto de um modelo embutido pelo nome, sem a extensão.
        /// </summary>
        private static string funcGetXaml(string pName)
        {
            using (Stream varStream = typeof(Resource).Assembly.GetManifestResourceStream("wpf.fiscal.io." + pName + ".xaml"))
            using (StreamReader varReader = new StreamReader(varStream))
            {
                return varReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Modelo PROC_CHANNEL_IN.xaml
        /// </summary>
        internal static string PROC_CHANNEL_IN
        {
            get { return funcGetXaml("PROC_CHANNEL_IN"); }
        }

        /// <summary>
        /// Modelo PROC_CHANNEL_IN_SAMPLE_01.xaml
        /// </summary>
        internal static string PROC_CHANNEL_IN_SAMPLE_01
        {
            get { return funcGetXaml("PROC_CHANNEL_IN_SAMPLE_01"); }
        }

        /// <summary>
        /// Modelo PROC_CHANNEL_IN_SAMPLE_02.xaml
        /// </summary>
        internal static string PROC_CHANNEL_IN_SAMPLE_02
        {
            get { return funcGetXaml("PROC_CHANNEL_IN_SAMPLE_02"); }
        }

        /// <summary>
        /// Modelo PROC_CHANNEL_OUT.xaml
        /// </summary>
        internal static string PROC_CHANNEL_OUT
        {
            get { return funcGetXaml("PROC_CHANNEL_OUT"); }
        }

        /// <summary>
        /// Modelo PROC_CHANNEL_OUT_SAMPLE_01.xaml
        /// </summary>
        internal static string PROC_CHANNEL_OUT_SAMPLE_01
        {
            get { return funcGetXaml("PROC_CHANNEL_OUT_SAMPLE_01"); }
        }

        /// <summary>
        /// Modelo PROC_CHANNEL_OUT_SAMPLE_02.xaml
        /// </summary>
        internal static string PROC_CHANNEL_OUT_SAMPLE_02
        {
            get { return funcGetXaml("PROC_CHANNEL_OUT_SAMPLE_02"); }
        }

        /// <summary>
        /// Modelo PROC_DOWNLOAD_XML.xaml
        /// </summary>
        internal static string PROC_DOWNLOAD_XML
        {
            get { return funcGetXaml("PROC_DOWNLOAD_XML"); }
        }

        /// <summary>
        /// Modelo PROC_SETTING_TAG.xaml
        /// </summary>
        internal static string PROC_SETTING_TAG
        {
            get { return funcGetXaml("PROC_SETTING_TAG"); }
        }

        /// <summary>
        /// Modelo PROC_SETTING_TAG_SAMPLE_01.xaml
        /// </summary>
        internal static string PROC_SETTING_TAG_SAMPLE_01
        {
            get { return funcGetXaml("PROC_SETTING_TAG_SAMPLE_01"); }
        }

        /// <summary>
        /// Modelo PROC_SETTING_TAG_SAMPLE_02.xaml
        /// </summary>
        internal static string PROC_SETTING_TAG_SAMPLE_02
        {
            get { return funcGetXaml("PROC_SETTING_TAG_SAMPLE_02"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPI1105.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPI1105
        {
            get { return funcGetXaml("PROC_EFDICMSIPI1105"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPI1110.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPI1110
        {
            get { return funcGetXaml("PROC_EFDICMSIPI1110"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPI1923.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPI1923
        {
            get { return funcGetXaml("PROC_EFDICMSIPI1923"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIB020.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIB020
        {
            get { return funcGetXaml("PROC_EFDICMSIPIB020"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIC100.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIC100
        {
            get { return funcGetXaml("PROC_EFDICMSIPIC100"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIC113.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIC113
        {
            get { return funcGetXaml("PROC_EFDICMSIPIC113"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIC116.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIC116
        {
            get { return funcGetXaml("PROC_EFDICMSIPIC116"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIC176.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIC176
        {
            get { return funcGetXaml("PROC_EFDICMSIPIC176"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIC465.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIC465
        {
            get { return funcGetXaml("PROC_EFDICMSIPIC465"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIC800.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIC800
        {
            get { return funcGetXaml("PROC_EFDICMSIPIC800"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPID100.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPID100
        {
            get { return funcGetXaml("PROC_EFDICMSIPID100"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIE113.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIE113
        {
            get { return funcGetXaml("PROC_EFDICMSIPIE113"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIE240.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIE240
        {
            get { return funcGetXaml("PROC_EFDICMSIPIE240"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIE313.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIE313
        {
            get { return funcGetXaml("PROC_EFDICMSIPIE313"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIE531.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIE531
        {
            get { return funcGetXaml("PROC_EFDICMSIPIE531"); }
        }

        /// <summary>
        /// Modelo PROC_EFDICMSIPIG130.xaml
        /// </summary>
        internal static string PROC_EFDICMSIPIG130
        {
            get { return funcGetXaml("PROC_EFDICMSIPIG130"); }
        }
    }
}
