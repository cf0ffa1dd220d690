using System;
using System.Windows.Forms;
using CompactNet;
using CalriBex;

namespace Example
{
	/// <summary>
	/// a row of the grid for one packet: its value, its command and its client
	/// </summary>
	public class PacketRow : GridRow
	{
		private Packet packet;

		/// <summary>
		/// The packet's first item becomes the row's object, so a packet without items throws here.
		/// </summary>
		public PacketRow(Packet p) : base(p.Args[0])
		{
			packet = p;
		}

		public override string GetColumnData(int i)
		{
			// These indices follow the column order Name, Command, Client.
			if (i==1)
				return packet.GetCommand.ToString();
			// On the client side this is the receiving stream's clientID, which is 0.
			if (i==2)
				return packet.Client.ToString();
			return base.GetColumnData(i);
		}
	}

	/// <summary>
	/// Example PORT WORD...: a server on PORT that relays every packet to all its clients,
	/// and a client that sends one packet a word and shows each packet that comes back
	/// </summary>
	public class Program
	{
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(Start(args));
		}

		public static Form Start(string[] args)
		{
			int port = int.Parse(args[0]);
			Server server = new Server();
			server.OnClientConnected += delegate(object sender, ClientEventArgs e)
			{
				e.client.OnDataReceived += delegate(object s, PacketEventArgs p)
				{
					// Every packet goes back to all clients, the sender included.
					server.SendAll(p.packet);
				};
			};
			server.Start(port);

			Form form = new Form();
			form.Text = "CompactNet and CalriBex";
			CalriBex.CalriBex grid = new CalriBex.CalriBex();
			grid.Dock = DockStyle.Fill;
			form.Controls.Add(grid);

			Client client = new Client();
			client.OnConnected += delegate(object sender, ClientEventArgs e)
			{
				for (int i=1;i<args.Length;i++)
				{
					// The command is the word's position, starting at 1.
					Packet p = new Packet(i);
					long number;
					if (long.TryParse(args[i], out number))
						p.AddInt(number);
					else if (args[i].Length==1)
						p.AddChar(args[i][0]);
					else
						p.AddString(args[i]);
					e.client.Send(p);
				}
			};
			client.OnDataReceived += delegate(object sender, PacketEventArgs e)
			{
				grid.Add(new PacketRow(e.packet));
			};

			// the grid adds its own "Name" column when it loads
			grid.Load += delegate
			{
				grid.AddColumn("Command");
				grid.AddColumn("Client");
				// The server is already listening, and the columns exist before any packet can
				// arrive.
				client.Connect("localhost", port);
			};
			form.FormClosed += delegate
			{
				server.Stop();
			};
			return form;
		}
	}
}
