namespace util.fiscal.io
{
    using System;

    /// <summary>
    /// Gravidade de uma mensagem: E = erro, W = aviso, S = sucesso/informação.
    /// </summary>
    public enum enuSeverity
    {
        E,
        W,
        S
    }

    /// <summary>
    /// Mensagem de retorno de uma função (tipo, número, texto, exceção e ajuda ao usuário).
    /// Também chega da API em JSON (MessageList), por isso tem construtor vazio e propriedades públicas.
    /// </summary>
    public class clsMessage
    {
        /// <summary>
        /// Gravidade "E", "W" ou "S"
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Código da mensagem (ex.: "9999", "656", "NOTFOUND")
        /// </summary>
        public string Number { get; set; }

        /// <summary>
        /// Texto da mensagem
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Exceção que originou a mensagem (pode ser nula)
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Exception TExpection { get; set; }

        /// <summary>
        /// Chave da ajuda ao usuário ligada à mensagem
        /// </summary>
        public string UserHelp { get; set; }

        /// <summary>
        /// Construtor vazio (desserialização)
        /// </summary>
        public clsMessage()
        {
        }

        /// <summary>
        /// Construtor
        /// </summary>
        /// <param name="pType">"E", "W" ou "S"</param>
        /// <param name="pNumber">Código da mensagem</param>
        /// <param name="pMessage">Texto</param>
        /// <param name="pException">Exceção de origem</param>
        /// <param name="pUserHelp">Chave de ajuda ao usuário</param>
        public clsMessage(string pType, string pNumber, string pMessage, Exception pException = null, string pUserHelp = "")
        {
            this.Type = pType;
            this.Number = pNumber;
            this.Message = pMessage;
            this.TExpection = pException;
            this.UserHelp = pUserHelp;
        }

        /// <summary>
        /// Define a chave de ajuda ao usuário
        /// </summary>
        public void funcSetUserHelp(string pUserHelp)
        {
            this.UserHelp = pUserHelp;
        }

        public override string ToString()
        {
            return this.Message;
        }
    }
}
