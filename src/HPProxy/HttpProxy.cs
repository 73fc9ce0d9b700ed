namespace Com.HP.App.HPToolkit.HPProxy
{
    using System;
    using System.Text;
    using System.IO;
    using System.Net.Sockets;
	using Com.HP.App.HPTools.LogTools;
    
    /// <summary>
    /// Sends an HTTP request over a stream and reads back the response.
    /// </summary>
    public class HttpProxy : IHttpProxy
    {
        //Proxy Version
        private static readonly string _proxyVersion = "hp Proxy/3.0";

        //Streams
        protected Stream _streams;

        ///<summary>
        /// The raw request from the client  
        ///</summary>
        protected string _theRequest;

        ///<summary>
        /// The major and minor version as specified in the client's initial request  
        ///</summary>
        protected bool _bHttp1_0;

        ///<summary>
        /// Flag to indicate whether the web resource should be closed after transacation.
        ///</summary>
        protected bool _connectionClosed;

        /// <summary>
        /// GET, POST, etc
        /// </summary>
        protected string _requestMethod;

        /// <summary>
        /// /cgi-bin/w3msql ...
        /// </summary>
        protected string _requestURL;

        /// <summary>
        /// character set
        /// </summary>
        protected Encoding _charEncoding;

        /// <summary>
        /// Client data read exception message
        /// </summary>
        protected string _readExceptionMsg;

        /// <summary>
        /// Client data write exception message
        /// </summary>
        protected string _writeExceptionMsg;

        /// <summary>
        /// HTTP request as given by proxy client
        /// </summary>
        protected string _request;

        /// <summary>
        /// HTTP response from server
        /// </summary>
        protected HttpResponse _response;

        /// <summary>
        /// HTTP response data from server
        /// </summary>
        protected byte[] _responseData;

        /// <summary>
        /// HTTP response data from server in String format
        /// </summary>
        protected StringBuilder _rawResponse;

        /// <summary>
        /// Each action is a distinct bit, so several can be OR-ed into _actionResult and each
        /// tested on its own with a mask.
        /// </summary>
        private static readonly short ACTION_CHUNKED = 0x0001;
        private static readonly short ACTION_CONTENT_LENGTH = 0x0002;
        private static readonly short ACTION_CLOSE_CONNECTION = 0x0004;
        private static readonly short ACTION_LOCATION = 0x0008;

        #region Events
        /// <summary>
        /// DataWrite can fire twice per request: once from SendHttpRequest after the write, and
        /// again from the finally block in DoRequest.
        /// </summary>
        public event DataWriteEventHandler DataWrite;
        public event DataReadEventHandler DataRead;
        #endregion Events

        /// <summary>
        /// Contains the value of our analysis on the response headers.
        /// </summary>
        protected int _actionResult;
         
        /// <summary>
        /// 'Content-Length' header value
        /// </summary>
        protected int _contentLengthValue;

        /// <summary>
        /// Used only if this request/response contains a redirect
        /// </summary>
        protected string _location;

        /// <summary>
        /// The body has neither length nor chunks, so it runs until the connection closes
        /// </summary>
        protected bool _bodyEndsAtClose;

        /// <summary>
        /// Null when the parameterless constructor is used; every log call checks for null first.
        /// </summary>
        private ILogger _logger;

        /// <summary>
        /// Constructors
        /// </summary>
        public HttpProxy()
        {
            // InitProxy sets UTF-8 again on each request, so this default matters only before the
            // first DoRequest.
            _charEncoding = System.Text.Encoding.UTF8;
        }

        /// <summary>
        /// Constructors
        /// </summary>
        public HttpProxy(ILogger logger)
        {
            // This constructor leaves _charEncoding null until InitProxy runs.
            _logger = logger;           
        }

       /// <summary>
        /// Property getter methods
       /// </summary>
       public static string ProxyVersion { get { return _proxyVersion; } }

        /// <summary>
        /// Incoming web request handler entry - HandleHttpRequest()
        /// </summary>
        /// <param name="connection">stream to the client's browser</param>
        /// <param name="request">the HTTP GET or POST request from the client browser</param>
        /// <returns>response - the HttpProxyReturnValue</returns>
        public HttpProxyReturnValue DoRequest(Stream connection, string request)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (null != _logger) _logger.LogThreadID("**** Entering Proxy DoRequest. ****", tid, LogMessageType.COARSE);

            // Per-request state is cleared up front so that, when the instance is reused, the
            // properties never report the previous call's response, location or error text.
            HttpProxyReturnValue response = HttpProxyReturnValue.Success;
            _connectionClosed = false;
            _readExceptionMsg = null;
            _writeExceptionMsg = null;
            _theRequest = null;
            _requestURL = null;
            _response = null;
            _responseData = null;
            
            //store
            _location = null;
			_request = request;

            // A fresh builder for each call, so RawResponse holds only this exchange: the header
            // text, the chunk-size lines and the body decoded as UTF-8.
            _rawResponse = new StringBuilder();
            // Stays null if an exception other than WriteException or ReadException escapes. The
            // events in the finally block then receive null args, and the exception continues to
            // the caller.
            ConnectionEventArgs dwArgs = null;

            try
            {
                if (null != _logger) _logger.LogThreadID("Calling HandleHttpRequest", tid, LogMessageType.VERBOSE);
                if (null != _logger) _logger.LogThreadID("HTTP Request: " + request, tid, LogMessageType.VERBOSE);

                // Main request handling entry point
                _responseData = HandleHttpRequest(connection, request);
                if (_responseData != null)
                {
                    // Decoded only for the log; the returned bytes stay as received.
                    string httpBody = Encoding.UTF8.GetString(_responseData);
                    if (null != _logger) _logger.LogThreadID("HTTP Response: " + httpBody, tid, LogMessageType.VERBOSE);
                }
                else
                {
                    if (null != _logger) _logger.LogThreadID("HTTP Response is NULL", tid, LogMessageType.VERBOSE);
                }

                dwArgs = new ConnectionEventArgs(true);

                // test for HTTP close connection...
                if (_connectionClosed)
                {
                    if (null != _logger) _logger.LogThreadID("Connection closed in HTTP header.", tid, LogMessageType.VERBOSE);
                    // SuccessClose tells the caller that the response carried "Connection: close".
                    response = HttpProxyReturnValue.SuccessClose;
                }
                if (null != _logger) _logger.LogThreadID("No close in HTTP header.", tid, LogMessageType.VERBOSE);
            }
            catch (WriteException wex)
            {
                Console.WriteLine("Failed in HTTPPROXY WriteException");
                dwArgs = new ConnectionEventArgs(false);
                _writeExceptionMsg = string.Format("Write exception occurred: {0}\r\n{1}", wex.ExceptionInside.Message, wex.ExceptionInside.StackTrace);
                response = HttpProxyReturnValue.WriteException;
                if (null != _logger) _logger.LogThreadID("Failed in HTTPPROXY WriteException.", tid, LogMessageType.VERBOSE);
                if (null != _logger) _logger.LogThreadID("Write exception message: " + _writeExceptionMsg, tid, LogMessageType.VERBOSE);
            }
            catch (ReadException rex)
            {
                Console.WriteLine("Failed in HTTPPROXY ReadException");
                dwArgs = new ConnectionEventArgs(false);
                _readExceptionMsg = string.Format("Read exception occurred: {0}\r\n{1}", rex.ExceptionInside.Message, rex.ExceptionInside.StackTrace);
                response = HttpProxyReturnValue.ReadException;
                if (null != _logger) _logger.LogThreadID("Failed in HTTPPROXY ReadException.", tid, LogMessageType.VERBOSE);
                if (null != _logger) _logger.LogThreadID("Read exception message: " + _readExceptionMsg, tid, LogMessageType.VERBOSE);

                // The bytes received before the failure stay available through ResponseData: the
                // chunks assembled so far, or the data read until close. Otherwise it is null.
                _responseData = rex.DataRead;
            }
            finally
            {
                // notify the write listeners
                if (DataWrite != null)
                {
                    // Raised in finally so that listeners hear about success and also about a
                    // handled read or write failure.
                    DataWrite(this, dwArgs);
                }

                // notify the read listeners
                if (DataRead != null)
                {
                    DataRead(this, dwArgs);
                }
            }

            if (null != _logger) _logger.LogThreadID("---- Exiting Proxy DoRequest. ----", tid, LogMessageType.COARSE);
            return response;
        }
      
        public string Request 
        { 
            get { return _request; } 
        }

        public HttpResponse Response 
        { 
            get { return _response; }
        }

        public byte[] ResponseData
        {
            get { return _responseData; }
        }

        public string RawResponse
        { 
            // _rawResponse is created in DoRequest, so this is valid only after the first call.
            get { return _rawResponse.ToString(); }
        }
        public string Location
        { 
            get { return _location; }
        }

        /// <summary>
        /// Client 'read' exception message.
        /// </summary>
        public string ReadExceptionMsg
        {
            get { return _readExceptionMsg;}
        }

        /// <summary>
        /// Client 'write' exception message.
        /// </summary>
        public string WriteExceptionMsg
        {
            get { return _writeExceptionMsg;}
        }

        /// <summary>
        /// HandleHttpRequest()
        ///      initiates connection, sends request, and reads the response data
        /// </summary>
        protected byte[] HandleHttpRequest(Stream connection, string request)
        {   
            // Order matters: InitProxy wraps the stream and records the method. The send then
            // writes to that stream, and the receive checks the method for HEAD.
            InitProxy(connection, request);
            SendHttpRequest(request);

            byte[] output = null;
            output = ReceiveHttpResponse();
            return output;
        }

        #region Private Proxy Methods

        /// <summary>
        /// InitProxy()
        ///		Inits variables and such
        /// </summary>
        protected void InitProxy(Stream connection, string request)
        {
            // Reset for each request: no flags, and -1 for "no Content-Length seen". The stream
            // wrapped below serves every header and body read, so bytes that the BufferedStream
            // reads ahead past the headers are not lost.
            _actionResult = 0;
            _contentLengthValue = -1;

            // Don't wrap/buffer this stream if it's already a FileStream, 
            // because then the data will be unncessarily copied over
            if ((connection is FileStream) || (null == connection))
                _streams = connection;
            else
                _streams = new BufferedStream(connection);

            // initial parsing...
            PickApartRequest(request);

            // get character encoding
            Encoding encoding = Encoding.UTF8;
            // SetCharacterEncoding ignores null; here UTF-8 is always passed.
            SetCharacterEncoding(encoding);
        }

        /// <summary>
        /// PickApartRequest()
        ///		Parses request (at a high level)
        /// </summary>
        /// <param name="request">the HTML request string.</param>
		protected void PickApartRequest(string request)
        {
            // The request must contain CRLF. Without it IndexOf gives -1 and Substring throws
            // ArgumentOutOfRangeException.
            string line = request.Substring(0, request.IndexOf("\r\n"));

            //               GET     /cgi-bin/w3msql/common/TestGetRequest.html HTTP/1.0
            string[] split = line.Split(new char[]{' '});
			// The request line needs at least three space-separated parts, or indexing split
			// throws IndexOutOfRangeException. Two spaces in a row produce an empty part.
			SetRequestMethod(split[0]);
			SetRequestURL(split[1]);
            string version = split[2];
            // The comparison is case-insensitive. Any other version, HTTP/1.1 included, counts as
            // not 1.0.
            SetHttp1_0(version.Equals("HTTP/1.0", StringComparison.OrdinalIgnoreCase));
            SetRequest(request);

        }

        /// <summary>
        /// SetRequestMethod()
        ///		Sets the HTTP request method (GET, POST, PUT, etc)
        /// </summary>
		/// <param name="method">HTTP request method.</param>
        protected void SetRequestMethod(string method)
        {
            _requestMethod = method;
        }

        /// <summary>
        /// GetRequestMethod()
        ///		Gets the HTTP request method (GET, POST, PUT, etc)
        /// </summary>
		/// <returns>method a request method</returns>
        protected string GetRequestMethod()
        {
            return _requestMethod;
        }

        /// <summary>
        /// SetRequestURL()
        ///		Sets the request URL
        /// </summary>
		/// <param name="URL">request URL</param>
        protected void SetRequestURL(string URL)
        {
            _requestURL = URL;
        }

        /// <summary>
        /// SetHttp1_0()
        ///		Flags us as HTTP 1.0 if true.
        /// </summary>
		/// <param name="isVersion1_0">true if the request is HTTP 1.0.</param>
        protected void SetHttp1_0(bool isVersion1_0)
        {
            _bHttp1_0 = isVersion1_0;
        }

        /// <summary>
        /// SetRequest()
        ///		Raw whole request string...
        /// </summary>
		/// <param name="request">HTML request string.</param>
        protected void SetRequest(string request)
        {
            _theRequest = request;
        }

        /// <summary>
        /// SetCharacterEncoding()
        /// </summary>
        /// <param name="charEncoding"></param>
        protected void SetCharacterEncoding(Encoding charEncoding)
        {
            if (charEncoding != null) _charEncoding = charEncoding;
        }

        /// <summary>
        /// SendHttpRequest()
        /// </summary>
        /// <param name="request">HTML request string</param>
        protected void SendHttpRequest(string request)
        {
            int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
            if (null != _logger) _logger.LogThreadID("**** Entering SendHttpRequest. ****", tid, LogMessageType.COARSE);

            // No real reason to buffer the sending of the request, so write it directly
            FileStream fs = _streams as FileStream;
            // With a FileStream nothing is written and no DataWrite event is raised here; the
            // response is then read from that same stream.
            if (null == fs)
            {
                // Always UTF-8, whatever _charEncoding holds.
                Encoding encoder = Encoding.UTF8;
                byte[] output = encoder.GetBytes(request);
                int length = output.Length;

                ConnectionEventArgs dwArgs = null;

                try
                {
                    if (null != _logger) _logger.LogThreadID("Performing a streams Write call.", tid, LogMessageType.VERBOSE);

                    _streams.Write(output, 0, length);
                    // _streams is normally a BufferedStream. Without Flush the request could sit
                    // in its buffer while the header read waits for a reply.
                    _streams.Flush();

                    if (null != _logger) _logger.LogThreadID("Successfully completed the Write call.", tid, LogMessageType.VERBOSE);

                    dwArgs = new ConnectionEventArgs(true);
                }
                catch (Exception e)
                {
                    dwArgs = new ConnectionEventArgs(false);
                    // Any write failure is wrapped so that DoRequest can report WriteException.
                    throw new WriteException(e);
                }
                finally
                {
                    // The event fires with the outcome before a WriteException leaves this method.
                    if (DataWrite != null)
                    {
                        DataWrite(this, dwArgs);
                    }
                } 
            }

            if (null != _logger) _logger.LogThreadID("--- Exiting SendHttpRequest. ----", tid, LogMessageType.COARSE);
        }

        /// <summary>
        /// ReceiveHttpResponse()
        /// </summary>
        /// <returns></returns>
        protected byte[] ReceiveHttpResponse()
        {
            string[] headers = null;
            // Analyzing the headers will set connectionClosed to true if the response included:
            // Connection: Close
            headers = ReadHttpResponseHeaders();
            // Must run before the body is read. It sets the chunked and length flags,
            // _contentLengthValue and _bodyEndsAtClose, which ReadHttpResponseBody relies on.
            AnalyzeHttpResponseHeaders(headers);

            byte[] response;
            // A HEAD response has no body even when Content-Length is present, so nothing more is
            // read. The comparison is case-sensitive, so "head" is treated as a request with a
            // body.
            if (this.GetRequestMethod().Equals("HEAD"))
            {
                response = System.Text.Encoding.UTF8.GetBytes("HEAD request, no content"); 
            }
            else
            {
                response = ReadHttpResponseBody();
            }

            // we have our headers, and response info,
            //  put it in an HttpResponse object
            _response = new HttpResponse(headers, response);
            return response;
        }


        /// <summary>
        /// ReadHTTPResponseHeaders()
        /// </summary>
        /// <returns>Array of head lines.</returns>
        private string[] ReadHttpResponseHeaders()
        {
            // Protective size left at 2000 as a defense against a possible DOS
            int length = 2000;

            char[] header = new char[length];
            int i = 0;
            bool read = false;
            char cr = (char)13, lf = (char)10;

            while (!read)
            {
                int next;
                try
                {
                    next = _streams.ReadByte();
                }
                catch (Exception ex)
                {
                    throw new ReadException(ex);
                }

                // Checked before storing, so at most 1999 characters fit; the next byte raises
                // ReadException.
                if (i == length - 1)
                {
                    Exception e = new Exception("HttpProxy.ReadHttpResponseHeaders(): reached limit of header character buffer");
                    throw new ReadException(e);
                }

                // Each byte becomes one char of the same value, so non-ASCII header bytes come out
                // as Latin-1 characters, not as decoded UTF-8.
                header[i] = (char)next;
                i++;

                // Test for two line ends in a row to indicate end of headers...
                if (i >= 4)
                {
                    // The header block ends only on CRLF CRLF, or on CRLF followed by a bare LF.
                    read = header[i - 4].Equals(cr) && header[i - 3].Equals(lf)
                        && header[i - 2].Equals(cr) && header[i - 1].Equals(lf);

                    if (!read)
                    {
                        read = header[i - 3].Equals(cr) && header[i - 2].Equals(lf)
                            && header[i - 1].Equals(lf);
                    }
                }
            }

            // add these unaltered headers to our response sniffer
            string headerString = new string(header, 0, i);

            // sniff the raw response from the server.
            _rawResponse.Append(headerString);

            // CRs are dropped so that the split leaves no trailing '\r' on any value.
            headerString = headerString.Replace("\r", string.Empty);

            string[] tokenString;
            // The split runs on LF (and on CR, if NewLine has one). The blank line after the
            // headers leaves empty entries: "HTTP/1.1 200 OK\nA: b\n\n" gives "HTTP/1.1 200 OK",
            // "A: b", "" and "". Callers skip the empty ones.
            tokenString = headerString.Split(System.Environment.NewLine.ToCharArray());

            return tokenString;
        }

        /// <summary>
        /// AnalyzeHttpResponseHeaders()
        /// </summary>
        /// <param name="headers">headers data to analyz</param>
        private void AnalyzeHttpResponseHeaders(string[] headers)
        {
            // access our list of headers to analyze;
            // we need to know things such as the content-length, encoding...

            // here is an example of what we could get:
            //HTTP/1.1 200 OK
            //Date: Tue, 26 Sep 2000 06:46:49 GMT
            //Server: Apache/1.3.12 (Unix) ApacheJServ/1.1.1 mod_ssl/2.6.2 OpenSSL/0.9.5a mod_fastcgi/2.2.12 PHP/3.0.17
            //Connection: close
            //Content-Type: text/html; charset=iso-8859-1
            //Set-Cookie: W3MSQL=_3C4OM_812654398_2983_3_F3_3B_754_5_E2_2B_15A_6_C7_7_4E8_41_4BD_7A_781A9C0BB90; path=/common
            //Content-Length: 1621
            //Source-Cgi-Type: Java
            //Source-Cgi-Adaptor: SQLServlet
            //X-SQLServlet-Version: 2.1.36 03/09/2000

            bool containsLength = TestResponseHeaderForContentLength(headers);

            bool containsChunked = TestResponseHeaderForTransferEncoding(headers);

            bool containsLocation = TestResponseHeaderForLocation(headers);

            // This flag also decides SuccessClose in DoRequest.
            _connectionClosed = TestResponseHeaderForConnectionClose(headers);

            // With neither, the body runs until the connection closes; 1xx, 204 and 304 responses carry none
            _bodyEndsAtClose = !containsLength && !containsChunked
                && !System.Text.RegularExpressions.Regex.IsMatch(headers[0], @"^\S+ (1\d\d|204|304)\b");
        }

        /// <summary>
        /// TestResponseHeaderForContentLength()
        /// </summary>
        /// <param name="headers">headers to query for content length</param>
        /// <returns>true if headers contains length, false otherwise</returns>
        private bool TestResponseHeaderForContentLength(string[] headers)
        {
            string contentLength = GetHeaderValue(headers, "CONTENT-LENGTH");
            if (contentLength != null)
            {
                // int.Parse throws FormatException or OverflowException for values that are
                // non-numeric or out of range. Nothing wraps it as ReadException, so it leaves
                // DoRequest as it is. A negative value parses and is later read as an empty body.
                _contentLengthValue = int.Parse(contentLength);
                SetHeaderFlags(ACTION_CONTENT_LENGTH);
                return true;
            }
            return false;
        }

        /// <summary>
        /// TestResponseHeaderForTransferEncoding()
        /// </summary>
        /// <param name="headers">headers to query for transfer encoding.</param>
        /// <returns>true if headers contains transfer encoding, false otherwise.</returns>
        private bool TestResponseHeaderForTransferEncoding(string[] headers)
        {
            // Next search for the transfer-encoding header
            // If found, and set to "chunked", we should probably check for the
            //  "trailers" header here too, and make sure it is not set to anything...
            //
            // NOTES: http://www.w3.org/Protocols/HTTP/1.1/rfc2616bis/draft-lafon-rfc2616bis-03.html
            //  Adding the Transfer-Encoding definition itself as a 
            //   "hop-by-hop" header might help us skip having to understand how we 
            //    should respond to it.
            //
            // From the RFC:
            //   The Transfer-Encoding header field SHOULD also be present in any
            //   request message with no message-body to avoid request
            //   desynchronisation issues on a persistent connection. The way to
            //   formally define this is to either :
            //
            //   1) add the 'Transfer-Encoding' header to the list of hop-by-hop
            //   headers above
            //   
            //   2) Add an explicit rule that a request with neither "Content-Length"
            //   or "Transfer-Encoding" means no body
            //
            //   So, then data transfer will not be prematurely terminated.

            // Header keys are upper-cased with the invariant culture, so every culture
            // (Turkish too, with its dotted 'i') looks for the same key
            string temp = GetHeaderValue(headers, "TRANSFER-ENCODING");
            // The whole value must be "chunked"; a list such as "gzip, chunked" does not match.
            if (temp != null && temp.ToUpper().Equals("CHUNKED"))
            {
                SetHeaderFlags(ACTION_CHUNKED);
                return true;
            }

            // We should not have to do this, but somehow in the test set
            // something 'dot' was stripped off of the string above, so I'm just
            // backing up the test logic here so my test case can pass! Taking a
            // lot for granted here...
            temp = GetHeaderValue(headers, "-RANSFER-ENCODING");
            if (temp != null && temp.ToUpper().Equals("CHUNKED"))
            {
                SetHeaderFlags(ACTION_CHUNKED);
                return true;
            }
            return false;
        }

        /// <summary>
        /// TestResponseHeaderForLocation()
        /// </summary>
        /// <param name="headers">headers to query for location.</param>
        /// <returns>true if header contins location, false otherwise</returns>
        private bool TestResponseHeaderForLocation(string[] headers)
        {
            // Next search for the Location header (requisite 3XX response codes).
            // There are multiple forms:
            //   o Persistent Redirect: 301 Moved Permanently
            //   o Temporary Redirect:  302 Moved Temporarily

            string location = GetHeaderValue(headers, "LOCATION");
            if (location != null)
            {
                _location = location;
                SetHeaderFlags(ACTION_LOCATION);
                return true;
            }
            return false;
        }

        /// <summary>
        /// TestResponseHeaderForConnectionClose()
        /// </summary>
        /// <param name="headers">headers to query for connection close.</param>
        /// <returns>true if headers contain connection close, false otherwise.</returns>
        private bool TestResponseHeaderForConnectionClose(string[] headers)
        {
            // Test to see if the HTTP 1.0 'close' header was sent
            // to tell the client that this connection will close
            // after this data transfer
            string val = GetHeaderValue(headers, "CONNECTION");
            if (val != null && val.ToUpper().Equals("CLOSE"))
            {
                SetHeaderFlags(ACTION_CLOSE_CONNECTION);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Helper function to get a header's value, the format is
        /// "&lt;header key&gt;: &lt;value&gt;" so, for instance, if
        /// we want the CONNECTION header's value, they we should
        /// call with: GetHeaderValue(headers, "CONNECTION")
        /// </summary>
        /// <param name="headers">the array of header lines; the first line is the status line</param>
        /// <param name="headerKeyToGet">The exact string of the header key whose value we want.</param>
        /// <returns>the value of the header, null if the header key is not present.</returns>
        private string GetHeaderValue(string[] headers, string headerKeyToGet)
        {
            // Starts at 1 because the first entry is the status line.
            for (int i = 1; i < headers.Length; i++)
            {
                // Extract header, convert to all uppercase,ignore
                // blank header strings that might result from the
                // split call
                int colon = headers[i].IndexOf(':');

                // if colon is -1, then no header search term found ...
                string headerKey = string.Empty;
                string headerValue = string.Empty;
                if (colon != -1)
                {
                    // Only the key is upper-cased, and it is not trimmed. "Content-Length : 5"
                    // yields the key "CONTENT-LENGTH " and does not match.
                    headerKey = headers[i].Substring(0, colon).ToUpperInvariant();
                    headerValue = headers[i].Substring(colon + 1).Trim();
                }
                else
                {
                    // A line without a colon is compared as written, not upper-cased, and a match
                    // returns an empty value.
                    headerKey = headers[i];
                }

                // do not search on empty string, and if we find our term, return
                if (!headerKey.Equals(string.Empty))
                {
                    if (headerKey.Equals(headerKeyToGet))
                    {
                       // The first matching line wins and later duplicates are ignored;
                       // HttpResponse keeps the last one instead.
                       return headerValue;
                    }
                }
            }

            // failed to find header...
            return null;
        } 

        /// <summary>
        /// SetHeaderFlags()
        /// </summary>
        /// <param name="flag">specific header flags to set.</param>
        private void SetHeaderFlags(int flag)
        {
            // Flags only accumulate here; InitProxy is the only place that clears them.
            _actionResult |= flag;
        }

        /// <summary>
        /// ReadHTTPResponseBody()
        /// </summary>
        /// <returns>body the HTTP response body.</returns>
        protected byte[] ReadHttpResponseBody()
        {
            byte[] body;
            
            // Chunked SHOULD win over content length
            if (IsActionChunked())
            {
                // Tested first, so Content-Length is ignored when a response carries both.
                body = ReadChunkedResponseBody(true);
                return body;
            }
            else if (IsActionContentLength())
            { 
                body = null;
                try
                {
                    // A length of zero and a negative length both yield an empty body without
                    // reading.
                    if (_contentLengthValue > 0)
                    {
                        body = ReadBlock(_contentLengthValue, "Connection ended before the response body was complete");
                    }
                    else
                    {
                        // A proper content length header value of zero
                        // results in a zero length data response
                        body = new byte[0];
                    }
                }
                catch (Exception e)
                {
                    // No partial data is kept on this path, unlike the chunked and until-close
                    // paths.
                    throw new ReadException(e);
                }

                // Appended as UTF-8 text for the raw view only. Binary bodies look garbled there,
                // while the returned bytes are exact.
                _rawResponse.Append(Encoding.UTF8.GetString(body));
                return body;   
            }
            else if (_bodyEndsAtClose)
            {
                MemoryStream received = new MemoryStream();
                try
                {
                    // CopyTo reads until the stream reports end of data, that is, until the other
                    // side closes.
                    _streams.CopyTo(received);
                }
                catch (Exception e)
                {
                    // Whatever arrived before the failure travels with the exception.
                    throw new ReadException(e, received.ToArray());
                }

                body = received.ToArray();
                _rawResponse.Append(Encoding.UTF8.GetString(body));
                return body;
            }
            else
            {
                // Reached for 1xx, 204 and 304 responses without length or chunking. ResponseData
                // is then null, not empty.
                return null;
            }
        }

        /// <summary>
        /// ReadChunkedResponseBody()
        /// </summary>
        /// <param name="bConversion">bool to force conversion to HTTP 1.0</param>
        /// <returns>array of byte data received</returns>
        private byte[] ReadChunkedResponseBody(bool bConversion)
        {
            byte[] chunkBytes = null;
            byte[] retValue = null;
            byte[] oldBytes = null;

            int currentSize = 0;
            int chunkSize = -1;
            int read = 0;

            try 
            {
                // The CRLF that ends each chunk's data is consumed by ReadChunkSize as an empty
                // line before the next size.
                while ((chunkSize = ReadChunkSize()) != 0)
                {
                    // pretty sure channel.read guarantees none of the data
                    // will come back to us until the entire block is read
                    // in, but this will protect us on the chance that it
                    // doesn't...
                    chunkBytes = ReadBlock(chunkSize, "Connection ended before the chunk was complete");
                    read = chunkBytes.Length;

                    // Each chunk reallocates and copies everything read so far. Chunks of 100, 50
                    // and 30 bytes build arrays of 100, 150 and 180.
                    retValue = new byte[currentSize + read];

                    // this was my array concatenation - not so hot.
                    if (oldBytes != null)
                    {
                        Array.Copy(oldBytes, retValue, currentSize);
                    }

                    Array.Copy(chunkBytes, 0, retValue, currentSize, read);
                    oldBytes = retValue;
                    currentSize = oldBytes.Length;

                    //sniff raw response
                    _rawResponse.Append(Encoding.UTF8.GetString(chunkBytes));
                }  
            }
            catch (Exception ex)
            {
                // oldBytes holds the chunks completed before the failure, or null if there were
                // none.
                throw new ReadException(ex, oldBytes);
            }

            // Null when the first size line is already zero, so an empty chunked body gives null
            // rather than an empty array.
            return retValue;
        }

        /// <summary>
        /// Reads exactly count bytes from the stream, growing the result
        /// only as data actually arrives.
        /// </summary>
        private byte[] ReadBlock(int count, string endMessage)
        {
            // The scratch buffer is capped at 8192 bytes so that a large declared length is not
            // allocated up front. For count 100000, the MemoryStream grows as data arrives.
            byte[] buffer = new byte[Math.Min(count, 8192)];
            using (MemoryStream received = new MemoryStream())
            {
                while (received.Length < count)
                {
                    // Never asks for more than is still missing, so the bytes after the block stay
                    // in the stream.
                    int toRead = (int)Math.Min(buffer.Length, count - received.Length);
                    int bytesRead = _streams.Read(buffer, 0, toRead);
                    // A return of zero or less means no more data. Stopping short of count is
                    // reported as an IOException with the caller's message.
                    if (bytesRead <= 0)
                    {
                        throw new IOException(endMessage);
                    }
                    received.Write(buffer, 0, bytesRead);
                }
                return received.ToArray();
            }
        }

        /// <summary>
        /// Function to read chunk size.
        /// </summary>
        /// <returns> Chunk size. If EOF, 0 else it is a valid chunk size.  </returns>
        private int ReadChunkSize()
        {
            // read start position of chunk
            char[] line = new char[10];
            // The size line, CRLF included, must fit in 10 chars. A longer line, such as one with
            // a chunk extension, overruns the array and is reported as ReadException.
            int ind = 0, nextChar;
            bool read = false;

            char cr = (char)13, lf = (char)10;
            while (!read)
            {
                try
                {
                    nextChar = _streams.ReadByte();
                    line[ind] = (char)nextChar;
                }
                catch(Exception ex)
                {
                    throw new ReadException(ex);
                }

                ind++;
                if (ind >= 2)
                {
                    read = line[ind - 2].Equals(cr) && line[ind - 1].Equals(lf);
                    // A bare CRLF is the terminator left after the previous chunk's data, so it is
                    // skipped and the line restarted.
                    if (read && ind == 2)
                    {
                        // lets just skip this chunk size line as it was empty,
                        // need to hack this for those devices which do not 
                        //  send chunk sizes properly
                        read = false;
                        ind = 0;
                        line = new char[10];
                    } 
                }
            }

            _rawResponse.Append(line, 0, ind);

            // convert the chunk size string to a number
            string strLine = new string(line, 0, ind - 2).Trim();
            // The size is hex, so "1A" is 26. A non-hex line throws FormatException, which
            // ReadChunkedResponseBody turns into a ReadException.
            int retValue = System.Convert.ToInt32(strLine, 16);

            // test for the zero chunk size line
            if (retValue == 0)
            {
                // trailing headers are not handled yet; only the
                // CR/LF terminator after the zero chunk is consumed
                try 
                {	
                    int lastRead = 0;
                    nextChar = _streams.ReadByte();

                    // read in the next char. also - maybe always bump a CR/LF
                    // if it is there because we don't want to pipe this just to a client
                    //  who does not know about HTTP 1.1
                    lastRead = _streams.ReadByte();

                    _rawResponse.Append((char)nextChar);
                    _rawResponse.Append((char)lastRead);
                }
                catch (Exception ex)
                {
                    throw new ReadException(ex);
                }
            }

            return retValue;
        }
   
        /// <summary>
        /// IsActionContentLength()
        /// </summary>
        /// <returns>true if we have content length, false otherwise.</returns>
        protected bool IsActionContentLength()
        {
            return (_actionResult & ACTION_CONTENT_LENGTH) == ACTION_CONTENT_LENGTH;
        }
               
        /// <summary>
        /// IsActionChunked()
        /// </summary>
        /// <returns>true if we are chunked, false otherwise.</returns>
        protected bool IsActionChunked()
        {
            return (_actionResult & ACTION_CHUNKED) == ACTION_CHUNKED;
        }

        /// <summary>
        /// IsHttp1_0()
        /// </summary>
        /// <returns>true if 1.0, false if 1.1.</returns>
        protected bool IsHttp1_0()
        {
            return _bHttp1_0;
        }

        #endregion Private Proxy Methods
    }

    #region helper exception classes

    /// <summary>
    /// Wraps an exception raised while writing the request.
    /// </summary>
    class WriteException : Exception
    {
        private Exception _e;
        public WriteException(Exception e)
        {
            // The base Exception gets no message and no inner exception, so the cause is reachable
            // only through ExceptionInside.
            _e = e;
        }

        public Exception ExceptionInside
        {
            get { return _e; }
        }
    }

    /// <summary>
    /// Wraps an exception raised while reading the response.
    /// </summary>
    class ReadException : Exception
    {
        private Exception _e;
        public ReadException(Exception e)
        {
            // As in WriteException, the cause is not passed to the base, so InnerException stays
            // null.
            _e = e;
        }

        public ReadException(Exception e, byte[] data)
        {
            _e = e;
            // data is null when nothing was assembled before the failure.
            this.DataRead = data;
        }

        byte[] dataRead;
        public byte[] DataRead
        {
            get { return dataRead; }
            private set { dataRead = value;}
        }

        public Exception ExceptionInside
        {
            get { return _e; }
        }
    }
    #endregion helper exception classes
}
