/*
 * Talks to the remote client API under the v1/client path for this installation, and returns an
 * empty result without error whenever the stored contact or installation id is missing.
 * funcSyncAsync fetches the mail addresses assigned to this installation, creates or refreshes a
 * receiving Channel for each one, deletes the auto-created channels the server no longer lists,
 * and then runs the inbound channel sync. The queue methods fetch pending XML or book items for
 * one mailbox and post back which ones were done, so a caller gets the undone batch, processes it,
 * and posts the matching Done model. Each of the five async methods reports through a clsReturn
 * and catches exceptions instead of letting them escape, and the fetch methods put the
 * deserialized model in it under the value name "Object".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using data.fiscal.io;
using Newtonsoft.Json;


namespace srv.fiscal.io.Api
{
	/// <summary>
	/// One pending book entry as returned by queuebook/getundone; every field, the dates included,
	/// arrives as a string and is passed on unparsed.
	/// </summary>
	public class SrvQueueBookModelItem
	{
		public string NSeq { get; set; }
		public string DocKey { get; set; }
		public string Filial { get; set; }
		public string DateRec { get; set; }
		public string UserRec { get; set; }
		public string DateLanc { get; set; }
		public string DocNum { get; set; }
		public string Manifest { get; set; }
		public string DateTime { get; set; }
	}
	/// <summary>
	/// Response of queuebook/getundone; ItemList starts empty, so a body without that key still
	/// gives a list that can be iterated.
	/// </summary>
	public class SrvQueueBookModel
	{
		public string Guid { get; set; }
		public List<SrvQueueBookModelItem> ItemList { get; set; } = new List<SrvQueueBookModelItem>();
	}

	/// <summary>
	/// Body posted to queuebook/postdone, with one string per finished item in DoneList.
	/// </summary>
	public class SrvQueueBookDoneModel
	{
		public string Guid { get; set; }
		public List<string> DoneList { get; set; } = new List<string>();
	}

	/// <summary>
	/// One entry of the channel/getdata response; funcSyncAsync matches it to local channels by
	/// Email and uses Pword as the mailbox password.
	/// </summary>
	public class ClientChannelModel
	{
		public string InsId { get; set; }
		public string CntId { get; set; }
		public string Email { get; set; }
		public string Pword { get; set; }
		public string Type { get; set; }
	}
	
	/// <summary>
	/// One pending XML file from queuexml/getundone; GZip and FileName are passed through exactly
	/// as received.
	/// </summary>
	public class SrvQueueXmlModelItem
	{
		public string NSeq { get; set; }
		public string GZip { get; set; }
		public string FileName { get; set; }
	}
	public class SrvQueueXmlModel
	{
		public string Guid { get; set; }
		public List<SrvQueueXmlModelItem> FileList { get; set; } = new List<SrvQueueXmlModelItem>();
	}

	/// <summary>
	/// Body posted to queuexml/postdone, reporting a status and a message for each processed NSeq.
	/// </summary>
	public class SrvQueueXmlDoneModel
	{
		public string Guid { get; set; }
		public List<SrvQueueXml> DoneList { get; set; } = new List<SrvQueueXml>();
	}
	
	/// <summary>
	/// Fields default to empty strings, so an entry whose status or message is never set is
	/// serialized as an empty string rather than as null.
	/// </summary>
	public class SrvQueueXml
	{
		public string NSeq { get; set; } = string.Empty;
		public string Status { get; set; } = string.Empty;
		public string Message { get; set; } = string.Empty;
	}

	public class clsClientService : clsFiscalApi
	{
        /// <summary>
        /// Path prefix shared by every endpoint URL built below, which is then passed to
        /// funcApiGetAsync or funcApiPostAsync.
        /// </summary>
        const string consApiService = "v1/client";

		/// <summary>
		/// Null when the constructor receives null; each method then loads the configuration and
		/// caches it here, so later calls reuse it.
		/// </summary>
		Configuration _clsConfig;

		private clsDataChannel varDataChannel = new clsDataChannel();
		private clsWorkProcService varclsWorkProcSrv = new clsWorkProcService();
		private clsDataTaskAction varclsDataTaskAction = new clsDataTaskAction();
		private clsDataConfig _clsDataConfig = new clsDataConfig();

		public clsClientService(Configuration pclsConfig)
		{
			_clsConfig = pclsConfig;
		}

		/// <summary>
		/// Returns an empty result without error when ContactId or InstallId is unset or the server
		/// answers NOTFOUND, returns the API's own result on an HTTP error, and records any
		/// exception on the function's result.
		/// </summary>
		public async Task<util.fiscal.io.clsReturn> funcSyncAsync()
		{
			util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

			clsWorkProcService varclsWorkProcService = new clsWorkProcService();

			try
			{
				if (_clsConfig == null)
				{
					_clsConfig = await _clsDataConfig.funcGetItemByKeyAsync();
				}
				if (util.fiscal.io.clsFunction.IsEmpty(_clsConfig.ContactId))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}
				if (util.fiscal.io.clsFunction.IsEmpty(_clsConfig.InstallId))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}
				// This runs before the API call, so the buffer is reset even when the call then
				// fails or returns NOTFOUND.
				await varDataChannel.funcResetBufferAsync();

				//1 Sync Channel
				{
					string url = $"{consApiService}/channel/getdata/{_clsConfig.InstallId}/{_clsConfig.ContactId}";

					util.fiscal.io.clsReturn varclsReturnApi = await funcApiGetAsync(url);

					if (varclsReturnApi.HasError)
					{
						return varclsReturnApi;
					}

					// A NOTFOUND answer returns before the upsert and delete steps, so existing
					// auto-created channels are kept as they are.
					if (varclsReturnApi.funcHasNumber("NOTFOUND"))
					{
						//Retorno vazio sem erro.
						return varclsReturnApi;
					}
					
					HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnApi.GetObject( "HttpResponse" );

					// Read once for the whole batch; it decides how each channel is bound
					// (server-wide or to this machine) and which stale channels this run may
					// delete.
					bool pregIsFiscalServer = await this.varclsWorkProcSrv.funcIsFiscalServerAsync();

					string _response = await this.funcGetResponseContentAsync(varHttpResponse, true);

					List<ClientChannelModel> varObjectList = JsonConvert.DeserializeObject<List<ClientChannelModel>>(_response);

					// A null body becomes an empty list, which leaves nothing to upsert and makes
					// every auto-created channel a deletion candidate below.
					if (varObjectList == null)
					{
						varObjectList = new List<ClientChannelModel>();
					}

					foreach (ClientChannelModel varclsItem in varObjectList)
					{
						bool pregMustInsert = false;

						// The lookup is by the item's email; a null result means a new channel has
						// to be built and inserted.
						Channel varclsChannel = await varDataChannel.funcGetChannelByDocEmailChannelsAsync(varclsItem.Email);

						if (varclsChannel == null)
						{
							varclsChannel = varDataChannel.funcNewChannelAsync("RECEIV");
							// New ids are upper-case GUID strings, for example
							// 3F2504E0-4F89-11D3-9A0C-0305E82C3301.
							varclsChannel.ID = System.Guid.NewGuid().ToString().ToUpper();
							pregMustInsert = true;
						}

						// Description, user id, mailbox, subject and DocInXmlJurVal are
						// overwritten on every sync, so local edits to these fields are lost.
						varclsChannel.Description = "[Automática] " + Channel.funcGetReceiveDescription(varclsItem.Email);
						varclsChannel.Email_UserId = varclsItem.Email;
						varclsChannel.Email_MailBox = varclsItem.Email;
						varclsChannel.Email_Subject = string.Empty;
						varclsChannel.DocInXmlJurVal = "X";

						// Addresses in the mailbox.example domain have the full IMAP setup forced
						// on every sync (SSL, port 993, the DELE action and the server's
						// password); other addresses keep their settings and only get the defaults
						// below.
						if (util.fiscal.io.clsFunction.Contains(varclsItem.Email, "@mailbox.example"))
						{
							varclsChannel.TypeInt = "EMAIL";
							varclsChannel.Email_Protocol = "IMAP";
							varclsChannel.Email_ServerIn = "mailbox.example";
							varclsChannel.Email_PortIn = "993";
							varclsChannel.Email_SslIn = "X";
							varclsChannel.Email_ActionIn = "DELE";
							varclsChannel.Email_Password = varclsItem.Pword;
						}

						// Defaults fill only empty fields, so a protocol or port set by hand on a
						// channel outside mailbox.example is kept.
						if (util.fiscal.io.clsFunction.IsEmpty(varclsChannel.TypeInt))
						{
							varclsChannel.TypeInt = "EMAIL";
						}
						if (util.fiscal.io.clsFunction.IsEmpty(varclsChannel.Email_Protocol))
						{
							varclsChannel.Email_Protocol = "IMAP";
						}
						if (util.fiscal.io.clsFunction.IsEmpty(varclsChannel.Email_PortIn))
						{
							varclsChannel.Email_PortIn = "993";
						}
						// Outside mailbox.example, the server password is copied only when the
						// channel has none, so a password entered locally is kept.
						if (!util.fiscal.io.clsFunction.IsEmpty(varclsItem.Pword) && util.fiscal.io.clsFunction.IsEmpty(varclsChannel.Email_Password))
						{
							varclsChannel.Email_Password = varclsItem.Pword;
						}

						// On the fiscal server the channel is marked to run server-side with no
						// machine; on any other machine it is bound to that machine's name.
						if (pregIsFiscalServer)
						{
							varclsChannel.RunOnServer = "X";
							varclsChannel.Machine = string.Empty;
						}
						else
						{
							varclsChannel.RunOnServer = "";
							varclsChannel.Machine = Environment.MachineName;
						}
						varclsChannel.IsAutoCreated = "X";

						// pregMustInsert is set only when the lookup found nothing, so an existing
						// row is updated in place and keeps its id.
						if (pregMustInsert)
						{
							await varDataChannel.funcInsertAsync(varclsChannel);
						}
						else
						{
							await varDataChannel.funcUpdateAsync(varclsChannel);
						}
					}

					
					// Removal candidates are the auto-created channels whose Email_UserId matches,
					// by IsEqual, no email in this response; only the auto-created list is read,
					// so other channels are not candidates.
					var varChannelList = (await varDataChannel.funcGetAutoCreatedListAsync()).Where(c => !varObjectList.Exists( o => util.fiscal.io.clsFunction.IsEqual(o.Email, c.Email_UserId) ));

					foreach (Channel varclsItem in varChannelList)
					{
						// A machine deletes only the channels it owns: the fiscal server those
						// whose Machine passes the IsEqual check against "" and ".", and any other
						// machine those carrying its own name.
						if (pregIsFiscalServer)
						{
							if (!util.fiscal.io.clsFunction.IsEqual(varclsItem.Machine, "", ".", false))
							{
								continue;
							}
						}
						else
						{
							if (!util.fiscal.io.clsFunction.IsEqual(varclsItem.Machine, Environment.MachineName))
							{
								continue;
							}
						}
						
						// The filial links, HTTP headers and task actions are deleted, then the
						// Channel row itself.
						await new clsDataChannelFilial().funcDeleteByChannelAsync(varclsItem.ID);
						await new clsDataChannelHttpHeader().funcDeleteByChannelAsync(varclsItem.ID);
						await new clsDataTaskAction().funcDeleteByChannelAsync(varclsItem.ID);
						await varDataChannel.funcDeleteAsync(varclsItem);
					}

					// Reached only after the API call succeeded and the upserts and deletions
					// finished; an exception thrown here also lands in the catch below.
					await new clsChannelManager().funcSyncInboundAsync();
				}
			}
			catch (Exception ex)
			{
				// The early returns above hand back the API result itself, while every thrown
				// error ends up here on the function's own result.
				varclsReturnFunc.AddException(ex);
			}
			
			return varclsReturnFunc;
		}

		/// <summary>
		/// Returns the undone XML batch for one mailbox under the value "Object"; no Object is
		/// added when an id is missing, the email is outside mailbox.example, the call fails or the
		/// server answers NOTFOUND.
		/// </summary>
		public async Task<util.fiscal.io.clsReturn> funcGetQueueXmlUnDoneAsync(string pEmail, long pLastSeq)
		{
			util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

			try
			{
				if (_clsConfig == null)
				{
					_clsConfig = await _clsDataConfig.funcGetItemByKeyAsync();
				}
				if (util.fiscal.io.clsFunction.IsEmpty(_clsConfig.ContactId))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}
				if (util.fiscal.io.clsFunction.IsEmpty(_clsConfig.InstallId))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				// A case-insensitive substring test on the lower-cased address, with "" passed to
				// funcGetValue as the default.
				if (!util.fiscal.io.clsFunction.funcGetValue(pEmail, "").ToLower().Contains("mailbox.example"))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				string url = $"{consApiService}/queuexml/getundone/{pEmail}/{_clsConfig.InstallId}";
				// pLastSeq is added only when positive: with 0 the URL ends at the install id, and
				// with 57 it ends in /57.
				if (pLastSeq > 0)
				{
					url += string.Format("/{0}", pLastSeq);
				}

				// From here the API result becomes the function result, so its messages and
				// HttpResponse object stay on what the caller receives.
				varclsReturnFunc = await funcApiGetAsync(url);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

				string _response = await this.funcGetResponseContentAsync(varHttpResponse, true);
				
				SrvQueueXmlModel varObject = JsonConvert.DeserializeObject<SrvQueueXmlModel>(_response);

				// A null deserialization still yields a model with an empty FileList, so callers
				// can iterate it without checking for null.
				if (varObject == null)
				{
					varObject = new SrvQueueXmlModel();
				}

				varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", varObject));
			}
			catch (Exception ex)
			{
				// The exception becomes an E message with number 9999 that carries the exception,
				// so the caller gets a message instead of a throw.
				varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", ex.Message, ex));
			}

			return varclsReturnFunc;
		}

		/// <summary>
		/// A null model skips the request and returns an empty result; the response body is never
		/// read, so success means only that funcApiPostAsync reported no error.
		/// </summary>
		public async Task<util.fiscal.io.clsReturn> funcPostQueueXmlDoneAsync(SrvQueueXmlDoneModel pObject)
		{
			util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

			try
			{
				if (pObject == null)
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				string url = $"{consApiService}/queuexml/postdone";
				
				varclsReturnFunc = await funcApiPostAsync(url, pObject);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}
				
				HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", ex.Message, ex));
			}

			return varclsReturnFunc;
		}
		/// <summary>
		/// Same flow as funcGetQueueXmlUnDoneAsync but for book entries, and the URL never carries
		/// a sequence suffix.
		/// </summary>
		public async Task<util.fiscal.io.clsReturn> funcGetQueueBookUnDoneAsync(string pEmail)
		{
			util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

			try
			{
				if (_clsConfig == null)
				{
					_clsConfig = await _clsDataConfig.funcGetItemByKeyAsync();
				}
				if (util.fiscal.io.clsFunction.IsEmpty(_clsConfig.ContactId))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}
				if (util.fiscal.io.clsFunction.IsEmpty(_clsConfig.InstallId))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				if (!util.fiscal.io.clsFunction.funcGetValue(pEmail, "").ToLower().Contains("mailbox.example"))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				string url = $"{consApiService}/queuebook/getundone/{pEmail}/{_clsConfig.InstallId}";

				varclsReturnFunc = await funcApiGetAsync(url);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}

				if (varclsReturnFunc.funcHasNumber("NOTFOUND"))
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");

				string _response = await this.funcGetResponseContentAsync(varHttpResponse, true);
				
				SrvQueueBookModel varObject = JsonConvert.DeserializeObject<SrvQueueBookModel>(_response);

				// A null body gives a model with an empty ItemList instead of a null model.
				if (varObject == null)
				{
					varObject = new SrvQueueBookModel();
				}

				varclsReturnFunc.AddValue(new util.fiscal.io.clsValue("Object", varObject));
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", ex.Message, ex));
			}

			return varclsReturnFunc;
		}

		/// <summary>
		/// Mirrors funcPostQueueXmlDoneAsync for the book queue: null input skips the request, and
		/// only the post's error status is checked.
		/// </summary>
		public async Task<util.fiscal.io.clsReturn> funcPostQueueBookDoneAsync(SrvQueueBookDoneModel pObject)
		{
			util.fiscal.io.clsReturn varclsReturnFunc = new util.fiscal.io.clsReturn();

			try
			{
				if (pObject == null)
				{
					//Retorno vazio sem erro.
					return varclsReturnFunc;
				}

				string url = $"{consApiService}/queuebook/postdone";
				
				varclsReturnFunc = await funcApiPostAsync(url, pObject);
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}
				
				HttpResponseMessage varHttpResponse = (HttpResponseMessage)varclsReturnFunc.GetObject("HttpResponse");
				if (varclsReturnFunc.HasError)
				{
					return varclsReturnFunc;
				}
			}
			catch (Exception ex)
			{
				varclsReturnFunc.AddMessage(new util.fiscal.io.clsMessage("E", "9999", ex.Message, ex));
			}

			return varclsReturnFunc;
		}

	}
}
