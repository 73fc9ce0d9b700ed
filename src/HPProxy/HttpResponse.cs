namespace Com.HP.App.HPToolkit.HPProxy
{
    using System;
    using System.Collections;
    using System.Text; // so we can read/convert the binary data

    /// <summary>
    /// We are writing this class because we need to store response headers,
    ///   and the arraylist did not have a simple and clean way of storing
    ///   the String key/value pairs found in the HTTP response headers.
    /// </summary>
    public class HttpResponse
    {			
        /// <summary>
        /// headers instance data
        /// </summary>
        protected Hashtable _headers; 
                
        /// <summary>
        /// Get the protocol version
        /// </summary>
        public string ResponseVersion { get; private set; }

        /// <summary>
        /// Get the HTTP Response Code (e.x. 200)
        /// </summary>
        public string ResponseCode { get; private set; }

        /// <summary>
        /// Get the HTTP Response Code Message (e.x. OK)
        /// </summary>
        public string ResponseCodeMessage { get; private set; }

        /// <summary>
        /// Get the response location header.
        /// </summary>
        public string ResponseLocation 
        { 
            // Keys are stored upper-cased, so the lookup uses "LOCATION". The result is null when
            // the header is absent.
            get { return GetHeaderValue("LOCATION"); }
        }

        /// <summary>
        /// Get the response binary data.
        /// </summary>
        public byte[] ResponseData { get; private set; }

        /// <summary>
        /// Get the response String data.
        /// </summary>
        public string ResponseStringData
        { 
            get 
            {
            		if (ResponseData != null)
            		{
                		// Always decoded as UTF-8, whatever charset the Content-Type header names.
                		return Encoding.UTF8.GetString(ResponseData);
            		}
            		else return null;
            	}
        }

		/// <summary>
		/// Get the Collections.Hashtable of header key/value pairs.
		/// </summary>
		/// <returns>_headers the header key/value pairs.</returns>
		public Hashtable Headers { get { return _headers; } }

		/// <summary>
		/// Get all header values.
		/// </summary>
		public ICollection HeaderValues {get { return _headers.Values; } }

        /// <summary>
		/// Constructor with only a response code.
		/// </summary>
		/// <param name="responseCode">HTTP response code.</param>
        public HttpResponse(string responseCode)
        {
            _headers = new Hashtable();
            // Only the code is set. Version, message and data stay null, and the header table is
            // empty.
            ResponseCode = responseCode;
        }

		/// <summary>
		/// With this constructor, we only supply our header-parsing method with
		/// headers.
		/// </summary>
        /// <param name="headers">The headers to parse</param>
        public HttpResponse(string[] headers)
        {
            _headers = new Hashtable();
            AddHeaders(headers);
        }

		/// <summary>
		/// With this constructor, we supply both headers and response data (byte array).
		/// </summary>
		/// <param name="headers">The headers to parse</param>
        /// <param name="responseData">The byte array response data</param>
		public HttpResponse(string[] headers, byte[] responseData)
		{
			_headers = new Hashtable();
			ResponseData = responseData;
			AddHeaders(headers);
		}

		/// <summary>
		/// Method to parse the headers, which places the String header key/value pair
		/// in the _headers Hashtable.
		/// </summary>
		/// <param name="headers">The headers to parse</param>
        private void AddHeaders(string[] headers)
        {
            //First one is the Response code
			string line = headers[0];
        	
			// parse the response code
			string[] tokens = line.Split(new char[]{' '}, 3);
			// The status line needs at least two space-separated tokens, or indexing throws. The
			// split keeps at most three parts, so "HTTP/1.1 404 Not Found" gives "HTTP/1.1", "404"
			// and "Not Found".
			ResponseVersion = tokens[0];
			ResponseCode = tokens[1];
			if (tokens.Length > 2)
			{
				ResponseCodeMessage = tokens[2];   
			} 

			// The actual headers
            for (int i = 1; i < headers.Length; i++)
            {
                // Extract header, convert to all uppercase,ignore
                // blank header strings that might result from the
                // split call
                int colon = headers[i].IndexOf(':');
                string headerKey = string.Empty; string headerValue = string.Empty;
                if (colon != -1)
                {
                    headerKey = headers[i].Substring(0, colon).ToUpperInvariant();
                    headerValue = headers[i].Substring(colon + 1).Trim();
                }
                else
                {
                    // A line without a colon is stored as written, not upper-cased, with an empty
                    // value.
                    headerKey = headers[i];
                } 

				// Skips the empty entries left by the blank line that ends the headers.
				if (!headerKey.Equals(string.Empty))
				{
					// A repeated header overwrites the earlier one; of two Set-Cookie lines only
					// the last remains.
					_headers[headerKey] = headerValue;
				}
            }
        }

		/// <summary>
		/// Gets a header value from the header table.
		/// </summary>
		/// <param name="key">The String key to get the value of (to the str value pair).</param>
		/// <returns>The value of the associated String key (from the key/value pair, or null).</returns>
		public string GetHeaderValue(string key)
		{
			// The lookup is case-sensitive against the upper-cased keys, so pass "CONTENT-TYPE",
			// not "Content-Type". A missing key gives null.
			return (string)_headers[key];
		}
	}
}
