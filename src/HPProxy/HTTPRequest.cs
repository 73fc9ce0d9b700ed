/*
 * Builds an HTTP request as text. Constructors set the URL, method and protocol, and for POST may
 * set a body either raw or as key=value pairs joined by '&'. Headers live in a hashtable under
 * trimmed upper-case names, so a later header with the same name replaces the earlier one. Reading
 * Request adds default HOST, USER-AGENT and CONTENT-LENGTH headers, then writes the request line,
 * an optional Basic Authorization line, each header and a blank line, then the body for POST and
 * PUT, or for DELETE when a body is set.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;

namespace Com.HP.App.HPToolkit.HPProxy
{
	/// <summary>
	/// Summary description for HttpRequest.
	/// </summary>
	public class HttpRequest
	{
		public enum MethodFilter : int {Head,Get,Post,Put,Delete};
		public enum ProtocolFilter : int {Http1_0 = 0, Http1_1 = 1};

		protected Hashtable _headerTable;
		protected string _request;
		
		protected string _url;
		protected MethodFilter _method;
		protected ProtocolFilter _protocolVersion;
		
		protected string _password;
		protected string _body;
	
		private static readonly String CRLF = "\r\n";
		
		protected HttpRequest()
		{
			_headerTable = new Hashtable();
		}

		public HttpRequest(string url) : this(url, MethodFilter.Get, ProtocolFilter.Http1_1)
		{
		}

		public HttpRequest(string url, MethodFilter method) : this(url, method, ProtocolFilter.Http1_1)
		{
		}
		/// <summary>
		/// Values are passed through UTF8Encoder only when encodeBodyValues is true; keys are never
		/// encoded.
		/// </summary>
		public HttpRequest(string url, NameValueCollection elements, bool encodeBodyValues) : this(url, MethodFilter.Post, ProtocolFilter.Http1_1)
		{
			ProcessBody(elements,encodeBodyValues);
		}

		public HttpRequest(string url, string body) : this(url, MethodFilter.Post, ProtocolFilter.Http1_1)
		{
			_body = body;
		}
		
		/// <summary>
		/// Every public constructor ends here, and the protected one runs first to create the
		/// header table.
		/// </summary>
		public HttpRequest(string url, MethodFilter method, ProtocolFilter protocolVersion) : this()
		{
			Url = url;
			Method = method;
			ProtocolVersion = protocolVersion;
		}
		
		public MethodFilter Method
		{
			get
			{
				return _method;
			}
			set
			{
				_method = value;
			}
		}
		
		public string Url
		{
			get
			{
				return _url;
			}
			set
			{
				if(null == value)
				{
					throw new NullReferenceException("Cannot assign null to the Url Property");
				}
				
				_url = value;
			}
		}
		
		public ProtocolFilter ProtocolVersion
		{
			get
			{
				return _protocolVersion;
			}
			set
			{
				_protocolVersion = value;
			}
		}
		
		public int ConnectionTimeout {get; set;}

		/// <summary>
		/// True when a password was set.
		/// </summary>
		public bool PasswordSet {get; private set;}

		public string Password
		{
			set
			{
				_password = value;
				// Assigning null clears PasswordSet and removes the Authorization line from the
				// next Request.
				PasswordSet = (null != _password);
			}
		}
		
		public string Request
		{
			get
			{
				// Each read overwrites HOST, USER-AGENT and CONTENT-LENGTH with defaults, so
				// values set earlier under those names are replaced, and CONTENT-LENGTH follows
				// the body as it is at that moment.
				AddHeaders(null);
				
				GenerateHttpRequest();
				
				return _request;
			}
		}
		
		public string Body
		{
			get
			{
				return _body;
			}
			set
			{
				_body = value;
			}
		}
		
		public void AddHeaders(string[] headers)
		{
			if(null == headers)
			{
				AddHeader("HOST","localhost");
				AddHeader("USER-AGENT",HttpProxy.ProxyVersion);

				if(null == Body)
				{
					AddHeader("CONTENT-LENGTH","0");
				}
				else
				{
					// The request is sent as UTF-8, so the length is the body's UTF-8 byte count.
					AddHeader("CONTENT-LENGTH",Encoding.UTF8.GetByteCount(Body).ToString());
				}
			}
			else
			{
				// Each entry splits at its first colon and later colons stay in the value; e.g.
				// "Host:a:80" gives name "Host" and value "a:80". An entry with no colon gets an
				// empty value, and spaces after the colon are kept.
				for(int ithHeader = 0; ithHeader < headers.Length;ithHeader++)
				{
					string[] substrings = headers[ithHeader].Split(':');
					string temp = string.Empty;

					for(int ithSubstring = 1; ithSubstring < substrings.Length; ithSubstring ++)
					{
						if(ithSubstring == substrings.Length - 1)
						{
							temp += substrings[ithSubstring];
						}
						else
						{
							temp += substrings[ithSubstring] + ":";
						}
					}
					
					AddHeader(substrings[0], temp);
				}
			}
		}

		public void AddHeader(string headerName, string headerValue)
		{
			// "host " and "HOST" share one entry, and a repeated name keeps only its last value.
			_headerTable[headerName.Trim().ToUpperInvariant()] = headerValue;
		}

		public Hashtable RequestHeaderTable
		{
			get
			{
				return _headerTable;
			}
		}
		
		protected void GenerateHttpRequest()
		{
			string requestLine = RetrieveMethodString();
			string protocolVersion = RetrieveProtocolVerString();
			
			StringBuilder repackagedRequest = new StringBuilder();

			repackagedRequest.Append(requestLine).Append(" ")
				.Append(Url).Append(" ").Append(protocolVersion);

			if(null != _password)
			{
				// Only the password is encoded, after an empty user name and a colon; e.g. "pw" is
				// encoded from ":pw".
				string encodedPassword = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(":" + _password));

				repackagedRequest.Append(CRLF).Append("Authorization").Append(":Basic ").Append(encodedPassword);
			}

			// Headers come out in hashtable order, not the order they were added.
			IDictionaryEnumerator headerEnumerator = _headerTable.GetEnumerator();
			
			while(headerEnumerator.MoveNext())
			{	
				repackagedRequest.Append(CRLF);
				
				string headerName = (string)headerEnumerator.Key;
				string headerValue = (string)headerEnumerator.Value;

				repackagedRequest.Append(headerName).Append(":").Append(headerValue);
			}
			
			repackagedRequest.Append(CRLF).Append(CRLF);
			
			// POST and PUT append the body even when it is null, which appends nothing but the
			// CRLF; DELETE appends it only when one is set.
			if( ((Method == MethodFilter.Post) || (Method == MethodFilter.Put) || (Method == MethodFilter.Delete &&
				null != Body)) == true)
			{
				repackagedRequest.Append(Body).Append(CRLF);	
			}

                    _request = repackagedRequest.ToString();
		}
		
		/// <summary>
		/// Pairs with a null key or value are skipped, and the trailing '&amp;' is removed; if no
		/// pair remains, Body is left unchanged. A key holding several values yields them joined by
		/// commas.
		/// </summary>
		protected void ProcessBody(NameValueCollection bodyElements, bool encode)
		{
			StringBuilder repackagedBody = new StringBuilder();

			for(int ithElement = 0; ithElement < bodyElements.Count;ithElement++)
			{
				string bodyKey = bodyElements.GetKey(ithElement);
				if(null != bodyKey)
				{	
					string bodyValue = bodyElements.Get(bodyKey);

					if(null != bodyValue)
					{
						if(true == encode)
						{
							bodyValue = UTF8Encoder.Encode(bodyValue);
						}
						
						repackagedBody.Append(bodyKey).Append("=").Append(bodyValue).Append("&");
					}
				}
			}

			if(0 < repackagedBody.Length)
			{
				repackagedBody.Remove(repackagedBody.Length - 1,1);
				Body = repackagedBody.ToString();
			}
		}
		
		protected string RetrieveMethodString()
		{
			// The enum name upper-cased is the method token; e.g. Post gives "POST".
			return _method.ToString().ToUpper();
		}
		
		protected string RetrieveProtocolVerString()
		{
			switch (_protocolVersion)
				{
				case ProtocolFilter.Http1_0:
					return "HTTP/1.0";
				case ProtocolFilter.Http1_1:
					return "HTTP/1.1";
				default:
					return null;
				}
		}
	}
}
