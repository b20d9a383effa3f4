namespace util.fiscal.io
{
    using System;

    /// <summary>
    /// Valor nomeado devolvido por uma função dentro de um clsReturn.
    /// </summary>
    public class clsValue
    {
        /// <summary>
        /// Nome do valor (ex.: "Object", "ProcType", "NSU")
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Objeto guardado
        /// </summary>
        public object ObjDoc { get; set; }

        /// <summary>
        /// Valor em texto do objeto guardado
        /// </summary>
        public string Value
        {
            get { return ObjDoc == null ? null : Convert.ToString(ObjDoc); }
            set { ObjDoc = value; }
        }

        /// <summary>
        /// Construtor vazio
        /// </summary>
        public clsValue()
        {
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="pName">Nome</param>
        /// <param name="pObject">Objeto</param>
        public clsValue(string pName, object pObject)
        {
            this.Name = pName;
            this.ObjDoc = pObject;
        }
    }
}
