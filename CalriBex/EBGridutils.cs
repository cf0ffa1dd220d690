using System;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Text;

namespace CalriBex
{
	/// <summary>
	/// the GridRow class is used to write the data to the grid 
	/// you can inherit from this class to add a core object and 
	/// overide ToString and GetColumnData to suit your data
	/// </summary>
	public class GridRow
	{
		private object myobject;
		private Color mycolor;
		private bool hascolor;

		public bool ColorSet{get{return hascolor;} }
		public GridRow()
		{
			myobject = null;
			hascolor = false;
		}

		public GridRow(Object o)
		{
			myobject = o;
			hascolor = false;
		}


		public GridRow(Object o, Color setcolor)
		{
			myobject = o;
			mycolor = setcolor;
			hascolor=true;
		}


		//	returns string of the i'th column
		public virtual string GetColumnData(int i)
		{
			// Only column 0 has text, the wrapped object's ToString; any other index gives an
			// empty string. The wrapped object must not be null here.
			if (i==0)
				return (myobject.ToString());
			return "";
		}
		
		//	returns Color of the i'th column
		public virtual Color GetColumnColor(int i)
		{
			// Color.Empty means this column has no color of its own.
			return Color.Empty;
		}
		
		//	returns objects color
		public Color RowColor
		{
			get{return mycolor;}
			// Assigning any color also sets ColorSet.
			set{mycolor=value;
				hascolor=true;}
		}

		public override string ToString()
		{
		return myobject.ToString();
		}
		
		public void ClearColor()
		{
			// The stored color is kept, so callers must check ColorSet rather than RowColor.
			hascolor=false;
		}
	}


	/// <summary>
	/// is a COLUMN object class 
	///
	/// you will have an arrayList of these in the grid
	/// </summary>	
	public class ColumnObj
	{
		private int mywidth;
		private string myheader;

		public ColumnObj(string header, int width)
		{
			myheader=header;
			mywidth=width;
		}

		public string header
		{
			get{return myheader;}
			set{myheader=value;}
		}

		public int Width
		{
			get{return mywidth;}
			set{mywidth=value;}
		}
	}



}
