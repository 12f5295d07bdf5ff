/*
 * Runs a number of simulated players against a game host over TCP on port 555, each with its own
 * Network object and thread. Each player thread reconnects, waits for the server to send a "pid"
 * line, then sends a join message, periodic re-announcements and random moves. After 90 seconds it
 * sends a leave message, closes at 93 seconds, and starts over with a fresh connection. Outgoing
 * text is appended to a queue under quelock and written only by Update, which also reads incoming
 * bytes and splits them into newline-terminated lines.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace loadtest
{

public class loadtest
{
	public static void Log(string text, params object[] args)
	{
		Console.WriteLine(string.Format(text,args));		
	}

      private static void Main(string[] args)
      {
		int numt;
		// A missing value or one that does not parse leaves numt at 0, and no players are started.
		int.TryParse(args.Length > 0 ? args[0] : "",out numt);
            Console.WriteLine("TEsting loadtest {0}",numt);

		Network netw;
		for(int i=0; i<numt; i++)
		{
			netw = new Network(i);
			// The host comes from the second argument if given, otherwise the default address.
			netw.begin(args.Length > 1 ? args[1] : "203.0.113.10");
			System.Threading.Thread t1 = new System.Threading.Thread(netw.run);
			t1.Start();
		}
		// Blocks the main thread for 10,000,000 ms (about 2.8 hours).
		System.Threading.Thread.Sleep(10000000);
	}

}


public class Network
{
	private static int Port = 555;
	private TcpClient mySocket = null;
	private NetworkStream theStream = null;

	public string gamehost = "";
	/// <summary>
	/// Random.Shared is thread-safe, so all player threads can use this one instance.
	/// </summary>
	private static Random rand = System.Random.Shared;
	private int myid = 0;
	/// <summary>
	/// Holds outgoing text until Update writes it to the stream and clears it.
	/// </summary>
	private string que = "";
	private object quelock = new object();

	private float atx = 0;
	private float atz = 0;
	/// <summary>
	/// Stays -1 until the server sends a line such as "pid 7".
	/// </summary>
	private int pid = -1;

	public Network(int id)
	{
		myid = id;
	}

	/// <summary>
	/// With echo set, the packet is also fed to process_line as if received. For example,
	/// send_cmd("pid","7",true) sets pid to 7, because int.Parse accepts the trailing newline.
	/// </summary>
	public void send_cmd(string cmd, string obj, bool echo)
	{
		var packet = string.Format("{0} {1}\n", cmd, obj);
		send_que(packet);
                byte[] outbf = Encoding.UTF8.GetBytes(packet);
		if(echo) process_line(outbf,0,outbf.Length);
	}

	public void send_que(string x)
	{
		lock(quelock) {  que += x; }
	}

	/// <summary>
	/// Keeps the bytes of an incomplete line until the next read completes it.
	/// </summary>
	byte [] lastbf = null;

	public void run()
	{
		int loopc = 0;
		int ticks = 0;
		while(true)
		{
			bool done = false;
			bool sentleave = false;

			DateTime startime = DateTime.Now;
			pid = -1;
			Start();
			Console.WriteLine("Start player loop {0}:{1}",myid,pid);

			while(true)
			{
				Update();

				System.Threading.Thread.Sleep(10);
				if((loopc % 100) == 1) ++ticks;

				if(pid < 0)
					continue;	// Wait for us to be assigned pid

				// loopc only advances once a pid is set, so this block runs on every 20th
				// iteration, roughly every 200 ms plus the time spent in Update.
				if(((loopc++) % 20) == 10)
				{
					if(!done)
					{
						Console.WriteLine("Started player loop {0}:{1}",myid,pid);

						send_me(1.0f);
						done = true;
					}
					if(!sentleave) if((ticks % 10) == 1) send_me(1.0f);
					if(!sentleave) random_move();

					TimeSpan elap = DateTime.Now.Subtract(startime);
					if(!sentleave) if(elap.TotalSeconds > 90)
					{
						send_me(0.0f);
						send_leave(0.0f);
						sentleave = true;
						// Flushes the leave messages now rather than waiting for the next
						// iteration.
						Update();
						Console.WriteLine("Removing player {0}:{1}",myid,pid);
					}
					if(elap.TotalSeconds > 93)
					{
						doclose("loadloop");
						Console.WriteLine("Ending player loop {0}:{1}",myid,pid);
						// Leaving the inner loop restarts the outer one, which resets pid and
						// reconnects.
						break;
					}
				}
			}
		}
	}

	private void send_me(float health)
	{
		var packet = string.Format("sendnew {{\"uid\":\"{0}_2\",\"username\":\"Load{0}\",\"pid\":{0},\"thing\":\"player\",\"prefab\":\"03_boy_red_haired\",\"pos\":{{ \"x\":1.0,\"y\":19.142581939697267,\"z\":4.0}},\"isghost\":false,\"health\":{1},\"mmr\":91,\"isrobot\":false}}\n", pid, health);
		send_que(packet);
	}

	private void send_leave(float health)
	{
		var packet = string.Format("sendleave {{\"uid\":\"{0}_2\",\"username\":\"Load{0}\",\"pid\":{0},\"thing\":\"player\",\"prefab\":\"03_boy_red_haired\",\"pos\":{{ \"x\":1.0,\"y\":19.142581939697267,\"z\":4.0}},\"isghost\":false,\"health\":{1},\"mmr\":91,\"isrobot\":false}}\n", pid, health);
		send_que(packet);
	}

	private void random_move()
	{
		// Each axis moves by a random step in [-0.5, 0.5).
		atx += (float)(rand.NextDouble()) - 0.5f;
		atz += (float)(rand.NextDouble()) - 0.5f;

		// Invariant culture keeps '.' as the decimal separator in the JSON.
		var packet = string.Format(System.Globalization.CultureInfo.InvariantCulture, "sendmv {{\"at\":{{\"x\":{0},\"y\":0,\"z\":{1}}},\"look\":{{\"x\":0.00,\"y\":0.00,\"z\":1.00}},\"mv\":{{\"x\":0.00,\"y\":0.00}},\"pid\":\"{2}\",\"uid\":\"{2}_2\"}}\n", atx, atz, pid);
		send_que(packet);
	}


	private bool isopen;

    private void Start()
    {
        if (!SetupSocket())
        {
        }
    }


      private void process_line(byte [] inbf, int from, int to)
      {
       	// Decodes bytes from..to-1 and splits at the first space. Lines with no space are ignored.
       	string inputline = Encoding.UTF8.GetString(inbf,from,to-from);
                int idx = inputline.IndexOf(' ');
                if(idx < 0) return;
                string cmd = inputline.Substring(0,idx);
                string obj = inputline.Substring(idx+1);

                if(cmd == "pid")
                {
                        pid = int.Parse(obj);
			Console.WriteLine("We got assigned pid {0}",pid);
                }
                else if(cmd == "lid")
                {
                        int lid = int.Parse(obj);
                        Console.WriteLine("We got LID {0}",lid);
                }
	}


	/// <summary>
	/// Prepends leftover bytes first. For example, leftover "pi" plus new "d 3\nx" gives "pid
	/// 3\nx": "pid 3" is processed and "x" is kept for the next call.
	/// </summary>
	private void process_packet(byte [] inbf, int len)
	{
		if(lastbf != null)
		{
			byte [] combuf = new byte[lastbf.Length+len];
			System.Buffer.BlockCopy(lastbf,0,combuf,0,lastbf.Length);
			System.Buffer.BlockCopy(inbf,0,combuf,lastbf.Length,len);
			inbf = combuf; len = combuf.Length;
		}

		int i;
		int startpos = 0;

		for(i=0; i<len; i++)
		{
			if(inbf[i] == 10)
			{
				// A bad line, such as a pid that does not parse, is logged and the remaining lines
				// are still processed.
				try { process_line(inbf,startpos,i); }
				catch(Exception p) { loadtest.Log("NET: process_line {0}",p.Message); }
				startpos = i+1;
			}
		}
		lastbf = null;
		if(startpos < len)
		{
			lastbf = new byte[len - startpos];
			System.Buffer.BlockCopy(inbf,startpos,lastbf,0,len - startpos);
		}
	}

	public void begin(string host)
	{
		gamehost = host;
		SetupSocket();
	}

	private void Update()
	{
		if(mySocket == null || !mySocket.Connected)
		{
			if(!SetupSocket())
				return;
		}
		try
		{
			if(theStream.DataAvailable)
			{
				int size = 1024;
				byte []inbytes = new byte[size+10];
				// Reads at most 1023 bytes per call, so longer input arrives over several Updates.
				int readlen = theStream.Read(inbytes,0,size-1);
				try
				{
					process_packet(inbytes,readlen);
				}
				catch(Exception p) { loadtest.Log("NET: process_packet {0} {1}",p.Message,p.StackTrace); return; }
			}
		}
		catch(Exception e)
		{
			loadtest.Log("Exception reading socket {0}:{1} {2} {3} ",myid,pid,e.Message,e.StackTrace);
			doclose("reading socket");
			return; }

		lock(quelock)
		{
			if(que.Length > 0)
			{
                      		// The whole queue goes out in a single Write. It is cleared even if
                      		// the write fails, so that text is dropped.
                      		byte[] outbytes = Encoding.UTF8.GetBytes(que);
				try { 
					theStream.Write(outbytes,0,outbytes.Length);
				}
				catch(Exception e) {
					loadtest.Log("Exception writing to network {0}:{1} {2}",myid,pid,e.Message); 
					doclose("writing"); 
				}
				que = "";
			}
		}
	}

	public void doclose(string whence)
	{
		// Logs only the first close after a successful connect, so repeated calls stay quiet.
		if(isopen)
		{
			isopen = false;
			loadtest.Log("Closing socket {0}",whence);
		}
		if(mySocket != null) mySocket.Close();
		mySocket = null;
	}

	// Create a socket to connect to the server, TCP
	public bool SetupSocket()
	{
		// An empty host fails at once, without closing or creating a socket.
		if(gamehost.Length == 0)
			return false;
		doclose("setupsocket");
		mySocket = new TcpClient();
		// A 1 ms receive timeout keeps reads short, and NoDelay sends small packets without Nagle
		// buffering.
		mySocket.ReceiveTimeout = 1;
		mySocket.NoDelay = true;
		try
		{
			System.Net.IPAddress[] addrs = System.Net.Dns.GetHostAddresses(gamehost);
			// Only the first resolved address is tried.
			System.Net.IPAddress serverAddr = addrs[0];
			loadtest.Log("socket connecting {0} {1}:{2}",serverAddr.ToString(),myid,pid);
			mySocket.Connect(serverAddr,Port);
			isopen=true;
			theStream = mySocket.GetStream();

			// The greeting is queued and goes out on the next Update.
			send_que("player bob\n");
			return true;
		}
		catch (Exception e)
		{
			loadtest.Log("Socket error: {0} {1} {2}",myid,pid,e.Message);			
			doclose("createsocket");
			return false;
		}
	}

	void OnApplicationQuit()
	{
		if(mySocket != null && mySocket.Connected)
   			 mySocket.Close();
	}

}

}
