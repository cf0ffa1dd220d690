/*
 * Draws a scrollable, multi-column grid by hand. Rows and columns are held in two ArrayLists.
 * Property setters and mutators call Refresh, which raises Paint, and Paint runs DoPaint unless
 * SuspendUpdate is in effect. The vertical scroll value counts rows skipped at the top, while the
 * horizontal value is a pixel offset. Mouse handlers share clickX/clickY and
 * stretchcolumn/trackX/tracking: MouseMove finds a column edge, MouseDown starts a drag, MouseMove
 * then resizes and MouseUp ends it. Click selects a row by repeating DoPaint's height walk, a
 * header double-click sorts, and Up/Down keys move the selection.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;
using System.Drawing.Text;

namespace CalriBex
{
	public class CalriBex : System.Windows.Forms.UserControl
	{
		private System.ComponentModel.Container components;
		private System.Windows.Forms.HScrollBar hScroll;
		private System.Windows.Forms.VScrollBar vScroll;
		private System.Windows.Forms.Panel panel1;

		public CalriBex()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();

			// The wheel handler is attached here, outside the designer method; it moves the
			// vertical bar by ScrollValue rows per notch.
			this.MouseWheel+=new System.Windows.Forms.MouseEventHandler(this.CalriBex_MouseWheel);
		}

		/// <summary> Clean up any resources being used. </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null ) 
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.hScroll = new System.Windows.Forms.HScrollBar();
			this.vScroll = new System.Windows.Forms.VScrollBar();
			this.panel1 = new System.Windows.Forms.Panel();
			this.SuspendLayout();
			// 
			// hScroll
			// 
			this.hScroll.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			this.hScroll.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.hScroll.LargeChange = 100;
			this.hScroll.Location = new System.Drawing.Point(0, 432);
			this.hScroll.Maximum = 1000;
			this.hScroll.Name = "hScroll";
			this.hScroll.Size = new System.Drawing.Size(560, 16);
			this.hScroll.SmallChange = 25;
			this.hScroll.TabIndex = 0;
			this.hScroll.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CalriBex_KeyDown);
			this.hScroll.ValueChanged += new System.EventHandler(this.hScroll_ValueChanged);
			// 
			// vScroll
			// 
			this.vScroll.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			this.vScroll.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.vScroll.LargeChange = 5;
			this.vScroll.Location = new System.Drawing.Point(560, 0);
			this.vScroll.Name = "vScroll";
			this.vScroll.Size = new System.Drawing.Size(16, 432);
			this.vScroll.TabIndex = 1;
			this.vScroll.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CalriBex_KeyDown);
			this.vScroll.ValueChanged += new System.EventHandler(this.hScroll_ValueChanged);
			// 
			// panel1
			// 
			this.panel1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.panel1.BackColor = System.Drawing.SystemColors.Control;
			this.panel1.Location = new System.Drawing.Point(560, 432);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(16, 16);
			this.panel1.TabIndex = 2;
			// 
			// CalriBex
			// 
			this.AccessibleRole = System.Windows.Forms.AccessibleRole.None;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.panel1);
			this.Controls.Add(this.vScroll);
			this.Controls.Add(this.hScroll);
			this.Name = "CalriBex";
			this.Size = new System.Drawing.Size(576, 448);
			this.Click += new System.EventHandler(this.CalriBex_Click);
			this.Resize += new System.EventHandler(this.CalriBex_Resize);
			this.Load += new System.EventHandler(this.CalriBex_Load);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.CalriBex_MouseUp);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.CalriBex_Paint);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.CalriBex_KeyDown);
			this.DoubleClick += new System.EventHandler(this.CalriBex_DoubleClick);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.CalriBex_MouseMove);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.CalriBex_MouseDown);
			this.ResumeLayout(false);

		}
		#endregion
		#region Events

			/// <summary>
			/// Raised after a row click, an Up/Down key, a SelectedItem set, or a Clear that drops
			/// an existing selection; MoveSelectedUp/Down, Remove and SortTable change
			/// SelectedIndex without raising it.
			/// </summary>
			public event EventHandler SelectedIndexChanged;

		#endregion
		#region Display Properties
		private bool myshowheader= true;
		public bool ShowHeader
		{
			set{myshowheader=value;
				this.Refresh();}
			get{return myshowheader;}
		}
		
		private bool myshowgrids= true;
		public bool ShowGrids
		{
			set{myshowgrids=value;
				this.Refresh();}
			get{return myshowgrids;}
		}

		/// <summary>
		/// The getter reports only the horizontal bar's visibility; the setter shows or hides both
		/// bars and the corner panel together.
		/// </summary>
		public bool ShowScolls
		{
			set{
					hScroll.Visible=value;
					vScroll.Visible=value;
					panel1.Visible=value;
					this.Refresh();}
			get{return hScroll.Visible;}
		}

		private Color myheadercolor= Color.Gainsboro;
		public Color HeaderColor
		{
			set{myheadercolor=value;
				this.Refresh();}
			get{return myheadercolor;}
		}

		private Font myheaderfont=new Font("Microsoft Sans Serif", 10, FontStyle.Bold);
		public Font HeaderFont
		{
			set{myheaderfont=value;
				this.Refresh();}
			get{return myheaderfont;}
		}

		private Color myheaderfontcolor=Color.Black;
		public Color HeaderFontColor
		{
			set{myheaderfontcolor=value;
				this.Refresh();}
			get{return myheaderfontcolor;}
		}

		private Color mygridcolor=Color.DarkGray;
		public Color GridColor
		{
			set{mygridcolor=value;
				this.Refresh();}
			get{return mygridcolor;}
		}


		/// <summary>
		/// Sets the header band height and the minimum row height, because RowHeight never returns
		/// less than this value.
		/// </summary>
		private int mydefaultheight=20;
		public int DefaultHeight
		{
			set{mydefaultheight=value;
				this.Refresh();}
			get{return mydefaultheight;}
		}
		/// <summary>
		/// Used by AddColumn(string) and by the Name column added on Load.
		/// </summary>
		private int mydefaultwidth=100;
		public int DefaultWidth
		{
			set{mydefaultwidth=value;
				this.Refresh();}
			get{return mydefaultwidth;}
		}

		/// <summary>
		/// Matches rows by reference; a row not in Items leaves SelectedRow null and SelectedIndex
		/// -1, and the event still fires.
		/// </summary>
		public GridRow SelectedItem
		{
			set{SelectedRow=null;
				foreach (GridRow gr in rows)
					if (value== gr)
						SelectedRow= gr;
				SelectedIndex=rows.IndexOf(SelectedRow);
				OnSelectedIndexChanged(EventArgs.Empty);
				this.Refresh();}
			get{return SelectedRow;}
		}

		public System.Collections.ArrayList Items
		{
			get{return rows;}
		}
		public System.Collections.ArrayList Fields
		{
			get{return columns;}
		}
		
		/// <summary>
		/// Number of rows the mouse wheel scrolls per notch.
		/// </summary>
		private int _scrollval=5;
		public int ScrollValue
		{
			get{return _scrollval;}
			set{_scrollval = value;}
		}

		#endregion
		#region Display Loops



		/// <summary>
		/// Each load appends a "Name" column at the current DefaultWidth, after any columns that
		/// were already added.
		/// </summary>
		private void CalriBex_Load(object sender, System.EventArgs e)
		{
				AddColumn("Name",mydefaultwidth);
		}

		private void CalriBex_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			if (!suspend)
				DoPaint();
		}	
		
		/// <summary>
		/// Draws through CreateGraphics rather than the Paint arguments, so Resize can call it
		/// directly. The order is background, header cells with vertical lines, horizontal scroll
		/// range, visible rows, then a fill below the last row.
		/// </summary>
		private void DoPaint()
		{
			// With LargeChange 5, the thumb reaches at most Maximum-5+1; for 10 rows, Maximum is
			// 13 and the bar stops at 9, which leaves the last row at the top.
			vScroll.Maximum = rows.Count + 3;
			int hpos= hScroll.Value;
			int vpos = vScroll.Value;
			
			this.SuspendLayout();
			int xpos,ypos,tw;
			Brush texts = new SolidBrush(this.ForeColor);
			Brush headertexts =new SolidBrush(myheaderfontcolor);
			Brush headerback = new SolidBrush(HeaderColor);
			Brush back = new SolidBrush(this.BackColor);
			Pen grids = new Pen(mygridcolor );
			Pen border = new Pen(Color.Gray, 1);
			
			// draw on a graphics object
			Graphics g = this.CreateGraphics();
			
			//	Paint background
			g.FillRectangle(back,0,0,this.Width,this.Height);
			
			// draw a line around
			g.DrawRectangle(border, 0, 0, this.Width, this.Height);

			//	Draw Header
			xpos = 0;
			
			foreach(ColumnObj co in columns)
			{
				// paint header column
				tw = co.Width;
				if (myshowheader)
				{
					// Header cells are shifted left by the horizontal offset and inset 1 px so the
					// border and grid lines stay visible.
					g.FillRectangle(headerback,xpos-hpos+1,1,tw-1,mydefaultheight-1);
					g.DrawString(co.header, myheaderfont, headertexts, new Rectangle(xpos-hpos+3, 3, tw-6, mydefaultheight-6));
				}
				// compute right side of header column
				xpos += tw;
				// draw right line
				if (myshowgrids)
					g.DrawLine(grids, xpos - hpos, 0, xpos - hpos, this.Height);
			}
			
			// total width
			tw = xpos;

			// control horiontal scroll
			if (tw > this.Width)
				hScroll.Maximum=tw - this.Width + 100;
			else
				hScroll.Maximum=1;
			
			// set up vertical for rows
			ypos=0;
			
			// draw bt line
			if (myshowheader)
			{
				ypos += mydefaultheight;
				if (myshowgrids)
					g.DrawLine(grids, 0, ypos, tw, ypos);
			}


			foreach(GridRow gr in rows)
			{

				Brush text= texts;
				Color rowcolor =Color.Empty;

				// Rows above the scroll position are skipped without being measured, so vpos
				// counts down to zero before drawing starts.
				if (vpos>0)
				{
					vpos--;
					continue;
				}
						
				int trh =RowHeight(g,gr);

				// solid row color
				if (gr.ColorSet)
					rowcolor=gr.RowColor;
				
				//If this the selected row switch backgound colors
				if (gr ==this.SelectedRow)
				{
					// text color inverse
					Color c1= this.ForeColor;
					// XOR with 0xffffff inverts the RGB bits and keeps alpha; for example, black
					// FF000000 becomes white FFFFFFFF.
					text = new SolidBrush(Color.FromArgb(c1.ToArgb()^0xffffff));
					if (rowcolor!=Color.Empty)
						rowcolor = Color.FromArgb(rowcolor.ToArgb()^0xffffff);
					else
						rowcolor = Color.FromArgb(this.BackColor.ToArgb()^0xffffff);
				}

				//Fill the background with normal(or reversed selected) color
				if (rowcolor != Color.Empty)
					using (Brush rowback = new SolidBrush (rowcolor))
					if (myshowgrids)
						g.FillRectangle(rowback, 1, ypos+1, tw-2, trh-1);
					else
					    g.FillRectangle(rowback, 1, ypos+3, tw-2, trh-6);
				
				// paint  a cell at a time
				xpos = 0;

				int columnindex =0;
				foreach(ColumnObj co in columns	)
				{
					// cell data
					Color itemcolor = gr.GetColumnColor(columnindex);
					
					// get cell rec
					Rectangle colbounds;
					// With grids the cell is inset 1 px, and without them 3 px on each side, which
					// matches the 2 or 6 px padding that RowHeight adds.
					if (myshowgrids)
						colbounds = new Rectangle(xpos-hpos+1, ypos+1, co.Width-1, trh-1);
					else
						colbounds = new Rectangle(xpos-hpos+3, ypos+3, co.Width-6, trh-6);

					// cell color?
					if (itemcolor!=Color.Empty)
					{
						//If this the selected row switch backgound colors
						if (gr ==this.SelectedRow)
						{
							// text color inverse
							itemcolor = Color.FromArgb(itemcolor.ToArgb()^0xffffff);

						}
						// Fill item
						using (Brush cellback = new SolidBrush (itemcolor))
							g.FillRectangle(cellback, colbounds);
					}

					// cell text
					g.DrawString(gr.GetColumnData(columnindex), Font, text, colbounds);
					
					// next column
					xpos += co.Width;
					columnindex++;
				}
				// Only the inverted brush made for the selected row is disposed here; the shared
				// text brush is disposed after the loop.
				if (text != texts)
					text.Dispose();
				
				// next row
				ypos += trh;
				// Without grids the row advance is shortened by 6 px; at DefaultHeight 20 with
				// one-line text, each row takes 14 px. Click subtracts the same 6 so hit-testing
				// stays in step.
				if (myshowgrids)
					g.DrawLine(grids, 0, ypos, tw, ypos);
				else
					ypos-=6;
				// Drawing stops at the first row that ends below the control.
				if (ypos>this.Height)
					break;
			}

			// fill left over white
			if (myshowgrids)
				g.FillRectangle(back,1 ,ypos+1,this.Width,this.Height-ypos);
			else
				g.FillRectangle(back,1 ,ypos+3,this.Width,this.Height-ypos);
			g.Dispose();
			texts.Dispose();
			headertexts.Dispose();
			headerback.Dispose();
			back.Dispose();
			grids.Dispose();
			border.Dispose();
			this.ResumeLayout();
		}

		/// <summary>
		/// Returns the tallest wrapped cell text, measured at each column's width less 2, but never
		/// less than DefaultHeight minus padding, plus the padding. With grids and a default of 20,
		/// ch starts at 18; a cell measuring 32 px gives 34.
		/// </summary>
		private int RowHeight(Graphics g, GridRow gr)
		{
			int rh;
			int ch = mydefaultheight;
			if (myshowgrids)
				rh=2;
			else
				rh=6;
			ch = mydefaultheight-rh;
			int index=0;
			SizeF sf= new SizeF();
			foreach(ColumnObj co in columns	)
			{
				sf= g.MeasureString(gr.GetColumnData(index), Font, co.Width-2);
			
				if (sf.Height>ch)
				{
					ch=(int)sf.Height;
				}
				index++;
			}
			// just set desired height!
			return ch+rh;
		}

		/// <summary>
		/// Calls DoPaint directly, so resizing draws even while updates are suspended.
		/// </summary>
		private void CalriBex_Resize(object sender, System.EventArgs e)
		{
			DoPaint();
		}

		/// <summary>
		/// Shared by both scroll bars; any scroll change redraws the whole control.
		/// </summary>
		private void hScroll_ValueChanged(object sender, System.EventArgs e)
		{
			this.Refresh();
		}
		#endregion
		#region Data
		private ArrayList rows = new ArrayList();
		private ArrayList columns = new ArrayList();
		/// <summary>
		/// SelectedRow and SelectedIndex are kept in step; -1 means no selection.
		/// </summary>
		private GridRow SelectedRow = null;
		private int SelectedIndex = -1;

		/// <summary>
		/// trackX is the x position that drag deltas are measured from.
		/// </summary>
		private int trackX = 0;
		private bool tracking = false;
		/// <summary>
		/// Index of the column whose right edge is under the pointer, or -1 when no edge is near.
		/// </summary>
		private int stretchcolumn = -1;
		#endregion
		#region Functions
		// this is used to suspend while adding rows
		private bool suspend = false;

		//	prevents paint while AddRows
		public void SuspendUpdate()
		{
			// While set, Paint draws nothing and Add and the Move methods skip Refresh; Resize
			// still draws.
			suspend=true;		
		}

		//	allows repaint after AddRows
		public void ResumeUpdate()
		{
			// Does not repaint by itself, so call Refresh afterwards to show rows added while
			// suspended.
			suspend=false;		
		}
		
		//	add an GridRow
		public void Add(GridRow gr)
		{
			rows.Add(gr);
			if (!suspend)
				this.Refresh();				
		}

		//	add an object derives from GridRow
		public void Add(Object o)
		{
			// Wraps the object in an uncoloured GridRow; its ToString fills column 0.
			Add(new GridRow(o));
		}

		//	add a new custom column object

		public void AddColumn(ColumnObj co)
		{
			columns.Add(co);		
			this.Refresh();				
		}

		//	add a new column header
		public void AddColumn(string header)
		{
			AddColumn(new ColumnObj(header, mydefaultwidth));	
		}
		
		//	add a new column header
		public void AddColumn(string header, int width)
		{
				AddColumn(new ColumnObj(header, width));		
		}

		//	clear ALL data in grid
		public void Reset()
		{
			Clear();
			while (columns.Count>0)
				columns.RemoveAt(0);
			
			this.Refresh();				
		}

		
		//	clear the columns
		public void ClearColumns()
		{
			while (columns.Count>0)
				columns.RemoveAt(0);

			this.Refresh();				
		}
	
		//	clear the data
		public void Clear()
		{
			// Resets the vertical scroll to the top and raises the event only if something was
			// selected; no Refresh is done.
			while (rows.Count>0)
					rows.RemoveAt(0);
			SelectedRow=null;
			vScroll.Value=0;
			if (SelectedIndex!=-1)
			{	
				SelectedIndex=-1;
				OnSelectedIndexChanged(EventArgs.Empty);
			}
		}

		//	remove a specified gridrow
		public void Remove(GridRow tocut)
		{
			// Removes every reference-equal occurrence; SelectedIndex is then recomputed and
			// becomes -1 if the selected row is gone.
			int i=0;
			while (i<rows.Count)
			{
				if (rows[i]==tocut)
					rows.RemoveAt(i);
				else
					i++;
			}
			SelectedIndex=rows.IndexOf(SelectedRow);
		}
	
		//	simple 
		public void SortTable(int SortColumn)
		{
			// Selection sort on a column's strings: each pass moves the smallest remaining row
			// into NewRows. Because the comparison is strict, equal rows keep their order; for
			// example, "b","a","c" becomes "a","b","c".
			ArrayList NewRows = new ArrayList();
			while (rows.Count>0)
			{
				GridRow first =null;
				foreach (GridRow gr in rows)
				{
					if (first==null)
					{
						first=gr;
						continue;
					}
					if (gr.GetColumnData(SortColumn).CompareTo(first.GetColumnData(SortColumn))<0)
						first=gr;
				}
				NewRows.Add(first);
				rows.Remove(first);
			}

			foreach (GridRow gr in NewRows)
				rows.Add(gr);
			NewRows.Clear();
			// Recomputing the index keeps the same row selected at its new position.
			SelectedIndex=rows.IndexOf(SelectedRow);
			this.Refresh();
		}
		
		//	move a selected 
		public void MoveSelectedUp()
		{
			// Remove then Insert at the lowered index swaps the row with the one above it; for
			// example, index 3 becomes 2.
			if (SelectedIndex>0)
			{
				rows.Remove(SelectedRow);
				SelectedIndex--;
				rows.Insert(SelectedIndex, SelectedRow);
			}
			if (!suspend)
				this.Refresh();				
		}

		public void MoveSelectedDown()
		{
			if (SelectedIndex>-1 && SelectedIndex+1 < rows.Count )
			{
				rows.Remove(SelectedRow);
				SelectedIndex++;
				rows.Insert(SelectedIndex, SelectedRow);
			}
			if (!suspend)
				this.Refresh();				
		}
		/// <summary>
		/// Widens the dragged column by the pointer movement, clamped to 25 px. At width 30 with a
		/// move of -10, the width becomes 25 and trackX moves only -5, so later deltas are measured
		/// from the clamped edge.
		/// </summary>
		private void Stretch(int posX)
			{
			int diff = posX-trackX;
			ColumnObj co =(ColumnObj) columns[stretchcolumn];

			if (co.Width+diff < 25)
			{
				diff = 25 - co.Width;
				co.Width = 25;
				trackX+=diff;
			}
			else
			{
				co.Width+=diff;
				trackX = posX;
			}

        	this.Refresh();
			}

		#endregion

		/// <summary>
		/// Recorded on MouseDown and read by Click and DoubleClick, which receive no coordinates.
		/// </summary>
		private int clickX=0;
		private int clickY=0;
		private void CalriBex_DoubleClick(object sender, System.EventArgs e)
		{
			if (tracking)
				return;

			// A double-click on an edge of any column after the first does not sort.
			if (stretchcolumn>0)
				return;

			if (!myshowheader)
				return;

			if (clickY>mydefaultheight)
				return;

			// Walks the right edges in scrolled coordinates and counts those left of the click.
			// With widths 100,100, no scroll and clickX 150, count is 1, so column 1 is sorted; a
			// click past the last edge gives columns.Count and is ignored.
			int mycol =-hScroll.Value;
			int count=0;
			
			foreach(ColumnObj co in columns)
			{
				if (clickX > mycol)
				{
					mycol+= co.Width;
					if (clickX>mycol)
						count++;
				}
			}
			
			if (count >= columns.Count)
				return;

			SortTable(count);
		}

		/// <summary>
		/// Hit-testing repeats DoPaint's layout: it skips vScroll.Value rows, adds each row height
		/// and subtracts 6 without grids. A click below the last row selects nothing.
		/// </summary>
		private void CalriBex_Click(object sender, System.EventArgs e)
		{
			if (tracking)
				return;

			int myheights=0;
			int currentrow=0;
			int i= vScroll.Value;

			if (myshowheader)
				myheights+=mydefaultheight;
			
			// Clicks on the header band never change the selection.
			if (clickY <= myheights)
				return;
			
			using (Graphics g = this.CreateGraphics())
			foreach(GridRow gr in rows)
			{
				if (i>0)
				{
					currentrow++;
					i--;
					continue;	
				}

				int trh =RowHeight(g,gr);
				
				if (clickY <= myheights+trh)
				{
					SelectedRow=gr;
					SelectedIndex=currentrow;
					this.Refresh();
					OnSelectedIndexChanged(EventArgs.Empty);
					return;
				}
				myheights+=trh;
				if(!ShowGrids)
					myheights-=6;
				currentrow++;
			}
		}

		protected virtual void OnSelectedIndexChanged(EventArgs e)
		{
			if (SelectedIndexChanged!=null)
				SelectedIndexChanged(this, e);
		}

		private void CalriBex_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			tracking=false;
		}

		private void CalriBex_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			clickX = e.X;
			clickY = e.Y;
			// A drag starts only if the last MouseMove found a column edge.
			if (stretchcolumn>=0)
				tracking=true;
		}
		
		private void CalriBex_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
		{
			if (tracking)
			{
				Stretch(e.X);
				return;
			}

			// Edges scrolled off to the left (mypos at or below 0) are ignored; an edge within 1
			// px of the pointer sets the split cursor, and a later column overrides an earlier
			// one.
			Cursor mycurs =Cursors.Default;
			int mypos =0;
			
			mypos =-hScroll.Value;

			int tColumn = 0;
			stretchcolumn=-1;
			foreach(ColumnObj co in columns)
			{
				mypos+=co.Width;
				if (mypos>0)
				{
					if (Math.Abs(mypos-e.X)<2)
					{
						mycurs=Cursors.VSplit;
						stretchcolumn=tColumn;
						trackX=e.X;
					}
				}
				tColumn++;
			}
			this.Cursor = mycurs;
		}

		/// <summary>
		/// Wired to the control and to both scroll bars. Up at index 0 or with no selection does
		/// nothing, and Down with no selection does nothing.
		/// </summary>
		private void CalriBex_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			switch(e.KeyValue)
			{
				case (int)Keys.Up:
					if (SelectedIndex > 0 )
					{
						// we are not at the top
						SelectedIndex--;
						SelectedRow=(GridRow) rows[SelectedIndex];
						this.Refresh();
						OnSelectedIndexChanged(EventArgs.Empty);
					}
					break;
				case (int)Keys.Down:
					if (SelectedIndex > -1 && SelectedIndex+1 < rows.Count )
					{
						// we are not at the bottom
						SelectedIndex++;
						SelectedRow=(GridRow) rows[SelectedIndex];
						this.Refresh();
						OnSelectedIndexChanged(EventArgs.Empty);
					}
					break;
				default:
					break;
			}
		}

		// under Mono the arrow keys never reach KeyDown: hand Up and Down to it here
		protected override bool ProcessDialogKey(Keys keyData)
		{
			if (keyData==Keys.Up || keyData==Keys.Down)
			{
				CalriBex_KeyDown(this, new KeyEventArgs(keyData));
				// Returning true marks the key as processed, so the base dialog-key handling does
				// not also run.
				return true;
			}
			return base.ProcessDialogKey(keyData);
		}

		private void CalriBex_MouseWheel(object sender, System.Windows.Forms.MouseEventArgs e)
		{
		
			// Up moves toward Minimum and down toward Maximum, each clamped. From value 3 with a
			// step of 5, scrolling up lands on Minimum; scrolling down can reach Maximum, which
			// the thumb itself cannot reach.
			if(e.Delta > 0) // Scrolls up.
			{
				if((vScroll.Value - this._scrollval) >= vScroll.Minimum)
				{
					vScroll.Value-= this._scrollval;
				}
				else
				{
					vScroll.Value = vScroll.Minimum;
				}
			}
			else // Scrolls down.
			{
				if((vScroll.Value + this._scrollval) <= vScroll.Maximum)
				{
					vScroll.Value+= this._scrollval;
				}
				else
				{
					vScroll.Value = vScroll.Maximum;
				}
			}

			// Reflect changes.
			this.Refresh();
		}
		
	}
}
