namespace GuiKit.Forms
{
	/// <summary>
	/// A column of a report-style list view: its header text, width, the sub-item it shows and the
	/// alignment of its text.
	/// </summary>
	public class ListViewColumn
	{
		string title;
		double width;
		int index;
		Gravity dataFormat;

		public ListViewColumn(string title, double width, int index = 0, Gravity data_format = Gravity.Left)
		{
			this.title = title;
			this.width = width;
			this.index = index;
			this.dataFormat = data_format;
		}

		/// <summary>
		/// The list view showing this column; told about every change.
		/// </summary>
		internal IColumnUpdater Updater;

		public string Title
		{
			get { return title; }
			set { title = value; Changed(); }
		}

		public double Width
		{
			get { return width; }
			set { width = value; Changed(); }
		}

		public int Index
		{
			get { return index; }
			set { index = value; Changed(); }
		}

		public Gravity DataFormat
		{
			get { return dataFormat; }
			set { dataFormat = value; Changed(); }
		}

		void Changed()
		{
			if (Updater != null)
				Updater.UpdateColumn(this, true);
		}
	}
}
