namespace util.fiscal.io
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Retorno padrão das funções: lista de mensagens (E/W/S) e lista de valores nomeados.
    /// </summary>
    public class clsReturn
    {
        /// <summary>
        /// Mensagens na ordem em que foram adicionadas
        /// </summary>
        public List<clsMessage> Messages { get; set; } = new List<clsMessage>();

        /// <summary>
        /// Valores nomeados na ordem em que foram adicionados (nomes podem repetir)
        /// </summary>
        public List<clsValue> Values { get; set; } = new List<clsValue>();

        /// <summary>
        /// Indica que a ação foi concluída (definido pela função)
        /// </summary>
        public bool ActionDone { get; set; }

        /// <summary>
        /// Indica que a execução parou por falta de saldo
        /// </summary>
        public bool HasNoBalance { get; set; }

        /// <summary>
        /// Indica que o usuário (ou o portal) cancelou a ação
        /// </summary>
        public bool UserCancel { get; set; }

        /// <summary>
        /// Identificador do registro de erro enviado à API (gerado no primeiro envio)
        /// </summary>
        public string ApiRefGuid { get; set; }

        #region MENSAGENS

        /// <summary>
        /// Há alguma mensagem de erro ("E"). Um valor atribuído vale até a próxima mudança nas mensagens.
        /// </summary>
        public bool HasError
        {
            get { return _HasError ?? funcHasType(enuSeverity.E); }
            set { _HasError = value; }
        }
        private bool? _HasError;

        /// <summary>
        /// Há alguma mensagem de aviso ("W"). Um valor atribuído vale até a próxima mudança nas mensagens.
        /// </summary>
        public bool HasWarning
        {
            get { return _HasWarning ?? funcHasType(enuSeverity.W); }
            set { _HasWarning = value; }
        }
        private bool? _HasWarning;

        private void funcResetFlags()
        {
            _HasError = null;
            _HasWarning = null;
        }

        /// <summary>
        /// Há alguma mensagem, de qualquer tipo
        /// </summary>
        public bool HasMessage()
        {
            return Messages != null && Messages.Any(r => r != null);
        }

        private bool funcHasType(enuSeverity pSeverity)
        {
            return Messages != null && Messages.Any(r => r != null && clsFunction.IsEqual(r.Type, pSeverity.ToString(), true));
        }

        /// <summary>
        /// Há alguma mensagem com este código
        /// </summary>
        public bool funcHasNumber(string pNumber)
        {
            return Messages != null && Messages.Any(r => r != null && clsFunction.IsEqual(r.Number, pNumber, true));
        }

        /// <summary>
        /// Adiciona uma mensagem
        /// </summary>
        public void AddMessage(clsMessage pclsMessage)
        {
            if (pclsMessage == null) return;
            if (Messages == null) Messages = new List<clsMessage>();
            Messages.Add(pclsMessage);
            funcResetFlags();
        }

        /// <summary>
        /// Insere uma mensagem na posição dada (0 = a primeira)
        /// </summary>
        public void AddMessage(int pIndex, clsMessage pclsMessage)
        {
            if (pclsMessage == null) return;
            if (Messages == null) Messages = new List<clsMessage>();
            Messages.Insert(Math.Max(0, Math.Min(pIndex, Messages.Count)), pclsMessage);
            funcResetFlags();
        }

        /// <summary>
        /// Adiciona uma mensagem a partir do tipo, código e texto
        /// </summary>
        public void Add(string pType, string pNumber, string pMessage, Exception pException = null)
        {
            AddMessage(new clsMessage(pType, pNumber, pMessage, pException, ""));
        }

        /// <summary>
        /// Adiciona um erro ("E") com a mensagem da exceção
        /// </summary>
        public void AddException(Exception pException)
        {
            if (pException == null) return;
            AddMessage(new clsMessage(enuSeverity.E.ToString(), "9999", pException.Message, pException, ""));
        }

        /// <summary>
        /// Adiciona um erro ("E") de código 9999
        /// </summary>
        public void AddError(string pMessage)
        {
            Add(enuSeverity.E.ToString(), "9999", pMessage);
        }

        /// <summary>
        /// Adiciona um erro ("E") de código 9999 com a exceção de origem
        /// </summary>
        public void AddError(string pMessage, Exception pException)
        {
            Add(enuSeverity.E.ToString(), "9999", pMessage, pException);
        }

        /// <summary>
        /// Adiciona um erro ("E") com código
        /// </summary>
        public void AddError(string pNumber, string pMessage, Exception pException = null)
        {
            Add(enuSeverity.E.ToString(), pNumber, pMessage, pException);
        }

        /// <summary>
        /// Adiciona um aviso ("W") de código 9999
        /// </summary>
        public void AddWarn(string pMessage)
        {
            Add(enuSeverity.W.ToString(), "9999", pMessage);
        }

        /// <summary>
        /// Adiciona um aviso ("W") com código
        /// </summary>
        public void AddWarn(string pNumber, string pMessage)
        {
            Add(enuSeverity.W.ToString(), pNumber, pMessage);
        }

        /// <summary>
        /// Copia as mensagens e os valores de outro retorno (os valores vão depois dos já presentes)
        /// </summary>
        public void AddRange(clsReturn pclsReturn)
        {
            if (pclsReturn == null) return;
            AddRange(pclsReturn.Messages);
            AddRange(pclsReturn.Values);
        }

        /// <summary>
        /// Copia uma lista de mensagens
        /// </summary>
        public void AddRange(IEnumerable<clsMessage> pMessages)
        {
            if (pMessages == null) return;
            foreach (clsMessage varItem in pMessages.ToList()) AddMessage(varItem);
        }

        /// <summary>
        /// Copia uma lista de valores
        /// </summary>
        public void AddRange(IEnumerable<clsValue> pValues)
        {
            if (pValues == null) return;
            foreach (clsValue varItem in pValues.ToList()) AddValue(varItem);
        }

        /// <summary>
        /// Transforma os erros em avisos
        /// </summary>
        public void SetAsWarn()
        {
            if (Messages == null) return;
            foreach (clsMessage varItem in Messages.Where(r => r != null && clsFunction.IsEqual(r.Type, enuSeverity.E.ToString(), true)))
            {
                varItem.Type = enuSeverity.W.ToString();
            }
            funcResetFlags();
        }

        /// <summary>
        /// Texto da primeira mensagem
        /// </summary>
        public string FirstMessage()
        {
            return Messages?.FirstOrDefault(r => r != null)?.Message;
        }

        /// <summary>
        /// Texto da primeira mensagem de erro
        /// </summary>
        public string FirstErrorMessage()
        {
            return Messages?.FirstOrDefault(r => r != null && clsFunction.IsEqual(r.Type, enuSeverity.E.ToString(), true))?.Message;
        }

        /// <summary>
        /// Texto da primeira mensagem de aviso
        /// </summary>
        public string FirstWarningMessage()
        {
            return Messages?.FirstOrDefault(r => r != null && clsFunction.IsEqual(r.Type, enuSeverity.W.ToString(), true))?.Message;
        }

        /// <summary>
        /// Texto das mensagens de erro, uma por linha
        /// </summary>
        public string funcGetMessageResult()
        {
            if (Messages == null) return "";
            return string.Join(Environment.NewLine, Messages.Where(r => r != null && clsFunction.IsEqual(r.Type, enuSeverity.E.ToString(), true)).Select(r => r.Message));
        }

        /// <summary>
        /// Texto de todas as mensagens, uma por linha
        /// </summary>
        /// <param name="pWithNumber">Antepõe o código a cada mensagem: "[9999] texto"</param>
        public string funcGetAllMessageResult(bool pWithNumber = false)
        {
            if (Messages == null) return "";
            return string.Join(Environment.NewLine, Messages.Where(r => r != null)
                .Select(r => pWithNumber && !clsFunction.IsEmpty(r.Number) ? "[" + r.Number + "] " + r.Message : r.Message));
        }

        /// <summary>
        /// Remove todas as mensagens
        /// </summary>
        public void ClearMessages()
        {
            Messages = new List<clsMessage>();
            funcResetFlags();
        }

        /// <summary>
        /// Remove as mensagens com este código
        /// </summary>
        public void ClearMessages(string pNumber)
        {
            if (Messages == null) return;
            Messages.RemoveAll(r => r != null && clsFunction.IsEqual(r.Number, pNumber, true));
            funcResetFlags();
        }

        #endregion

        #region VALORES

        /// <summary>
        /// Adiciona um valor
        /// </summary>
        public void AddValue(clsValue pclsValue)
        {
            if (pclsValue == null) return;
            if (Values == null) Values = new List<clsValue>();
            Values.Add(pclsValue);
        }

        /// <summary>
        /// Adiciona um valor nomeado
        /// </summary>
        public void AddValue(string pName, object pObject)
        {
            AddValue(new clsValue(pName, pObject));
        }

        /// <summary>
        /// Adiciona um valor; pReplace = true tira antes os valores de mesmo nome
        /// </summary>
        public void AddValue(clsValue pclsValue, bool pReplace)
        {
            if (pclsValue == null) return;
            if (pReplace) ClearValues(pclsValue.Name);
            AddValue(pclsValue);
        }

        private clsValue funcFindValue(string pName)
        {
            return Values?.LastOrDefault(r => r != null && clsFunction.IsEqual(r.Name, pName, true));
        }

        /// <summary>
        /// Há um valor com algum destes nomes
        /// </summary>
        public bool HasValue(params string[] pNames)
        {
            return pNames != null && pNames.Any(r => funcFindValue(r) != null);
        }

        /// <summary>
        /// Texto do último valor com este nome (null se não houver)
        /// </summary>
        public string GetValue(string pName)
        {
            return funcFindValue(pName)?.Value;
        }

        /// <summary>
        /// Objeto do último valor com este nome (null se não houver)
        /// </summary>
        public object GetObject(string pName)
        {
            return funcFindValue(pName)?.ObjDoc;
        }

        /// <summary>
        /// Objeto do último valor com este nome, convertido para T (default se não houver ou for de outro tipo)
        /// </summary>
        public T GetObject<T>(string pName)
        {
            object varObject = GetObject(pName);
            if (varObject is T varTyped) return varTyped;
            return default(T);
        }

        /// <summary>
        /// Remove todos os valores
        /// </summary>
        public void ClearValues()
        {
            Values = new List<clsValue>();
        }

        /// <summary>
        /// Remove os valores com este nome
        /// </summary>
        public void ClearValues(string pName)
        {
            ClearValues(new List<string> { pName });
        }

        /// <summary>
        /// Remove os valores com estes nomes
        /// </summary>
        public void ClearValues(List<string> pNames)
        {
            if (Values == null || pNames == null) return;
            Values.RemoveAll(r => r != null && pNames.Any(n => clsFunction.IsEqual(r.Name, n, true)));
        }

        #endregion

        /// <summary>
        /// Limpa mensagens e valores
        /// </summary>
        public void Clear()
        {
            ClearMessages();
            ClearValues();
        }
    }
}
