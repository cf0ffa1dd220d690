using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using CalriBex;
using Xunit;

namespace Tests
{
	public class ExampleTests
	{
		[Fact]
		public void E1_EachWordComesBackAsARow()
		{
			int port = NetTests.FreePort();
			Form form = Example.Program.Start(new[] { port.ToString(), "hello", "42", "-70000", "x" });
			form.Show();
			CalriBex.CalriBex grid = (CalriBex.CalriBex)form.Controls[0];
			NetTests.Wait(() => grid.Items.Count == 4);

			Assert.Equal(new[] { "Name", "Command", "Client" }, grid.Fields.Cast<ColumnObj>().Select(c => c.header));
			Assert.Equal(new[] { "hello 1 0", "42 2 0", "-70000 3 0", "x 4 0" },
				grid.Items.Cast<GridRow>().Select(r => r.GetColumnData(0) + " " + r.GetColumnData(1) + " " + r.GetColumnData(2)));

			form.Close();
			Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
		}
	}
}
