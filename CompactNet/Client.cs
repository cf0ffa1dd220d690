/*
 * Connects to a server, wraps the stream in a SocketStream and raises OnConnected with it, then
 * passes received packets across threads: the read callback only queues each one, and a Windows
 * Forms timer started by Connect raises OnDataReceived for every queued packet when it ticks.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Windows.Forms;
using System.Threading;

namespace CompactNet
{
	public class Client
	{


		public event ClientEventHandler OnConnected;
		public event DataEventHandler OnDataReceived;
		
		/// <summary>
		/// Filled by the read callback thread and drained by the timer tick, oldest first; the
		/// synchronized wrapper guards each single call.
		/// </summary>
		ArrayList Packets = ArrayList.Synchronized(new ArrayList());
		
		private TcpClient myclient;
		private NetworkStream mystream;
		private System.Windows.Forms.Timer packetTimer;

		public Client()
		{
			packetTimer = new System.Windows.Forms.Timer();
			packetTimer.Interval = 50;
			packetTimer.Tick += new EventHandler(packetTimer_Tick);
			
		}

		public Client(System.Windows.Forms.Timer manual) {
			packetTimer = manual;
			packetTimer.Tick += new EventHandler(packetTimer_Tick);
		}
		
		public void Connect(string hostname, int port) {
			myclient = new TcpClient(hostname,port);
			mystream = myclient.GetStream();

			SocketStream server = new SocketStream(this.mystream);
			server.OnDataReceived += new DataEventHandler(stream_OnDataReceived);
			if(OnConnected != null) {
				OnConnected(this, new ClientEventArgs(server));
			}
			packetTimer.Start();
			
		}

		private void stream_OnDataReceived(object sender, PacketEventArgs e) {
			Packets.Add(e);
		}

		private void packetTimer_Tick(object sender, EventArgs e) {
			while(Packets.Count>0) {
				PacketEventArgs p = (PacketEventArgs)Packets[0];
				Packets.Remove(p);
				if(OnDataReceived != null) {
					OnDataReceived(this,p);	
				}
			}
		}

		
			
	}
}
