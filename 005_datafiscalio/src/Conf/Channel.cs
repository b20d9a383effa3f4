/*
 * Holds the settings of one exchange channel as a flat set of string properties, one per column,
 * so every value is kept as text, including ports, hours, frequencies and switches. The connection
 * fields of every channel type sit side by side on the same object rather than in separate
 * classes. Beyond the columns, the class has three helpers that read or copy it and write nothing
 * back: a display name derived from TypeInt, a description built from an e-mail box, and a shallow
 * copy for callers that need an independent object to modify.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace data.fiscal.io
{
    /// <summary>
    /// An exchange channel (key ID): Proposal SENDER or RECEIV, TypeInt FOLDER, EMAIL, FTP, APIWEB,
    /// APISOC, CDRIVE, OMIE, MLIVRE, BLING, QUESTOR, ONVIO or PLUGIN, the connection fields of each
    /// type (prefixes Folder_, Email_, Ftp_, ...), the document and event switches ("X" = on) and the
    /// EDI file settings.
    /// </summary>
    public class Channel
    {
        /// <summary>
        /// The key is this single column. The linked tables ChannelFilial, ChannelHttpHeader,
        /// ChannelPointer and ChannelScope each key on a Channel column paired with a second
        /// column, so one channel can own many rows in each of them.
        /// </summary>
        [Key]
        public string ID { get; set; }
        public string Description { get; set; }
        public string Proposal { get; set; }
        public string TypeInt { get; set; }
        public string Machine { get; set; }
        public string RunOnServer { get; set; }
        public string Frequency { get; set; }
        public string ForAllCompanies { get; set; }
        public string IsAutoCreated { get; set; }
        public string ChannelAdHoc { get; set; }
        public string BatchNum { get; set; }
        /// <summary>The external system (ExtSyst.ID) the channel serves, if any.</summary>
        public string ExtSystId { get; set; }
        public string WorkFlowIdent { get; set; }
        public string Trace_Active { get; set; }
        public string NewCleanPathChar { get; set; }
        public string DocIn { get; set; }
        public string DocInTagReplc { get; set; }
        public string DocInTagValue { get; set; }
        public string DocInXmlJurVal { get; set; }
        /// <summary>"X": an incoming XML that fails validation is downloaded again (no manifestation).</summary>
        public string DocInNoValDown { get; set; }
        /// <summary>"X": a valid incoming XML gets a status query.</summary>
        public string DocInValdQuery { get; set; }
        public string DocOut { get; set; }
        public string DocOutOnlyValid { get; set; }
        public string DocOutQuarHours { get; set; }
        public string DocOutFisXmlFile { get; set; }
        public string DocOutFisPdfFile { get; set; }
        public string DocOutNotFisFile { get; set; }
        public string DocOutNotFisPFix { get; set; }
        public string DocOutNotFisDExt { get; set; }
        public string DocOutNotFisSeqc { get; set; }
        public string DocOutNotFisTDig { get; set; }
        public string DocOutConembFile { get; set; }
        public string DocOutConembPFix { get; set; }
        public string DocOutConembDExt { get; set; }
        public string DocOutConembSeqc { get; set; }
        public string DocOutConembTDig { get; set; }
        public string EventFilter { get; set; }
        public string EventIfDocHasXML { get; set; }
        /// <summary>
        /// From here to CFeSatEvt there is one Doc/Evt pair per fiscal document model. Only NFe and
        /// CTe carry the extra Ter and Tom variants, and NFeDist exists only for NFe.
        /// </summary>
        public string NFeDist { get; set; }
        public string NFeDoc { get; set; }
        public string NFeDocTer { get; set; }
        public string NFeDocTom { get; set; }
        public string NFeEvt { get; set; }
        public string NFCeDoc { get; set; }
        public string NFCeEvt { get; set; }
        public string CTeDoc { get; set; }
        public string CTeDocTer { get; set; }
        public string CTeDocTom { get; set; }
        public string CTeEvt { get; set; }
        public string MDFeDoc { get; set; }
        public string MDFeEvt { get; set; }
        public string NFSeDoc { get; set; }
        public string NFSeEvt { get; set; }
        public string CFeSatDoc { get; set; }
        public string CFeSatEvt { get; set; }
        public string Folder_FolderIn { get; set; }
        public string Folder_SubDirIn { get; set; }
        public string Folder_FolderOut { get; set; }
        public string Folder_ActionIn { get; set; }
        public string Folder_UserId { get; set; }
        public string Folder_Password { get; set; }
        public string Email_Protocol { get; set; }
        public string Email_ServerIn { get; set; }
        public string Email_PortIn { get; set; }
        public string Email_SslIn { get; set; }
        public string Email_TlsIn { get; set; }
        public string Email_ServerOut { get; set; }
        public string Email_PortOut { get; set; }
        public string Email_SslOut { get; set; }
        public string Email_TlsOut { get; set; }
        public string Email_UserId { get; set; }
        public string Email_Password { get; set; }
        public string Email_MailBox { get; set; }
        public string Email_From { get; set; }
        public string Email_Subject { get; set; }
        public string Email_ActionIn { get; set; }
        public string Email_OAuth20 { get; set; }
        public string Email_OAuthPublic { get; set; }
        public string Ftp_Protocol { get; set; }
        public string Ftp_Server { get; set; }
        public string Ftp_Port { get; set; }
        public string Ftp_Ssl { get; set; }
        public string Ftp_Tls { get; set; }
        public string Ftp_UserId { get; set; }
        public string Ftp_Password { get; set; }
        public string Ftp_FolderIn { get; set; }
        public string Ftp_FolderOut { get; set; }
        public string Ftp_ActionIn { get; set; }
        public string HttpSrvIn_IPAddress { get; set; }
        public string HttpSrvIn_Port { get; set; }
        public string HttpSrvOut_Address { get; set; }
        public string SockSrvIn_IPAddress { get; set; }
        public string SockSrvIn_Port { get; set; }
        public string SockSrvOut_IPAddress { get; set; }
        public string SockSrvOut_Port { get; set; }
        public string UrlEndpoint { get; set; }
        public string ClientId { get; set; }
        public string TenantId { get; set; }
        public string CloudDriveOAuthType { get; set; }
        public string CloudDriveClientId { get; set; }
        public string CloudDriveTenantId { get; set; }
        public string CloudDriveUserIdent { get; set; }
        public string CloudDriveFolderIn { get; set; }
        public string CloudDriveSubDirIn { get; set; }
        public string CloudDriveFolderOut { get; set; }
        public string CloudDriveActionIn { get; set; }
        public string OmieAppKey { get; set; }
        public string OmieAppSecret { get; set; }
        public string MLivreUserId { get; set; }
        public string MLivreToken { get; set; }
        public string MLivreUrlQuery { get; set; }
        public string BlingToken { get; set; }
        public string Questor_Ident { get; set; }
        public string Onvio_Confirm { get; set; }
        public string Onvio_HasBoxe { get; set; }
        public string Plugin_Guid { get; set; }

        /// <summary>
        /// Name of the channel type for the trace texts ("Integração via " + name).
        /// </summary>
        public string funcGetTypeDesc()
        {
            // The value is trimmed and upper-cased before matching, so " email ", "Email" and
            // "EMAIL" all reach the same case. A null TypeInt is matched as an empty string, which
            // falls through to the default branch.
            switch ((TypeInt ?? string.Empty).Trim().ToUpper())
            {
                case "FOLDER": return "Diretório";
                case "EMAIL": return "Email";
                case "FTP": return "Ftp";
                case "APIWEB": return "Api Web";
                case "APISOC": return "Api Socket";
                case "CDRIVE": return "CloudDrive";
                case "OMIE": return "Omie";
                case "MLIVRE": return "Mercado Livre";
                case "BLING": return "Bling";
                case "QUESTOR": return "Questor";
                case "ONVIO": return "Onvio";
                // A trace text built with this name reads, for example, "Integração via Extensão"
                // for PLUGIN or "Integração via Mercado Livre" for MLIVRE.
                case "PLUGIN": return "Extensão";
                // An unknown type comes back exactly as stored, with no trimming or case change,
                // so " xyz " returns " xyz ". A null TypeInt returns an empty string rather than
                // null.
                default: return TypeInt ?? string.Empty;
            }
        }

        /// <summary>
        /// Description of a receiving channel created for an e-mail box.
        /// </summary>
        public static string funcGetReceiveDescription(string pEmail)
        {
            // The box name is trimmed and lower-cased, so " CAIXA " gives "Recebimento de caixa".
            // A null or empty argument still returns "Recebimento de " with its trailing space,
            // never null.
            return "Recebimento de " + (pEmail ?? string.Empty).Trim().ToLower();
        }

        /// <summary>
        /// Shallow copy: a new object with the same values.
        /// </summary>
        public Channel GetClone()
        {
            // MemberwiseClone copies each property's reference. Every property of the class is a
            // string, and strings are immutable, so assigning new values on the clone never
            // changes the original object.
            return (Channel)this.MemberwiseClone();
        }
    }
}
