/*
 * Tests the packet wire format and the client and server: connecting, numbering clients, sending
 * both ways, broadcasting, dropping closed peers and stopping. xUnit makes a new NetTests for each
 * test, so each test gets its own port, Server and lists. StartServer records every accepted
 * stream and every packet the server receives. Wait pumps the message loop, which lets client
 * events run while a test polls these lists. Parallel runs are turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CompactNet;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class NetTests
	{
		// pumps the Windows Forms message loop until done() holds, for five seconds at most
		internal static void Wait(Func<bool> done)
		{
			DateTime end = DateTime.Now.AddSeconds(5);
			while (!done() && DateTime.Now < end)
			{
				Application.DoEvents();
				Thread.Sleep(10);
			}
			// Checks done once more, so the test fails if five seconds pass first.
			Assert.True(done());
		}

		internal static int FreePort()
		{
			// Port 0 lets the system pick a free port, which is released again before it is
			// returned.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		// a client as a caller joins it: the stream it sends on and the packets it gets
		class Peer
		{
			public SocketStream stream;
			public List<Packet> got = new List<Packet>();
			public bool closed;

			public Peer(int port)
			{
				Client c = new Client();
				c.OnConnected += delegate(object s, ClientEventArgs e) { stream = e.client; };
				c.OnDataReceived += delegate(object s, PacketEventArgs e) { got.Add(e.packet); };
				c.Connect("127.0.0.1", port);
				// This relies on Connect raising OnConnected before it returns, as
				// ClientConnectsWithTheCallersTimer checks; otherwise stream would still be null.
				stream.OnDisconnect += delegate { closed = true; };
			}
		}

		int port = FreePort();
		Server server = new Server();
		List<SocketStream> accepted = new List<SocketStream>();
		List<Packet> serverGot = new List<Packet>();

		void StartServer()
		{
			server.OnClientConnected += delegate(object s, ClientEventArgs e)
			{
				// Server events may come on other threads, so both lists are locked while adding.
				e.client.OnDataReceived += delegate(object o, PacketEventArgs p) { lock (serverGot) serverGot.Add(p.packet); };
				lock (accepted) accepted.Add(e.client);
			};
			server.Start(port);
		}

		[Fact]
		public void PacketGoesOnTheWireAndBack()
		{
			Packet p = new Packet(1);
			p.SetCommand = 7;
			p.AddInt(0x7f00);
			p.AddInt(0x7f01);
			p.AddInt(-5);
			p.AddInt(-70000);
			p.AddString("hello");
			p.AddChar('x');
			byte[] wire = p.ToWire();

			// 4-byte size, command, then type and bytes: 2 up to 0x7f00, else 4
			Assert.Equal(1 + 3 + 5 + 3 + 5 + 10 + 2, wire.Length - 4);
			Assert.Equal(new byte[] { 0, 0, 0, 29, 7, 2, 0x7f, 0, 3, 0, 0, 0x7f, 1, 4, 0, 5, 5, 0, 1, 0x11, 0x70 },
				new ArraySegment<byte>(wire, 0, 21));

			byte[] msg = new byte[wire.Length - 4];
			Array.Copy(wire, 4, msg, 0, msg.Length);
			// The body is decoded without its size prefix, and the client number 3 is supplied by
			// the caller.
			Packet back = new Packet(3, msg);
			Assert.Equal(7, back.GetCommand);
			Assert.Equal(3, back.Client);
			Assert.Equal(6, back.Args.Count);
			Assert.Equal(0x7f00, back.GetNumeric(0));
			Assert.Equal(0x7f01, back.GetNumeric(1));
			Assert.Equal(-5, back.GetNumeric(2));
			Assert.Equal(-70000, back.GetNumeric(3));
			Assert.Equal("hello", back.GetString(4));
			Assert.Equal('x', back.GetChar(5));
		}

		[Fact]
		public void EachClientGetsItsOwnNumber()
		{
			StartServer();
			Peer a = new Peer(port);
			Peer b = new Peer(port);
			b.stream.Send(new Packet(4));
			Wait(() => serverGot.Count == 1);
			Assert.NotEqual(accepted[0].clientID, accepted[1].clientID);
			// The received packet carries the client number of the stream that sent it, here b's.
			Assert.Equal(accepted[1].clientID, serverGot[0].Client);
			server.Stop();
		}

		[Fact]
		public void ClientConnectsWithTheCallersTimer()
		{
			StartServer();
			System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
			Client c = new Client(timer);
			SocketStream stream = null;
			c.OnConnected += delegate(object s, ClientEventArgs e) { stream = e.client; };
			c.Connect("127.0.0.1", port);
			Assert.NotNull(stream);
			// Connect enables the timer that was passed in.
			Assert.True(timer.Enabled);
			Wait(() => accepted.Count == 1);
			server.Stop();
		}

		[Fact]
		public void PacketsGoBothWays()
		{
			StartServer();
			Peer a = new Peer(port);
			Wait(() => accepted.Count == 1);

			Packet p = new Packet(9);
			p.AddString("down");
			accepted[0].Send(p);
			Wait(() => a.got.Count == 1);
			Assert.Equal(9, a.got[0].GetCommand);
			Assert.Equal("down", a.got[0].GetString(0));

			Packet q = new Packet(10);
			q.AddInt(-1);
			// Sends already-encoded bytes rather than a Packet.
			a.stream.Send(q.ToWire());
			Wait(() => serverGot.Count == 1);
			Assert.Equal(10, serverGot[0].GetCommand);
			Assert.Equal(-1, serverGot[0].GetNumeric(0));

			// a size that comes before the rest of its packet
			NetworkStream raw = new TcpClient("127.0.0.1", port).GetStream();
			Wait(() => accepted.Count == 2);
			byte[] wire = q.ToWire();
			// The size and the body arrive 200 ms apart, so the server has to wait for the rest of
			// the packet.
			raw.Write(wire, 0, 4);
			Thread.Sleep(200);
			raw.Write(wire, 4, wire.Length - 4);
			Wait(() => serverGot.Count == 2);

			// many packets while the client hands them out
			for (int i = 0; i < 20000; i++)
			{
				Packet n = new Packet(1);
				n.AddInt(i);
				accepted[0].Send(n);
			}
			// The count is 20001 because got[0] is still the "down" packet; the loop below checks
			// that the others arrive in order.
			Wait(() => a.got.Count == 20001);
			for (int i = 0; i < 20000; i++)
				Assert.Equal(i, a.got[i + 1].GetNumeric(0));
			server.Stop();
		}

		[Fact]
		public void SendAllReachesEveryClient()
		{
			StartServer();
			Peer a = new Peer(port);
			Peer b = new Peer(port);
			Wait(() => accepted.Count == 2);
			server.SendAll(new Packet(5));
			Wait(() => a.got.Count == 1 && b.got.Count == 1);
			Assert.Equal(5, b.got[0].GetCommand);
			server.Stop();
		}

		[Fact]
		public void ServerDropsAClientThatCloses()
		{
			StartServer();
			Peer a = new Peer(port);
			Peer b = new Peer(port);
			Wait(() => accepted.Count == 2);
			bool gone = false;
			accepted[0].OnDisconnect += delegate { gone = true; };
			a.stream.Close();
			Wait(() => gone);

			// sending to the closed client would throw
			server.SendAll(new Packet(6));
			Wait(() => b.got.Count == 1);

			// a peer that closes in the middle of a packet
			TcpClient raw = new TcpClient("127.0.0.1", port);
			Wait(() => accepted.Count == 3);
			bool cut = false;
			accepted[2].OnDisconnect += delegate { cut = true; };
			// The size announces 10 bytes but only 3 follow before the close, and the server still
			// raises OnDisconnect.
			raw.GetStream().Write(new byte[] { 0, 0, 0, 10, 1, 2, 3 }, 0, 7);
			raw.Close();
			Wait(() => cut);

			server.Stop();
		}

		[Fact]
		public void StopClosesClientsAndStopsListening()
		{
			StartServer();
			Peer a = new Peer(port);
			Wait(() => accepted.Count == 1);
			server.Stop();
			// After Stop, the peer sees its connection closed and new connections are refused.
			Wait(() => a.closed);
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));

			// a stop while clients are closing
			server = new Server();
			// A new Server is subscribed by StartServer, and accepted starts empty so the count of
			// 100 is exact.
			accepted.Clear();
			StartServer();
			List<TcpClient> peers = new List<TcpClient>();
			for (int i = 0; i < 100; i++)
				peers.Add(new TcpClient("127.0.0.1", port));
			Wait(() => accepted.Count == 100);
			new Thread(() => peers.ForEach(p => p.Close())).Start();
			// The test only needs this Stop to return without throwing while the other thread
			// closes the peers.
			server.Stop();
		}
	}
}
