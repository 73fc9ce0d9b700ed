/*
 * Test HttpProxy.DoRequest without a network: ScriptedStream plays a prepared raw response and
 * records the request bytes written. The cases cover how the end of the body is found
 * (Content-Length, chunked, HEAD, read until end of stream, statuses without a body). They also
 * cover the parsed status line and headers, the Location value, result codes with their error
 * messages, and the DataWrite and DataRead events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Com.HP.App.HPToolkit.HPProxy;
using Xunit;

public class HttpProxyTests
{
	/// <summary>
	/// Serves a prepared response and records what is written; can fail its writes.
	/// </summary>
	class ScriptedStream : MemoryStream
	{
		/// <summary>
		/// Writes go to this separate stream, so the request sent never mixes into the response
		/// still to be read from the base stream.
		/// </summary>
		public MemoryStream Written = new MemoryStream();
		public bool FailWrite;

		public ScriptedStream(string response) : base(Encoding.UTF8.GetBytes(response)) { }

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (FailWrite) throw new IOException("device gone");
			Written.Write(buffer, offset, count);
		}
	}

	/// <summary>
	/// A fresh stream is made per call, and the default request is a bare GET with no headers.
	/// </summary>
	static HttpProxyReturnValue Run(HttpProxy proxy, string response, string request = "GET /x HTTP/1.1\r\n\r\n")
	{
		return proxy.DoRequest(new ScriptedStream(response), request);
	}

	[Fact]
	public void ContentLengthBodyAndParsedResponse()
	{
		HttpProxy proxy = new HttpProxy();
		ScriptedStream stream = new ScriptedStream("HTTP/1.1 404 Not Found\r\nContent-Type: text/plain\r\nContent-Length: 5\r\n\r\nhello");
		string request = new HttpRequest("/missing").Request;

		Assert.Equal(HttpProxyReturnValue.Success, proxy.DoRequest(stream, request));

		Assert.Equal(request, Encoding.UTF8.GetString(stream.Written.ToArray()));
		Assert.Equal("hello", Encoding.UTF8.GetString(proxy.ResponseData));
		Assert.Equal("HTTP/1.1", proxy.Response.ResponseVersion);
		Assert.Equal("404", proxy.Response.ResponseCode);
		Assert.Equal("Not Found", proxy.Response.ResponseCodeMessage);
		// The header is asked for in upper case yet found from Content-Type, so header names match
		// without regard to case.
		Assert.Equal("text/plain", proxy.Response.GetHeaderValue("CONTENT-TYPE"));
		Assert.Equal("hello", proxy.Response.ResponseStringData);
		Assert.Null(proxy.Location);
	}

	[Fact]
	public void ChunkedBodyIsJoined()
	{
		HttpProxy proxy = new HttpProxy();

		// Chunk sizes are hex lines: 5 gives "hello", 6 gives " world", and 0 ends the body.
		HttpProxyReturnValue result = Run(proxy, "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n");

		Assert.Equal(HttpProxyReturnValue.Success, result);
		Assert.Equal("hello world", Encoding.UTF8.GetString(proxy.ResponseData));
	}

	[Fact]
	public void ChunkedBodyCutShortKeepsTheChunksRead()
	{
		HttpProxy proxy = new HttpProxy();

		// The second chunk announces 6 bytes but only 3 arrive, so the result is ReadException,
		// yet the first chunk stays in ResponseData.
		HttpProxyReturnValue result = Run(proxy, "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n wo");

		Assert.Equal(HttpProxyReturnValue.ReadException, result);
		Assert.Equal("hello", Encoding.UTF8.GetString(proxy.ResponseData));
	}

	[Fact]
	public void HeadReadsNoBody()
	{
		HttpProxy proxy = new HttpProxy();

		// The announced length of 100 is not read after a HEAD request, and ResponseData holds
		// fixed text instead.
		HttpProxyReturnValue result = Run(proxy, "HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n", "HEAD /x HTTP/1.1\r\n\r\n");

		Assert.Equal(HttpProxyReturnValue.Success, result);
		Assert.Equal("HEAD request, no content", Encoding.UTF8.GetString(proxy.ResponseData));
	}

	[Fact]
	public void LocationIsKept()
	{
		HttpProxy proxy = new HttpProxy();

		Run(proxy, "HTTP/1.1 302 Found\r\nLocation: /new\r\nContent-Length: 0\r\n\r\n");

		Assert.Equal("/new", proxy.Location);
		Assert.Equal("/new", proxy.Response.ResponseLocation);
		// Content-Length 0 gives an empty array, not null.
		Assert.Empty(proxy.ResponseData);
	}

	[Fact]
	public void BodyWithoutLengthRunsToTheCloseUnlessTheStatusHasNone()
	{
		HttpProxy proxy = new HttpProxy();

		Assert.Equal(HttpProxyReturnValue.Success, Run(proxy, "HTTP/1.0 200 OK\r\n\r\nuntil close"));
		Assert.Equal("until close", Encoding.UTF8.GetString(proxy.ResponseData));

		// A 304 carries no body, so the trailing text is left unread, and ResponseData from the
		// previous run on this proxy is not kept.
		Run(proxy, "HTTP/1.1 304 Not Modified\r\n\r\nHTTP/1.1 200 OK");
		Assert.Null(proxy.ResponseData);
	}

	[Fact]
	public void HeadersAreFoundUnderTurkishCulture()
	{
		CultureInfo culture = CultureInfo.CurrentCulture;
		// Under tr-TR, culture-aware upper-casing turns i into dotted İ, which would break
		// matching of names such as Location and the COOKIE header below; this test expects both
		// to come out as in the invariant culture.
		CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
		try
		{
			HttpProxy proxy = new HttpProxy();

			HttpProxyReturnValue result = Run(proxy, "HTTP/1.1 302 Found\r\nLocation: /new\r\nConnection: close\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nok\r\n0\r\n\r\n");

			Assert.Equal(HttpProxyReturnValue.SuccessClose, result);
			Assert.Equal("/new", proxy.Location);
			Assert.Equal("/new", proxy.Response.ResponseLocation);
			Assert.Equal("ok", Encoding.UTF8.GetString(proxy.ResponseData));

			HttpRequest request = new HttpRequest("/x");
			request.AddHeader("Cookie", "a=b");
			Assert.Contains("\r\nCOOKIE:a=b", request.Request);
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public void ResponseWithOnlyACodeHasNoHeaders()
	{
		// A response built from just a code has no Location and an empty header list.
		HttpResponse response = new HttpResponse("500");

		Assert.Null(response.ResponseLocation);
		Assert.Empty(response.HeaderValues);
	}

	[Fact]
	public void ConnectionCloseGivesSuccessClose()
	{
		HttpProxy proxy = new HttpProxy();

		HttpProxyReturnValue result = Run(proxy, "HTTP/1.0 200 OK\r\nConnection: close\r\nContent-Length: 2\r\n\r\nok");

		Assert.Equal(HttpProxyReturnValue.SuccessClose, result);
		Assert.Equal("ok", Encoding.UTF8.GetString(proxy.ResponseData));
	}

	[Fact]
	public void BodyCutShortGivesReadException()
	{
		HttpProxy proxy = new HttpProxy();

		// Only 3 of the 10 announced bytes arrive, so the failure is reported as a read, with no
		// write message.
		HttpProxyReturnValue result = Run(proxy, "HTTP/1.1 200 OK\r\nContent-Length: 10\r\n\r\nabc");

		Assert.Equal(HttpProxyReturnValue.ReadException, result);
		Assert.Contains("Connection ended before the response body was complete", proxy.ReadExceptionMsg);
		Assert.Null(proxy.WriteExceptionMsg);
	}

	[Fact]
	public void FailingWriteGivesWriteExceptionAndEventsTellTheOutcome()
	{
		HttpProxy proxy = new HttpProxy();
		List<string> events = new List<string>();
		proxy.DataWrite += (sender, e) => events.Add("write " + e.Success);
		proxy.DataRead += (sender, e) => events.Add("read " + e.Success);

		ScriptedStream stream = new ScriptedStream("HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");
		Assert.Equal(HttpProxyReturnValue.Success, proxy.DoRequest(stream, "GET /x HTTP/1.1\r\n\r\n"));
		// On success the request raises DataWrite twice and DataRead once, in that order, each
		// reporting true.
		Assert.Equal(new[] { "write True", "write True", "read True" }, events);

		events.Clear();
		stream = new ScriptedStream("");
		stream.FailWrite = true;
		Assert.Equal(HttpProxyReturnValue.WriteException, proxy.DoRequest(stream, "GET /x HTTP/1.1\r\n\r\n"));
		Assert.Contains("device gone", proxy.WriteExceptionMsg);
		// With every write failing, the same three events fire, all reporting false, and the read
		// event still fires.
		Assert.Equal(new[] { "write False", "write False", "read False" }, events);
	}
}
