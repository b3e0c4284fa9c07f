namespace GuiKit.Forms
{
	/// <summary>
	/// A span of character positions in a text control, from Start up to (not including) End.
	/// </summary>
	public struct Range
	{
		public int Start;
		public int End;

		public Range(int start, int end)
		{
			Start = start;
			End = end;
		}

		public int Length
		{
			get { return End - Start; }
		}
	}
}
