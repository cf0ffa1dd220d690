/*
 * Implements a small TCP messaging layer whose frames are a 4-byte big-endian length followed by
 * that many bytes: one command byte, then a run of items each led by a type byte. Server polls its
 * listener once a second, accepts every pending connection, wraps it in a SocketStream, numbers it
 * and raises OnClientConnected. SocketStream reads frames through chained asynchronous callbacks,
 * turns each body into a Packet and raises OnDataReceived, or raises OnDisconnect when a read ends
 * or fails, which makes Server drop it from its list. Packet both parses bodies and builds
 * outgoing frames with ToWire.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using System.Timers;
using System.Collections;

namespace CompactNet
{
	
	public class Server {
		/// <summary>
		/// Incremented before use, so the first accepted client gets ID 1.
		/// </summary>
		private int clientcount;
		private TcpListener listener;
		private System.Timers.Timer clientTimer;

		
		public event ClientEventHandler OnClientConnected;

		private ArrayList clientlist = ArrayList.Synchronized(new ArrayList());
		public Server() {
			clientcount=0;
		}
		
		public void Start(int port) {
			listener = new TcpListener(IPAddress.Any,port);
			listener.Start();
			clientTimer = new System.Timers.Timer(1000);
			clientTimer.Elapsed += new System.Timers.ElapsedEventHandler(clientTimer_Elapsed);
			clientTimer.Start();
		}
		
		public void Stop() {
			// Iterates a snapshot because disconnect callbacks can remove entries from the list at
			// the same time.
			foreach(SocketStream nextclient in clientlist.ToArray()) {
				nextclient.Close();
			}
			clientTimer.Stop();
			listener.Stop();
		}

		private void clientTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
			// Accepting only while Pending is true keeps AcceptTcpClient from blocking the timer
			// thread and takes every queued connection in one tick.
			while(listener.Pending()) {
				SocketStream client = new SocketStream(listener.AcceptTcpClient().GetStream());
				// its reads wait until the client is numbered and handed on
				Monitor.Enter(client);
				clientcount++;
				client.clientID = clientcount;
				clientlist.Add(client);
		
				client.OnDisconnect += new EventHandler(client_OnDisconnect);
				if(OnClientConnected != null) {
					OnClientConnected(this,new ClientEventArgs(client));
				}
				Monitor.Exit(client);
			}
		}
		
		/// <summary>
		/// Raised by SocketStream.Disconnect when a read returns zero bytes or fails.
		/// </summary>
		private void client_OnDisconnect(object sender, EventArgs e) {
			SocketStream client = (SocketStream)sender;
			clientlist.Remove(client);
		}

		/// <summary>
		/// Encodes once and hands the same byte array to each client's asynchronous write.
		/// </summary>
		public void SendAll(Packet p) {
			byte[] b = p.ToWire();
			foreach(SocketStream cs in clientlist.ToArray()) {
				cs.Send(b);
			}

		}
	}

	/// <summary>
	/// Holds a command byte and an ordered list of items; it is built either by parsing a received
	/// body, whose length prefix is already stripped, or by Add calls before ToWire.
	/// </summary>
	public class Packet {
		private int clientID;
		private ArrayList args;
		private int cmd;

		/// <summary>
		/// Byte 0 is the command; after it each item is a type byte and its payload, read until the
		/// end of msg.
		/// </summary>
		public Packet(int clientID, byte[] msg) {
			this.clientID = clientID;
			int len = msg.Length;
			int pos = 0;
			cmd = msg[pos++];
			args = new ArrayList();
			while(pos < len) {
				ItemType t = (ItemType)msg[pos++];
				switch(t) {
					case ItemType.ItemChar:
						args.Add(new PacketChar((char)msg[pos++]));
						break;
					case ItemType.ItemShort:
						pos = PullInt(msg,pos,2, false);
						break;
					case ItemType.ItemLong:
						pos = PullInt(msg,pos,4, false);
						break;
					case ItemType.ItemNegShort:
						pos = PullInt(msg,pos,2, true);
						break;
					case ItemType.ItemNegLong:
						pos = PullInt(msg,pos,4,true);
						break;
					case ItemType.ItemString:
						pos = PullString(msg,pos);
						break;

				}
			}
		}

		public Packet(int cmdID) {
			cmd = cmdID;
			args = new ArrayList();
		}
		

		/// <summary>
		/// Reads len bytes big-endian and takes the sign from the type byte, since only the
		/// magnitude is sent: with neg set, 0x01 0x2C gives -300.
		/// </summary>
		protected int PullInt(byte[] msg, int pos, int len, bool neg) {
			long val = 0;
			for(int i=0;i<len;i++) {
				val <<=8;
				val+=msg[pos++];
			}
			if(neg) {
				val = -val;
			}
			args.Add(new PacketInt(val));
			return pos;
		}

		/// <summary>
		/// Reads four bytes big-endian without moving the caller's position, so PullString adds 4
		/// itself.
		/// </summary>
		protected long GetInt(byte[] msg, int pos) {
				long val = 0;
				for(int i=0;i<4;i++) {
					val <<=8;
					val+=msg[pos++];
				}
			return val;
		}

		/// <summary>
		/// A 4-byte length, then one byte per character, so only character codes 0 to 255 come
		/// through.
		/// </summary>
		protected int PullString(byte[] msg, int pos) {
			long len = GetInt(msg,pos);
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			pos+=4;
			for(int i=0;i<len;i++) {
				sb.Append((char)msg[pos++]);
			}
			args.Add(new PacketString(sb.ToString()));
			return pos;
		}

		/// <summary>
		/// The length prefix counts the command byte and items but not itself: command 7 with
		/// AddChar('A') gives msgsize 3 and bytes 00 00 00 03 07 01 41.
		/// </summary>
		public byte[] ToWire() {
			int msgsize = 1;
			foreach(IPacketItem pi in args) {
				msgsize += pi.Size;
			}
			byte[] b = new byte[msgsize+4];
			Packet.PutInt(b,0,4,msgsize);
			int pos = 4;
			b[pos++] = (byte)cmd;
			foreach(IPacketItem pi in args) {
				pos = pi.Fill(b,pos);
			}
			return b;

		}

		/// <summary>
		/// Values run from 1: Char 1, Short 2, Long 3, NegShort 4, NegLong 5, String 6.
		/// </summary>
		public enum ItemType {ItemChar=1, ItemShort, ItemLong, ItemNegShort, ItemNegLong, ItemString };
		/// <summary>
		/// Writes the low len bytes of val, most significant first, dropping higher bits: len 2 and
		/// 300 give 0x01 0x2C.
		/// </summary>
		protected static void  PutInt(byte[] buffer, int pos, int len, long val) {
			for(int i=len-1;i>=0;i--) {
				buffer[pos++] = (byte)((val>>(8*i))&0xff);
			}
		}
		
		 


		public void AddInt(long toadd) {
			args.Add(new PacketInt(toadd));
		}

		public void AddString(string toadd) {
			args.Add(new PacketString(toadd));
		}

		public void AddChar(char toadd) {
			args.Add(new PacketChar(toadd));
		}

		/// <summary>
		/// Items that are not numbers return 0; an index beyond the list makes ArrayList throw.
		/// </summary>
		public long GetNumeric(int pos) {
			IPacketItem p = (IPacketItem)args[pos];
			return p.GetLong;
		}

		public string GetString(int pos) {
			IPacketItem p = (IPacketItem)args[pos];
			return p.GetString;
		}

		public char GetChar(int pos) {
			IPacketItem p = (IPacketItem)args[pos];
			return p.GetChar;
		}

		/// <summary>
		/// Only the low byte of the command reaches the wire.
		/// </summary>
		public int SetCommand {
			set {
				cmd = value;
			}
		}

		public int GetCommand {
			get {
				return cmd;
			}
		}

		public int Client {
			get {
				return clientID;
			}
		}

		public ArrayList Args {
			get {
				return args;
			}
		}



		public interface IPacketItem{
			  
			int Size {get;}
			long GetLong {get;}
			string GetString{get;}
			char GetChar {get;}
			
			int Fill(byte[] buffer, int pos);
			
		}

		/// <summary>
		/// Sends the sign in the type byte and the magnitude in 2 bytes up to 0x7f00, else 4; -300
		/// becomes type 4, then 01 2C, Size 3. A magnitude must fit 4 bytes to come back unchanged.
		/// </summary>
		private class PacketInt: IPacketItem {
			private ItemType type;
			private int len;
			private long myval;
			
			public PacketInt(long val) {
				myval = val;
				bool neg = (this.myval < 0);
				if (Math.Abs(this.myval) <= 0x7f00) {
					len = 2;
					type = neg ? ItemType.ItemNegShort : ItemType.ItemShort;
				
				} else {
					len= 4;
					type = neg ? ItemType.ItemNegLong : ItemType.ItemLong;
				
				}
			}
			
			public override string ToString() {
				return myval.ToString();
			}
			
			public int Size {
				get {
					return len+1;
				}
			}
			
			public long GetLong {
				get {
					return myval;
				}
			}
			public char GetChar {
				get {
					return '\0';
				}
			}

			public string GetString {
				get {
					return null;
				}
			}
			
			public int Fill(byte[] buffer, int pos) {
				buffer[pos++] = (byte)type;
				Packet.PutInt(buffer, pos, len, Math.Abs(myval));
								return pos+len;
			}
			

		}

		private class PacketChar : IPacketItem {
			private char myval;
			
			public PacketChar(char val) {
				this.myval = val;
			}
			
			public override string ToString() {
				return myval.ToString();
			}
			
			
			public int Size {
				get { return 2; }
			}
			
			public long GetLong {
				get { return 0;}
			}

			public string GetString {
				get { return null;}
			}

			public char GetChar {
				get { return myval;}
			}
			
			public int Fill(byte[] buffer, int pos) {
				buffer[pos++] = (byte)ItemType.ItemChar;
				buffer[pos++] = (byte)myval;
				return pos;
			}
			
		}
		private class PacketString : IPacketItem{
			private string myval;
			
			
			public PacketString(string val) {
				myval = val;
			}
			
			public override string ToString() {
				return myval;
			}
			
			
			/// <summary>
			/// One type byte, four length bytes and one byte per character.
			/// </summary>
			int IPacketItem.Size {
				
				get {
					return myval.Length + 5;
				}
			}
			
			public long GetLong {
				get { return 0;}
			}

			public string GetString {
				get { return myval;}
			}

			public char GetChar {
				get { return '\0';}
			}
			
			/// <summary>
			/// Each character is cast to a byte, keeping only its low 8 bits.
			/// </summary>
			public int Fill(byte[] buffer, int pos) {
				buffer[pos++] = (byte)ItemType.ItemString;
				Packet.PutInt(buffer, pos, 4, myval.Length);
				pos+=4;
				foreach(char c in  myval.ToCharArray()) {
					buffer[pos++] = (byte)c;
				
				}
				return pos;
			}
			
		}
	}
		
		
		public class ClientEventArgs : EventArgs {
		public SocketStream client;
		public ClientEventArgs(SocketStream connect) {
			client = connect;
		}
	}

	public class PacketEventArgs: EventArgs {
		public Packet packet;
		public PacketEventArgs(Packet data) {
			packet = data;
		}
	}

	/// <summary>
	/// Alternates two read phases, the 4-byte size and then the body, sharing sizeread as the count
	/// of bytes read in the current phase.
	/// </summary>
	public class SocketStream {
		private System.Net.Sockets.NetworkStream stream;
		public int clientID;
		private byte[] buffer;
		private int sizeread;
		private int msgsize;
		private byte[] sizebuffer = new byte[4];
		private AsyncCallback AsyncSizeReader;
		private AsyncCallback AsyncMsgReader;
		
		private AsyncCallback AsyncDataOut;
		
		public event DataEventHandler OnDataReceived;
		public event EventHandler OnDisconnect;
		
		public SocketStream(NetworkStream socket) {
			stream = socket;
			sizeread=0;


			AsyncSizeReader = new AsyncCallback(SizeRead);
			AsyncMsgReader = new AsyncCallback(MsgRead);
			
			AsyncDataOut = new AsyncCallback (DataSent);
			// The first size read begins as soon as the object is built.
			stream.BeginRead(sizebuffer,0,4,AsyncSizeReader,stream);

		}

		private void Disconnect() {
			stream.Close();
			if(OnDisconnect != null) {
				OnDisconnect(this,EventArgs.Empty);
			}
		}

		/// <summary>
		/// Closes the stream without raising OnDisconnect here.
		/// </summary>
		public void Close() {
			stream.Close();
		}	

		public void SizeRead(IAsyncResult ar)
		{
			try {
				
				NetworkStream n = (NetworkStream)ar.AsyncState;
				// A closed stream ends the read chain without raising OnDisconnect.
				if(!n.CanRead) {
					return;
				}
				
				int howmuch=0;
				try{
					// A failed EndRead leaves howmuch at 0 and so counts as a disconnect.
					howmuch = n.EndRead(ar);
				} catch {}
				if(howmuch == 0) {
					Disconnect();
					return;
				
				}
					
				this.sizeread+=howmuch;
				
				if(this.sizeread < 4) {
					// A short read continues into the unfilled part of sizebuffer.
					n.BeginRead(this.sizebuffer,this.sizeread,4-this.sizeread, AsyncSizeReader, n);
					return;
				}
	
				// Big-endian decode: 00 00 01 00 gives 256; a first byte of 0x80 or more makes
				// msgsize negative, the array allocation throws and the catch disconnects.
				this.msgsize = 0;
				for(int i=0;i<4;i++) {
					this.msgsize <<=8;
					this.msgsize += this.sizebuffer[i];
				}
					
				this.buffer = new byte[msgsize];
				// Reset so it now counts body bytes.
				this.sizeread = 0;
				
				n.BeginRead(buffer,0,msgsize, AsyncMsgReader, n);
			} catch {
				Disconnect();
			}
			
		}
		
		public void MsgRead(IAsyncResult ar) {
			
			
			try {
				NetworkStream n = (NetworkStream)ar.AsyncState;
				int howmuch = n.EndRead(ar);
				if(howmuch == 0) {
					Disconnect();
					return;
				}
				this.sizeread+=howmuch;
				if(this.sizeread < this.msgsize) {
					n.BeginRead(this.buffer,this.sizeread,this.msgsize-this.sizeread, AsyncMsgReader, n);
					return;
				}
				
				// The empty lock only waits for the monitor Server holds while numbering this
				// client, so clientID below is the assigned one.
				lock(this) {}
				Packet p = new Packet(this.clientID,this.buffer);
				if(OnDataReceived != null) {
					// Raised on the read callback thread, before the next read is started.
					OnDataReceived(this,new PacketEventArgs(p));
				}
				
				// Both counters return to zero so the next size read starts at sizebuffer[0].
				this.msgsize = 0;
				this.sizeread = 0;
				n.BeginRead(this.sizebuffer,0,4,AsyncSizeReader, n);
			} catch {
				
				Disconnect();
				
			}
				
		}

		/// <summary>
		/// Returns as soon as the write is started; DataSent completes it.
		/// </summary>
		public void Send(Packet packet) {
			byte[] buffer = packet.ToWire();
			stream.BeginWrite(buffer,0,buffer.Length, AsyncDataOut, stream);
		
		}

		public void Send(byte[] data) {
			stream.BeginWrite(data,0,data.Length, AsyncDataOut,stream);

		}

		public void DataSent(IAsyncResult ar)
		{
			NetworkStream s = (NetworkStream)ar.AsyncState;
			// a broken connection is reported by the read that fails on it
			try {
				s.EndWrite(ar);
			} catch {}
		}
		

	}
	
	

	public delegate void ClientEventHandler(object sender, ClientEventArgs e);
	public delegate void DataEventHandler(object sender, PacketEventArgs e);

}
