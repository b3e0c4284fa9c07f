/// <summary>
/// Reports a template document error, capturing the lexer position when it is constructed and
/// prefixing that position to the message text.
/// </summary>
internal class DocumentException : System.Exception
	{
		private string message;
		private StateLocator location;
		internal DocumentException(string message, TemplateLexer lexer)
		{
			this.message = message;
			// The lexer state is saved at construction, so the reported location is where the
			// lexer stood when the error was created.
			location = lexer.SaveState();
		}

		internal DocumentException(string message, TemplateLexer lexer, System.Exception innerException)
			: base(null, innerException)
		{
			this.message = message;
			location = lexer.SaveState();
		}

		internal DocumentException(string message, StateLocator location)
		{
			this.message = message;
			this.location = location;
		}

		public override string Message
		{
			get
			{
				// Message is rebuilt on each read from the stored location and the raw text; the
				// base message stays null.
				return string.Format(StringTable2.Get(-1952078601), location.ToString(), message);
			}
		}
	}
