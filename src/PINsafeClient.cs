using System;
using System.Net;
using System.Web;
using System.Text;
using System.Xml;
using System.IO;

namespace com.cydalix.pinsafe
{
	/// <summary>
	/// Connect to a PINsafe authentication server.
	/// </summary>
	public class PINsafeClient
	{
		private bool ssl = false;
		private string request;
		private string response;
		private System.Xml.XmlDocument responseDoc;
		private string error;
		private string server = "localhost";
		private int port = 8080;
		private string context = "pinsafe";
		private string secret = "secret";
		private string address;
		
		public PINsafeClient()
		{
			// Builds the address from the defaults so a request can be sent before any setter is
			// called.
			updateAddress();
		}
		
		/// <summary>
		/// Gets or sets whether the connection should use SSL.
		/// </summary>
		public bool SSL
		{
			get { return ssl; }
			set { ssl = value; updateAddress();}
		}
		
		/// <summary>
		/// Gets or sets the server to connect to.
		/// </summary>
		public string Server
		{
			get { return server; }
			set { server = value; updateAddress();}
		}
		
		/// <summary>
		/// Gets or sets the port number to connect to.
		/// </summary>
		public int Port
		{
			get { return port; }
			set { port = value; updateAddress();}
		}
		
		/// <summary>
		/// Gets or sets the context of the PINsafe server to contact.
		/// </summary>
		public string Context
		{
			get { return context; }
			set { context = value; updateAddress();}
		}
		
		/// <summary>
		/// Gets or sets the shared secret for communicating with the PINsafe server.
		/// </summary>
		public string Secret
		{
			get { return secret; }
			// Secret does not affect the address, so it need not call updateAddress; requests read
			// it when they are built.
			set { secret = value; }
		}
		
		/// <summary>
		/// Gets the description of the error from the last request.
		/// </summary>
		public string Error
		{
			get { return error; }
		}
		
		/// <summary>
		/// Gets the XML document from the last request.
		/// </summary>
		public string Request
		{
			get { return request; }
		}
		
		/// <summary>
		/// Gets the response from the last request.
		/// </summary>
		public string Response
		{
			get { return response; }
		}
		
		/// <summary>
		/// Log into the server and get a session ID.
		/// </summary>
		/// <returns>A session ID.</returns>
		public string StartSession(string username)
		{	
			string sessid;
			try
			{
				StringWriter str = new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(str);
				
				writer.WriteStartDocument();
				writer.WriteStartElement("SASRequest");
				writer.WriteElementString("action", "sessionstart");
				writer.WriteElementString("username", username);
				writer.WriteElementString("secret", secret);
				writer.WriteEndElement();
				
				writer.Close();
				request = str.ToString();
				
				// A FAIL result or a reply without SessionID both yield an empty session ID, so
				// callers must check for "" and read Error.
				if(doRequest())
				{
					XmlNodeList nlist = responseDoc.GetElementsByTagName("SessionID");
				
					if(nlist.Count > 0)
					{
						sessid = nlist[0].InnerText;
					}
					else
					{
						sessid = "";
					}
				}
				else
				{
					sessid = "";
				}
			}
			catch(Exception ex)
			{
				// Every failure, including malformed replies and connection errors, ends here and
				// returns "" instead of throwing.
				error = ex.Message;
				sessid = "";
			}
			
			return sessid;
		}

		
		/// <summary>
		/// Login by sending off-line code. 
		/// </summary>
		/// <param name="username">Username of the user connecting.</param>
		/// <param name="password">Password or PIN of the user.</param>
		/// <param name="OTC">One Time code to use to authenticate.</param>
		public bool Login(string username, string password, string OTC)
		{
			bool result;
			try
			{	
				StringWriter str = new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(str);
				
				writer.WriteStartDocument();
				writer.WriteStartElement("SASRequest");
				writer.WriteElementString("action", "login");
				writer.WriteElementString("username", username);
				writer.WriteElementString("password", password);
				writer.WriteElementString("otc", OTC);
				writer.WriteElementString("secret", secret);
				writer.WriteEndElement();
				writer.Close();
				
				request = str.ToString();
				
				// True only when the server's Result is exactly "PASS", with matching case.
				result =  doRequest();
			}
			catch(Exception ex)
			{
				error = ex.Message;
				result =  false;
			}
			return result;
		}
		
		/// <summary>
		/// Change PIN by sending off-line code. 
		/// </summary>
		/// <param name="username">Username of the user connecting.</param>
		/// <param name="password">Password or PIN of the user.</param>
		/// <param name="OTC">One Time code to use to authenticate.</param>
		public bool ChangePin(string username, string password, string newPassword, string OTC, string newOTC)
		{
			bool result;
			try
			{	
				StringWriter str = new StringWriter();
				XmlTextWriter writer = new XmlTextWriter(str);
				
				writer.WriteStartDocument();
				writer.WriteStartElement("SASRequest");
				writer.WriteElementString("action", "changepin");
				writer.WriteElementString("username", username);
				writer.WriteElementString("password", password);
				writer.WriteElementString("newpassword", newPassword);
				writer.WriteElementString("otc", OTC);
				writer.WriteElementString("newotc", newOTC);
				writer.WriteElementString("secret", secret);
				writer.WriteEndElement();
				writer.Close();
				
				request = str.ToString();
				
				result =  doRequest();
			}
			catch(Exception ex)
			{
				error = ex.Message;
				result =  false;
			}
			return result;
		}
		
		/// <summary>
		/// Send an XML request to the PINsafe Server
		/// </summary>
		public string sendRequestXml(string xml)
		{
			// The XML is sent as given: the shared secret is not added.
			request = xml;
			sendRequest();
			// The raw reply is returned unparsed; a failure throws here rather than returning an
			// empty string.
			return response;
		}
		
		private void updateAddress()
		{
			StringBuilder s = new StringBuilder();
			
			if(ssl)
			{
				s.Append("https://");
			}
			else
			{
				s.Append("http://");
			}
			
			s.AppendFormat("{0}:{1}/{2}/AgentXML", server, port, context);
			
			address = s.ToString();
		}
		
		
		private bool doRequest()
		{
			// call AgentXML authenication API
			sendRequest();

			// decode the response into an XML document
			responseDoc = new System.Xml.XmlDocument();
			// With no resolver, LoadXml will not fetch external DTDs or entities named in the
			// server's reply.
			responseDoc.XmlResolver = null;
			responseDoc.LoadXml(response);
				
			// check the result of the login attempt
			bool result;
			// Throws if the reply has no Result element; the calling method's catch then reports
			// failure with the exception message as Error.
			XmlNode node = responseDoc.GetElementsByTagName("Result")[0];
			if(node.InnerText.Equals("PASS"))
			{
				result =  true;
			}
			else
			{
				result =  false;
					
				// get the Error message
				XmlNodeList nlist = responseDoc.GetElementsByTagName("Error");
				if(nlist.Count > 0)
				{
					error = nlist[0].InnerText;
				}
			}
			return result;
		}
		
		private void sendRequest()
		{
			// Cleared first so that Response and Error never show the previous request's, even if
			// the upload throws.
			response = "";
			error = "";
			
			// URL escape the request data
			byte[] requestData = Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(request));
			
			// send the request to the server
			WebClient client = new WebClient();
			// The body is the URL-encoded XML sent as raw bytes with no Content-Type set; the
			// server must decode it itself. Network or HTTP errors throw out of here, and the
			// public callers turn them into Error text.
			byte[] responseData = client.UploadData(address, requestData);
			
			// read the response back from the server
			response = Encoding.UTF8.GetString(responseData);

		}
	}
}
