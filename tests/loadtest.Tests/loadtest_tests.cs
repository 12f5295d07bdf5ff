/*
 * Exercises the load test's Network player and its program entry against listeners each test opens
 * itself, in place of the game server. Helpers start a player on a background thread, accept
 * connections until one sends its greeting, then write server lines to it and read what it sends
 * back. The tests check that a pid reply, even one split across writes, shows up in the player's
 * announcements, that the player reconnects after leaving or being dropped, and how the program
 * and SetupSocket behave for given inputs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace loadtest
{

// Each test plays the game server on a loopback address of its own, port 555.
public class loadtest_tests
{
	static TcpListener listen(string host)
	{
		TcpListener l = new TcpListener(IPAddress.Parse(host), 555);
		l.Start();
		return l;
	}

	static Network player(string host)
	{
		Network n = new Network(0);
		n.begin(host);
		// A background thread stops a player that is still running after its test from holding the
		// test process open.
		new Thread(n.run) { IsBackground = true }.Start();
		return n;
	}

	// Accepts connections until one greets; begin's first connection closes unused.
	static StreamReader greeted(TcpListener l)
	{
		while(true)
		{
			var accept = l.AcceptTcpClientAsync();
			// Fails the test if no player connects within 15 seconds; the receive timeout below
			// likewise bounds each ReadLine.
			Assert.True(accept.Wait(15000), "no connection");
			TcpClient c = accept.Result;
			c.ReceiveTimeout = 15000;
			StreamReader r = new StreamReader(c.GetStream());
			// Null means the peer closed before sending a line, so the loop accepts the next
			// connection.
			string line = r.ReadLine();
			if(line != null) { Assert.Equal("player bob", line); return r; }
		}
	}

	// Reads lines until one holds text, within secs seconds.
	static string expect(StreamReader r, string text, int secs = 15)
	{
		DateTime end = DateTime.Now.AddSeconds(secs);
		// The deadline is checked only between lines, so a silent peer is cut off by the 15 second
		// receive timeout instead.
		while(DateTime.Now < end)
		{
			string line = r.ReadLine();
			Assert.NotNull(line);
			if(line.Contains(text)) return line;
		}
		throw new TimeoutException(text);
	}

	static void send(StreamReader r, string text)
	{
		byte[] b = Encoding.UTF8.GetBytes(text);
		r.BaseStream.Write(b, 0, b.Length);
	}

	[Fact]
	public void player_gets_pid_announces_and_walks()
	{
		using TcpListener l = listen("127.0.0.2");
		player("127.0.0.2");
		using StreamReader r = greeted(l);
		// The pid reply is split over two writes with a pause between them, so the player must
		// join "pid 1" and "2" into pid 12.
		send(r, "pid 1");
		Thread.Sleep(300);
		send(r, "2\nlid 3\n");
		string me = expect(r, "sendnew");
		Assert.Contains("\"pid\":12,", me);
		Assert.Contains("\"health\":1,", me);
		Assert.Contains("\"pid\":\"12\"", expect(r, "sendmv"));
	}

	[Fact]
	public void player_leaves_after_90s_and_starts_over()
	{
		using TcpListener l = listen("127.0.0.3");
		player("127.0.0.3");
		using StreamReader r = greeted(l);
		send(r, "pid 4\n");
		// Waits up to 100 seconds for the announcement with health 0, then expects a leave line
		// and a closed connection.
		string me = expect(r, "\"health\":0", 100);
		Assert.StartsWith("sendnew ", me);
		Assert.StartsWith("sendleave ", r.ReadLine());
		Assert.Null(r.ReadLine());
		using StreamReader again = greeted(l);
	}

	[Fact]
	public void dropped_connection_is_reopened()
	{
		using TcpListener l = listen("127.0.0.4");
		player("127.0.0.4");
		StreamReader r = greeted(l);
		send(r, "pid 6\n");
		expect(r, "sendnew");
		r.Dispose();
		using StreamReader again = greeted(l);
	}

	[Fact]
	public void send_cmd_sends_and_echoes_to_parser()
	{
		using TcpListener l = listen("127.0.0.5");
		Network n = player("127.0.0.5");
		using StreamReader r = greeted(l);
		// The server side receives "pid 5", and the player's own announcement also carries pid 5,
		// so the command reaches its parser as well.
		n.send_cmd("pid", "5", true);
		expect(r, "pid 5");
		Assert.Contains("\"pid\":5,", expect(r, "sendnew"));
	}

	static Process start(string args)
	{
		var psi = new ProcessStartInfo("dotnet", typeof(Network).Assembly.Location + " " + args) { RedirectStandardOutput = true };
		return Process.Start(psi);
	}

	[Fact]
	public void program_starts_n_players_at_host()
	{
		using TcpListener l = listen("127.0.0.6");
		using Process p = start("2 127.0.0.6");
		try
		{
			using StreamReader a = greeted(l), b = greeted(l);
			send(a, "pid 7\n");
			send(b, "pid 8\n");
			Assert.Contains("\"pid\":7,", expect(a, "sendnew"));
			Assert.Contains("\"pid\":8,", expect(b, "sendnew"));
		}
		finally { p.Kill(); }

		using TcpListener none = listen("127.0.0.7");
		using Process q = start("abc 127.0.0.7");
		// A count that is not a number gives the first output line asserted below, and no
		// connection is made within the half second.
		string said = q.StandardOutput.ReadLine();
		Thread.Sleep(500);
		q.Kill();
		Assert.Equal("TEsting loadtest 0", said);
		Assert.False(none.Pending());
	}

	[Fact]
	public void setup_socket_fails_without_host_or_server()
	{
		Network n = new Network(0);
		// Fails once with no host set, then again with a host where nothing listens.
		Assert.False(n.SetupSocket());
		n.gamehost = "127.0.0.8";
		Assert.False(n.SetupSocket());
	}
}

}
