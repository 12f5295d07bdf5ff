// Stand-in for the game's server, used to run the load test on this machine. It keeps no game
// state: it prints the lines each connection sends and answers a player's greeting with a pid.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace gameserver
{

public class gameserver
{
	private static int lastpid = 0;

	private static void Main(string[] args)
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 555);
		listener.Start();
		Console.WriteLine("Stand-in game server listening on 127.0.0.1:555");
		for(int conn = 1; ; conn++)
		{
			TcpClient client = listener.AcceptTcpClient();
			int id = conn;
			new Thread(() => serve(client, id)).Start();
		}
	}

	// Reads one connection's lines; the first "player NAME" line gets "pid N" and "lid 1".
	private static void serve(TcpClient client, int conn)
	{
		NetworkStream stream = client.GetStream();
		StreamReader reader = new StreamReader(stream);
		bool named = false;
		try
		{
			string line;
			while((line = reader.ReadLine()) != null)
			{
				Console.WriteLine("{0}: {1}", conn, line);
				if(!named && line.StartsWith("player "))
				{
					named = true;
					byte[] reply = Encoding.UTF8.GetBytes(string.Format("pid {0}\nlid 1\n", Interlocked.Increment(ref lastpid)));
					stream.Write(reply, 0, reply.Length);
				}
			}
		}
		catch(IOException e) { Console.WriteLine("{0}: {1}", conn, e.Message); }
		Console.WriteLine("{0}: connection closed", conn);
		client.Close();
	}
}

}
