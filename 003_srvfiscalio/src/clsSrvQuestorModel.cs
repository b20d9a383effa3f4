/*
 * Defines clsSrvQuestorModel, a plain data holder with one settable string property, Token, and no
 * methods or checks of its own.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Data.OleDb;
using System.Security.Cryptography;
using System.Web.UI.WebControls;
using System.Net.NetworkInformation;

using util.fiscal.io;
using data.fiscal.io;
using Newtonsoft.Json;

namespace srv.fiscal.io
{
  #region Zalsaria Scre Questor Model

  public class clsSrvQuestorModel
  {
    public string Token { get; set; }
  }
  #endregion
}
