/*
 * Check the raw request text HttpRequest builds: the request line, upper-cased default headers,
 * CRLF framing, form and raw bodies with their UTF-8 Content-Length, Basic authorization and
 * header parsing.
 */
using System;
using System.Collections.Specialized;
using System.Text;
using Com.HP.App.HPToolkit.HPProxy;
using Xunit;

public class HttpRequestTests
{
	[Fact]
	public void GetHasRequestLineDefaultHeadersAndNoBody()
	{
		string request = new HttpRequest("/index.html").Request;

		Assert.StartsWith("GET /index.html HTTP/1.1\r\n", request);
		Assert.Contains("\r\nHOST:localhost", request);
		Assert.Contains("\r\nUSER-AGENT:" + HttpProxy.ProxyVersion, request);
		Assert.Contains("\r\nCONTENT-LENGTH:0", request);
		Assert.EndsWith("\r\n\r\n", request);
	}

	[Fact]
	public void PostFromElementsEncodesValuesAndSkipsNulls()
	{
		NameValueCollection elements = new NameValueCollection();
		elements.Add("name", "a b&c");
		elements.Add("city", "Zürich");
		// A pair with a null value is left out of the body.
		elements.Add("empty", null);

		HttpRequest httpRequest = new HttpRequest("/form", elements, true);
		string request = httpRequest.Request;

		Assert.Equal("name=a+b%26c&city=Z%C3%BCrich", httpRequest.Body);
		Assert.StartsWith("POST /form HTTP/1.1\r\n", request);
		// 29 counts name=a+b%26c (12), & (1) and city=Z%C3%BCrich (16); ü encodes as its two UTF-8
		// bytes.
		Assert.Contains("\r\nCONTENT-LENGTH:29", request);
		// The CRLF after the body is not counted in Content-Length.
		Assert.EndsWith("\r\n\r\nname=a+b%26c&city=Z%C3%BCrich\r\n", request);
	}

	[Fact]
	public void RawBodyAnnouncesItsUtf8ByteCount()
	{
		string request = new HttpRequest("/x", "é€").Request;

		// é takes 2 UTF-8 bytes and € takes 3, giving 5 rather than the 2 characters.
		Assert.Contains("\r\nCONTENT-LENGTH:5", request);
		Assert.EndsWith("\r\n\r\né€\r\n", request);
	}

	[Fact]
	public void PasswordGivesBasicAuthorization()
	{
		HttpRequest httpRequest = new HttpRequest("/x");
		Assert.False(httpRequest.PasswordSet);

		httpRequest.Password = "secret";

		Assert.True(httpRequest.PasswordSet);
		// The user name is empty, so the encoded credential is :secret.
		string expected = Convert.ToBase64String(Encoding.UTF8.GetBytes(":secret"));
		Assert.Contains("\r\nAuthorization:Basic " + expected + "\r\n", httpRequest.Request);
	}

	[Fact]
	public void Http1_0VersionAndMethodName()
	{
		string request = new HttpRequest("/x", HttpRequest.MethodFilter.Head, HttpRequest.ProtocolFilter.Http1_0).Request;

		Assert.StartsWith("HEAD /x HTTP/1.0\r\n", request);
	}

	[Fact]
	public void AddHeadersSplitsOnFirstColonOnly()
	{
		HttpRequest httpRequest = new HttpRequest("/x");

		// The name is trimmed and upper-cased, and only the first colon splits, so the value keeps
		// :80.
		httpRequest.AddHeaders(new string[] { " x-target :a:80" });

		Assert.Equal("a:80", httpRequest.RequestHeaderTable["X-TARGET"]);
		Assert.Contains("\r\nX-TARGET:a:80\r\n", httpRequest.Request);
	}
}
