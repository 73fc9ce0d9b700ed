/*
 * Exercise the three device streams against a real loopback TCP peer. Device.Listen binds a free
 * port, accepts one connection on a background task, runs a scripted serve action on it and then
 * closes the connection. Each test waits on the returned task so the peer finishes before the test
 * ends. Echo and AssertEchoedByteByByte form the shared round-trip check, while the composite
 * tests also cover connect failure, read timeout, buffered reads and a full HTTP exchange.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Com.HP.App.HPTools.LogTools;
using Com.HP.App.HPToolkit.HPProxy;
using Com.HP.App.HPToolkit.HPStreams;
using CompioWorkaround;
using Xunit;

/// <summary>
/// A device on a free loopback port: serve runs on the one connection it accepts.
/// </summary>
static class Device
{
	public static string Listen(Action<NetworkStream> serve, out Task served)
	{
		// Port 0 asks the system for a free port, which is read back from LocalEndpoint after
		// Start.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		served = Task.Run(() =>
		{
			// Disposing the client once serve returns hangs up, which is how a test's reads reach
			// end of stream.
			using (TcpClient client = listener.AcceptTcpClient())
			{
				serve(client.GetStream());
			}
			listener.Stop();
		});
		return "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
	}

	/// <summary>
	/// Sends back what one read brings, then hangs up.
	/// </summary>
	public static void Echo(NetworkStream stream)
	{
		// One read of up to 256 bytes is made, and exactly the count read is written back.
		byte[] buffer = new byte[256];
		stream.Write(buffer, 0, stream.Read(buffer, 0, buffer.Length));
	}

	public static void AssertEchoedByteByByte(HPStream stream)
	{
		stream.Write(Encoding.ASCII.GetBytes("hi"), 0, 2);
		Assert.Equal('h', stream.Read());
		Assert.Equal('i', stream.Read());
		// -1 comes only after the peer has hung up, so this also checks end of stream.
		Assert.Equal(-1, stream.Read());
		stream.Close();
		stream.Dispose();
	}
}

class NoLogger : ILogger
{
	public void LogInfo(string message, LogMessageType type) { }
	public void LogThreadID(string message, int threadID, LogMessageType type) { }
}

[Collection("hppccompio")]
public class CompositeStreamTests
{
	[Fact]
	public void WritesReadsBackAndCloses()
	{
		Task served;
		CompositeStream stream = new CompositeStream(Device.Listen(Device.Echo, out served), -1, new NoLogger());

		stream.Write(Encoding.ASCII.GetBytes("xxhelloxx"), 2, 5);
		byte[] buffer = new byte[16];
		Assert.Equal(5, stream.Read(buffer, 0, buffer.Length));
		Assert.Equal("hello", Encoding.ASCII.GetString(buffer, 0, 5));
		Assert.Equal(-1, stream.Read());
		stream.Close();
		stream.Dispose();
		served.Wait();
	}

	[Fact]
	public void ConstructorThrowsWhenNothingListens()
	{
		// Binding and then stopping a listener yields a port that nothing is listening on.
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		string address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();

		// Assert.Throws needs the exact Exception type, not a subclass.
		Exception e = Assert.Throws<Exception>(() => new CompositeStream(address, -1, new NoLogger()));
		Assert.Contains("could not connect: " + address, e.Message);
	}

	[Fact]
	public void TimeOutReachesTheChannel()
	{
		Task served;
		// The peer blocks reading a byte the client never sends, so the 200 ms read is expected to
		// give up with 0 bytes; the 5000 ms wait keeps a hang from stalling the run, and Close
		// later frees the peer's read.
		CompositeStream stream = new CompositeStream(Device.Listen(s => s.Read(new byte[1], 0, 1), out served), 200, new NoLogger());

		Task<int> read = Task.Run(() => stream.Read(new byte[4], 0, 4));

		Assert.True(read.Wait(5000));
		Assert.Equal(0, read.Result);
		stream.Close();
		served.Wait();
	}

	[Fact]
	public void ReadBufferHandsOneBulkReadOutAcrossSmallerReads()
	{
		byte[] sent = new byte[100];
		for (int i = 0; i < sent.Length; i++) sent[i] = (byte)i;
		Task served;
		CompositeStream stream = new CompositeStream(Device.Listen(s => s.Write(sent, 0, sent.Length), out served), -1, new NoLogger());
		// Waiting here ensures all 100 bytes are sent and the peer has hung up before reading
		// starts.
		served.Wait();

		// ReadBuffer gets no reference to stream, yet it is expected to hand out the bytes the
		// peer sent, at most 30 per call; 100 bytes need at least four calls, and the cap of 50
		// ends the loop if data stops coming.
		ReadBuffer readBuffer = new ReadBuffer();
		byte[] received = new byte[sent.Length];
		int total = 0;
		for (int call = 0; call < 50 && total < sent.Length; call++)
		{
			byte[] part = new byte[30];
			ulong length = (ulong)part.Length;
			Assert.True(readBuffer.BufferedRead(part, ref length));
			Assert.True(length <= 30);
			Array.Copy(part, 0, received, total, (int)length);
			total += (int)length;
		}

		Assert.Equal(sent, received);
		stream.Close();
	}

	[Fact]
	public void HttpProxyGetsAResponseOverTheStream()
	{
		Task served;
		string address = Device.Listen(s =>
		{
			StringBuilder request = new StringBuilder();
			while (!request.ToString().EndsWith("\r\n\r\n")) request.Append((char)s.ReadByte());
			byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello");
			s.Write(response, 0, response.Length);
		}, out served);
		CompositeStream stream = new CompositeStream(address, -1, new NoLogger());
		HttpProxy proxy = new HttpProxy(new NoLogger());

		Assert.Equal(HttpProxyReturnValue.Success, proxy.DoRequest(stream, new HttpRequest("/status").Request));

		Assert.Equal("200", proxy.Response.ResponseCode);
		Assert.Equal("hello", proxy.Response.ResponseStringData);
		stream.Close();
		served.Wait();
	}
}

public class Dot4StreamTests
{
	[Fact]
	public void RoundTrip()
	{
		Task served;
		string[] address = Device.Listen(Device.Echo, out served).Split(':');

		Device.AssertEchoedByteByByte(new Dot4Stream(address[0], int.Parse(address[1]), "PRINT", true));
		served.Wait();
	}

	[Fact]
	public void FailedReadGivesNoBytes()
	{
		Task served;
		string[] address = Device.Listen(s => s.Read(new byte[1], 0, 1), out served).Split(':');
		// The timeout is set on the type rather than on a stream, so it is reset in finally to
		// keep it out of other tests.
		Dot4StreamsInterface.SetTimeout(200);
		try
		{
			Dot4Stream stream = new Dot4Stream(address[0], int.Parse(address[1]), "PRINT", true);

			Assert.Equal(0, stream.Read(new byte[4], 0, 4));
			Assert.Equal(-1, stream.ReadByte());
			stream.Close();
		}
		finally
		{
			Dot4StreamsInterface.SetTimeout(0);
		}
		served.Wait();
	}
}

public class MarvelCompositeStreamTests
{
	[Fact]
	public void RoundTrip()
	{
		Task served;

		Device.AssertEchoedByteByByte(new MarvelCompositeStream(Device.Listen(Device.Echo, out served)));
		served.Wait();
	}
}
