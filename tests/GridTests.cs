/*
 * Drives a real, shown grid through its protected mouse, key and paint handlers and checks the
 * selection, sorting, resizing, scrolling and row-moving results. Each test builds a fresh Grid.
 * Because xUnit makes a new GridTests instance for every test, Dispose closes that test's form
 * afterwards. Colors are read back from the screen, so the form has to be visible.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CalriBex;
using Xunit;

namespace Tests
{
	// a grid shown in a Form, with the mouse and keys handed to its own handlers
	class Grid : CalriBex.CalriBex
	{
		public Form form = new Form();
		/// <summary>
		/// Counts SelectedIndexChanged events raised after the form is shown.
		/// </summary>
		public int changes;

		public Grid(int count)
		{
			form.Size = new Size(600, 500);
			form.Controls.Add(this);
			form.Show();
			// Lets the form finish showing before any rows are added; the tests expect the "Name"
			// column to be present from here on.
			Application.DoEvents();
			SelectedIndexChanged += delegate { changes++; };
			for (int i = 0; i < count; i++)
				Add("r" + i);
		}

		public void Press(int x, int y)
		{
			OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		}

		public void Release(int x, int y)
		{
			OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
		}

		public void ClickAt(int x, int y)
		{
			// Press, click and release come in that order, as a real mouse click delivers them.
			Press(x, y);
			OnClick(EventArgs.Empty);
			Release(x, y);
		}

		// rows are 20 pixels high below a 20 pixel header
		public void ClickRow(int row)
		{
			// Row 0 is hit at y 30, inside its 20 to 40 band; row 2 is hit at y 70.
			ClickAt(30, 30 + 20 * row);
		}

		public void DoubleClickAt(int x, int y)
		{
			ClickAt(x, y);
			// A double-click fires after a full click, as Windows Forms sends it.
			OnDoubleClick(EventArgs.Empty);
		}

		public void MouseTo(int x, int y, MouseButtons button)
		{
			// A click count of 0 with a button held is a drag; with MouseButtons.None it is a
			// plain move.
			OnMouseMove(new MouseEventArgs(button, 0, x, y, 0));
		}

		public void Wheel(int delta)
		{
			// One notch is 120; a negative delta scrolls down.
			OnMouseWheel(new MouseEventArgs(MouseButtons.None, 0, 10, 10, delta));
		}

		public bool Key(Keys key)
		{
			// True means the grid handled the key.
			return ProcessDialogKey(key);
		}

		public string Order()
		{
			return string.Join(" ", Items.Cast<GridRow>().Select(r => r.ToString()));
		}

		public Color Pixel(int x, int y)
		{
			// Pumps messages so pending paints reach the screen before the pixel is copied from
			// it.
			Application.DoEvents();
			using (Bitmap b = new Bitmap(1, 1))
			{
				using (Graphics g = Graphics.FromImage(b))
					g.CopyFromScreen(PointToScreen(new Point(x, y)), Point.Empty, new Size(1, 1));
				// The alpha byte is forced to 0xff so the captured pixel compares equal, by
				// ToArgb, with an opaque named color.
				return Color.FromArgb(b.GetPixel(0, 0).ToArgb() | unchecked((int)0xff000000));
			}
		}

		public T Bar<T>() where T : ScrollBar
		{
			// First throws if the grid currently has no bar of that type.
			return Controls.OfType<T>().First();
		}
	}

	class ColorRow : GridRow
	{
		public ColorRow(string name) : base(name)
		{
		}

		public override string GetColumnData(int i)
		{
			return i == 1 ? "second" : base.GetColumnData(i);
		}

		public override Color GetColumnColor(int i)
		{
			return i == 1 ? Color.Blue : Color.Empty;
		}
	}

	public class GridTests : IDisposable
	{
		Grid grid;

		public void Dispose()
		{
			grid.form.Dispose();
		}

		[Fact]
		public void ShowsHeaderColumnsRowsAndGrids()
		{
			grid = new Grid(0);
			grid.AddColumn("Two");
			grid.AddColumn("Three", 60);
			grid.AddColumn(new ColumnObj("Four", 40));
			Assert.Equal(new[] { "Name", "Two", "Three", "Four" }, grid.Fields.Cast<ColumnObj>().Select(c => c.header));
			// Columns added without a width get 100.
			Assert.Equal(new[] { 100, 100, 60, 40 }, grid.Fields.Cast<ColumnObj>().Select(c => c.Width));

			grid.Add(new GridRow("red", Color.Red));
			grid.Add(new ColorRow("cells"));
			grid.HeaderColor = Color.Lime;
			grid.GridColor = Color.Magenta;
			Assert.Equal(Color.Lime.ToArgb(), grid.Pixel(50, 5).ToArgb());
			// x 100 is the border between Name (0 to 100) and Two, so it shows the grid line
			// color.
			Assert.Equal(Color.Magenta.ToArgb(), grid.Pixel(100, 5).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), grid.Pixel(50, 35).ToArgb());
			// x 150 and y 55 fall in row 1, column Two, which ColorRow paints blue.
			Assert.Equal(Color.Blue.ToArgb(), grid.Pixel(150, 55).ToArgb());

			grid.ShowHeader = false;
			// With the header hidden, row 0 starts at the top.
			Assert.Equal(Color.Red.ToArgb(), grid.Pixel(50, 1).ToArgb());
			grid.ShowGrids = false;
			Assert.Equal(Color.White.ToArgb(), grid.Pixel(50, 1).ToArgb());
		}

		[Fact]
		public void ClickSelectsARow()
		{
			grid = new Grid(5);
			// y 10 is in the header, so the click selects nothing and raises no event.
			grid.ClickAt(30, 10);
			Assert.Null(grid.SelectedItem);
			Assert.Equal(0, grid.changes);

			grid.ClickRow(2);
			Assert.Equal("r2", grid.SelectedItem.ToString());
			Assert.Equal(1, grid.changes);
			Assert.Equal(Color.Black.ToArgb(), grid.Pixel(50, 75).ToArgb());

			GridRow r4 = (GridRow)grid.Items[4];
			grid.SelectedItem = r4;
			Assert.Same(r4, grid.SelectedItem);
			grid.SelectedItem = new GridRow("elsewhere");
			// A row that is not in Items leaves the selection empty.
			Assert.Null(grid.SelectedItem);
		}

		[Fact]
		public void UpAndDownMoveTheSelection()
		{
			grid = new Grid(3);
			grid.ClickRow(0);
			// Up on the first row is still handled, but it neither moves the selection nor raises
			// an event.
			Assert.True(grid.Key(Keys.Up));
			Assert.Equal("r0", grid.SelectedItem.ToString());
			Assert.Equal(1, grid.changes);

			grid.Key(Keys.Down);
			grid.Key(Keys.Down);
			grid.Key(Keys.Down);
			Assert.Equal("r2", grid.SelectedItem.ToString());
			// Only two of the three Downs move the selection (r0 to r2), so with the first click
			// there are 3 changes.
			Assert.Equal(3, grid.changes);
			grid.Key(Keys.Up);
			Assert.Equal("r1", grid.SelectedItem.ToString());
		}

		[Fact]
		public void HeaderDoubleClickSorts()
		{
			grid = new Grid(0);
			grid.AddColumn("Two");
			grid.Add("b");
			grid.Add("c");
			grid.Add(new ColorRow("a"));
			// A double-click on a row does not sort; only the header sorts.
			grid.DoubleClickAt(50, 30);
			Assert.Equal("b c a", grid.Order());

			grid.DoubleClickAt(50, 10);
			Assert.Equal("a b c", grid.Order());
			grid.SortTable(1);
			// Sorting by column 1 puts "a", whose column 1 reads "second", after b and c.
			Assert.Equal("b c a", grid.Order());
		}

		[Fact]
		public void DraggingABorderResizesItsColumn()
		{
			grid = new Grid(1);
			ColumnObj name = (ColumnObj)grid.Fields[0];
			grid.MouseTo(100, 10, MouseButtons.None);
			Assert.Equal(Cursors.VSplit, grid.Cursor);
			grid.Press(100, 10);
			grid.MouseTo(150, 10, MouseButtons.Left);
			Assert.Equal(150, name.Width);
			grid.MouseTo(0, 10, MouseButtons.Left);
			// Dragging to x 0 stops at a width of 25.
			Assert.Equal(25, name.Width);
			grid.Release(0, 10);
			grid.MouseTo(60, 10, MouseButtons.None);
			Assert.Equal(25, name.Width);
			Assert.Equal(Cursors.Default, grid.Cursor);
		}

		[Fact]
		public void WheelAndBarsScroll()
		{
			grid = new Grid(20);
			grid.ScrollValue = 3;
			grid.Wheel(-120);
			grid.ClickRow(0);
			Assert.Equal("r3", grid.SelectedItem.ToString());
			grid.Wheel(120);
			grid.Wheel(120);
			grid.ClickRow(0);
			Assert.Equal("r0", grid.SelectedItem.ToString());

			grid.Bar<VScrollBar>().Value = 7;
			grid.ClickRow(1);
			// A bar value of 7 puts r7 on the top row, so row 1 holds r8.
			Assert.Equal("r8", grid.SelectedItem.ToString());

			grid.AddColumn("Wide", 800);
			grid.Bar<HScrollBar>().Value = 40;
			grid.MouseTo(60, 10, MouseButtons.None);
			// Scrolling 40 pixels sideways moves the Name border from x 100 to x 60.
			Assert.Equal(Cursors.VSplit, grid.Cursor);
		}

		[Fact]
		public void MoveSelectedUpAndDown()
		{
			grid = new Grid(4);
			grid.ClickRow(1);
			grid.MoveSelectedUp();
			// The second MoveSelectedUp leaves the order unchanged because r1 is already first.
			grid.MoveSelectedUp();
			Assert.Equal("r1 r0 r2 r3", grid.Order());
			grid.MoveSelectedDown();
			Assert.Equal("r0 r1 r2 r3", grid.Order());

			grid.SelectedItem = (GridRow)grid.Items[3];
			grid.MoveSelectedUp();
			Assert.Equal("r0 r1 r3 r2", grid.Order());

			grid.Add("a");
			grid.SortTable(0);
			// The selection stays on r3 through the sort, and r3 is now last, so neither move
			// changes the order.
			grid.MoveSelectedDown();
			Assert.Equal("a r0 r1 r2 r3", grid.Order());
			grid.MoveSelectedDown();
			Assert.Equal("a r0 r1 r2 r3", grid.Order());
		}

		[Fact]
		public void RemoveAndClear()
		{
			grid = new Grid(4);
			grid.ClickRow(2);
			grid.Remove((GridRow)grid.Items[0]);
			Assert.Equal("r1 r2 r3", grid.Order());
			// Removing r0 keeps r2 selected, so r2 moves below r3.
			grid.MoveSelectedDown();
			Assert.Equal("r1 r3 r2", grid.Order());

			grid.Clear();
			Assert.Empty(grid.Items);
			Assert.Null(grid.SelectedItem);
			// One change comes from the click and one from Clear dropping the selection; the
			// second Clear has nothing to drop.
			Assert.Equal(2, grid.changes);
			grid.Clear();
			Assert.Equal(2, grid.changes);

			grid.ClearColumns();
			// The "Name" column is removed too.
			Assert.Empty(grid.Fields);
			grid.AddColumn("One");
			grid.Add("x");
			grid.Reset();
			Assert.Empty(grid.Fields);
			Assert.Empty(grid.Items);
		}

		[Fact]
		public void SuspendHoldsRepaints()
		{
			grid = new Grid(0);
			grid.SuspendUpdate();
			for (int i = 0; i < 10; i++)
				grid.Add("r" + i);
			grid.Refresh();
			// While updates are suspended the bar keeps its old range; resuming brings it up to
			// date.
			Assert.Equal(3, grid.Bar<VScrollBar>().Maximum);
			grid.ResumeUpdate();
			grid.Refresh();
			Assert.Equal(13, grid.Bar<VScrollBar>().Maximum);
		}
	}
}
