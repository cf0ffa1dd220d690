/*
 * Runs the example in process, then checks the rows its client shows once the server relays each
 * word back, and that closing the form stops the server. It also checks that a separate run of the
 * program keeps going when a raw peer resets in the middle of a transfer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using CalriBex;
using Xunit;

namespace Tests
{
	public class ExampleTests
	{
		[Fact]
		public void EachWordComesBackAsARow()
		{
			int port = NetTests.FreePort();
			// The four words become packets with commands 1 to 4: "42" and "-70000" parse as
			// numbers, "x" has one character and goes as a char, and "hello" goes as a string.
			Form form = Example.Program.Start(new[] { port.ToString(), "hello", "42", "-70000", "x" });
			form.Show();
			CalriBex.CalriBex grid = (CalriBex.CalriBex)form.Controls[0];
			NetTests.Wait(() => grid.Items.Count == 4);

			Assert.Equal(new[] { "Name", "Command", "Client" }, grid.Fields.Cast<ColumnObj>().Select(c => c.header));
			Assert.Equal(new[] { "hello 1 0", "42 2 0", "-70000 3 0", "x 4 0" },
				grid.Items.Cast<GridRow>().Select(r => r.GetColumnData(0) + " " + r.GetColumnData(1) + " " + r.GetColumnData(2)));

			form.Close();
			// Closing the form runs its FormClosed handler, which stops the server, so a new
			// connection is refused.
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));

			// a client that resets while the relay still writes to it: the program goes on
			port = NetTests.FreePort();
			// Only a port is passed, so this run sends no words.
			Process example = Process.Start("mono", new Uri(typeof(Example.Program).Assembly.CodeBase).LocalPath + " " + port);
			TcpClient raw = null;
			NetTests.Wait(() => { try { raw = raw ?? new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } });
			CompactNet.Packet big = new CompactNet.Packet(1);
			big.AddInt(1);
			// The server relays this 16,777,216-character packet back to the raw peer, which never
			// reads it.
			big.AddString(new string('a', 1 << 24));
			byte[] wire = big.ToWire();
			raw.GetStream().Write(wire, 0, wire.Length);
			Thread.Sleep(2000);
			// A linger time of zero makes Close reset the connection instead of closing it in
			// order.
			raw.Client.LingerState = new LingerOption(true, 0);
			raw.Close();
			Thread.Sleep(1000);
			Assert.False(example.HasExited);
			example.Kill();
		}
	}
}
