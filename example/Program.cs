/*
 * Command-line client that checks its arguments, opens one of three device stream kinds at
 * host:port, sends a single HTTP request through HttpProxy and prints what came back. Arguments
 * run in order: stream kind, host:port, URL, then name=value pairs that turn the GET into a form
 * POST. Standard output gets the proxy result, status line, headers, any redirect target, a blank
 * line and the body, while log lines and errors go to standard error. Exit code 2 means bad usage,
 * 1 a failed connect or request, and 0 success.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using Com.HP.App.HPTools.LogTools;
using Com.HP.App.HPToolkit.HPProxy;
using Com.HP.App.HPToolkit.HPStreams;

/// <summary>
/// Writes the library's log lines to the console (standard error, beside the result).
/// </summary>
class ConsoleLogger : ILogger
{
	public void LogInfo(string message, LogMessageType type)
	{
		Console.Error.WriteLine("[" + type + "] " + message);
	}

	public void LogThreadID(string message, int threadID, LogMessageType type)
	{
		Console.Error.WriteLine("[" + type + " thread " + threadID + "] " + message);
	}
}

/// <summary>
/// Opens a device stream and runs one HTTP request over it: a GET, or a POST of name=value pairs.
/// </summary>
static class Program
{
	const string Usage = "usage: Example <composite|dot4|marvel> <host:port> <url> [name=value ...]";

	static int Main(string[] args)
	{
		// With fewer than three arguments colon stays -1, which fails the check below, and colon <
		// 1 also rejects an empty host; "host:9100" gives colon 4 and port 9100, though only the
		// dot4 stream gets host and port apart.
		int colon = args.Length < 3 ? -1 : args[1].LastIndexOf(':');
		int port;
		if (colon < 1 || !int.TryParse(args[1].Substring(colon + 1), out port)
			|| Array.IndexOf(new string[] { "composite", "dot4", "marvel" }, args[0]) < 0)
		{
			Console.Error.WriteLine(Usage);
			return 2;
		}

		NameValueCollection elements = new NameValueCollection();
		// Each pair splits at its first '=', so "a=b=c" gives name a and value b=c; a missing '='
		// or an empty name is a usage error.
		for (int i = 3; i < args.Length; i++)
		{
			int equals = args[i].IndexOf('=');
			if (equals < 1)
			{
				Console.Error.WriteLine(Usage);
				return 2;
			}
			elements.Add(args[i].Substring(0, equals), args[i].Substring(equals + 1));
		}

		ILogger logger = new ConsoleLogger();
		HPStream stream;
		try
		{
			if (args[0] == "composite")
				stream = new CompositeStream(args[1], -1, logger);
			else if (args[0] == "dot4")
				stream = new Dot4Stream(args[1].Substring(0, colon), port, "HTTP", true);
			else
				stream = new MarvelCompositeStream(args[1]);
		}
		catch (Exception e)
		{
			Console.Error.WriteLine(e.Message);
			return 1;
		}

		HttpRequest request = elements.Count == 0 ? new HttpRequest(args[2]) : new HttpRequest(args[2], elements, true);
		HttpProxy proxy = new HttpProxy(logger);
		HttpProxyReturnValue result = proxy.DoRequest(stream, request.Request);

		Console.WriteLine(result);
		HttpResponse response = proxy.Response;
		if (response != null)
		{
			Console.WriteLine(response.ResponseVersion + " " + response.ResponseCode + " " + response.ResponseCodeMessage);
			foreach (DictionaryEntry header in response.Headers)
				Console.WriteLine(header.Key + ": " + header.Value);
		}
		if (proxy.Location != null)
			Console.WriteLine("Redirected to: " + proxy.Location);
		Console.WriteLine();
		if (proxy.ResponseData != null)
			Console.WriteLine(Encoding.UTF8.GetString(proxy.ResponseData));
		// When both messages are set, only the read message is printed.
		if (proxy.ReadExceptionMsg != null || proxy.WriteExceptionMsg != null)
			Console.Error.WriteLine(proxy.ReadExceptionMsg ?? proxy.WriteExceptionMsg);
		stream.Close();

		return result == HttpProxyReturnValue.Success || result == HttpProxyReturnValue.SuccessClose ? 0 : 1;
	}
}
