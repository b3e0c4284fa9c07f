/*
 * Mirrors the current song's show notes as display rows and posts a message whenever a row is
 * inserted, removed, moved or changed. Each note's text is parsed with the audio engine's binding
 * template. Notes whose text is a binding expression get a ValueBinding, which subscribes to value
 * changes, re-renders the text and reports back through OnBindingChanged. SetSong is the single
 * switch point: it detaches handlers and disposes bindings for the old note collection before
 * attaching to the new one. Handlers and bindings exist only when SetSong is called with listen
 * set, as it is from OnBeforeInvoke and on document switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class BindingPanel : RouteHandler
{
	/// <summary>
	/// Song whose notes are mirrored; null when no song is attached.
	/// </summary>
	SongProject _song;
	ItemCollection _notes;
	bool _listening;
	BindingTemplate _template;
	/// <summary>
	/// Holds entries only for notes whose text parsed as a binding expression; ToRow falls back to
	/// the raw note text for notes missing here.
	/// </summary>
	Dictionary<TextNote, ValueBinding> _bindings = new Dictionary<TextNote, ValueBinding>();

	public BindingPanel()
	{
		_template = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
	}

	void SetSong(SongProject song, bool listen)
	{
		// Teardown runs only if the previous call attached handlers, which it did only when listen
		// was true. Disposing each binding ends its template subscription before the collection is
		// replaced.
		if (_notes != null && _listening)
		{
			_notes.RemoveInsertedHandler(new Action<int, TextNote>(OnNoteInserted));
			_notes.RemoveVisibilityHandler(new Action<int, TextNote, bool>(OnNoteChanged));
			_notes.RemoveRemovedHandler(new Action<int, TextNote>(OnNoteRemoved));
			_notes.RemoveMovedHandler(new Action<int, int>(OnNoteMoved));
			foreach (TextNote note in _notes)
				RemoveBinding(note);
		}

		_song = song;
		_notes = song?.GetShowNotes();
		_listening = listen;

		// Handlers are attached before bindings are built, and bindings are built for every note
		// already present.
		if (_notes != null && _listening)
		{
			_notes.AddInsertedHandler(new Action<int, TextNote>(OnNoteInserted));
			_notes.AddVisibilityHandler(new Action<int, TextNote, bool>(OnNoteChanged));
			_notes.AddRemovedHandler(new Action<int, TextNote>(OnNoteRemoved));
			_notes.AddMovedHandler(new Action<int, int>(OnNoteMoved));
			foreach (TextNote note in _notes)
				AddBinding(note);
		}
	}

	void AddBinding(TextNote note)
	{
		// The expression is parsed from the note's current text, so an edit only takes effect when
		// the binding is rebuilt, as OnNoteChanged does.
		object expression = _template.Parse(note.Text);
		if (!BindingTemplate.IsBindingExpression(expression))
			return;

		var binding = new ValueBinding(this, note, expression);
		// Dictionary.Add throws on a duplicate key, so a note must be removed before it is added
		// again.
		_bindings.Add(note, binding);
	}

	void RemoveBinding(TextNote note)
	{
		ValueBinding binding;
		if (!_bindings.TryGetValue(note, out binding))
			return;

		// Dispose is called before the entry is dropped so the subscription does not outlive the
		// dictionary entry.
		binding.Dispose();
		_bindings.Remove(note);
	}

	void OnNoteMoved(int from, int to)
	{
		PostMessage(StringTable2.Get(-1952125302), new MovedEventArgs<int, int>(from, to));
	}

	void OnNoteRemoved(int index, TextNote note)
	{
		RemoveBinding(note);
		PostMessage(StringTable2.Get(-1952125288), new WrappedValue<int>(index));
	}

	void OnNoteChanged(int index, TextNote note, bool visible)
	{
		// Remove-then-add rebuilds the binding from the note's present text, and Add cannot hit a
		// duplicate key. The refreshed row is then posted.
		RemoveBinding(note);
		AddBinding(note);
		PostMessage(StringTable2.Get(-1952125254), new ChangedEventArgs<int, object>(index, ToRow(note)));
	}

	void OnNoteInserted(int index, TextNote note)
	{
		AddBinding(note);
		PostMessage(StringTable2.Get(-1952125208), new ChangedEventArgs<int, object>(index, ToRow(note)));
	}

	void OnBindingChanged(TextNote note)
	{
		// The index is looked up when the notification arrives rather than stored, because the
		// note may have moved since the binding was created.
		int index = _notes.IndexOf(note);
		PostMessage(StringTable2.Get(-1952125254), new ChangedEventArgs<int, object>(index, ToRow(note)));
	}

	/// <summary>
	/// The switch handler is registered, the panel attaches to the current song with listening on,
	/// and only then does the base run.
	/// </summary>
	public override void OnBeforeInvoke()
	{
		HostController.GetInstance().AddDocumentSwitchedHandler(new Action<SongProject>(OnDocumentSwitched));
		SetSong(HostController.GetInstance().GetCurrentSong(), true);
		base.OnBeforeInvoke();
	}

	public override void OnFinished()
	{
		// The order is the reverse of OnBeforeInvoke: the panel detaches from the song first, then
		// the switch handler is removed.
		SetSong(null, false);
		HostController.GetInstance().RemoveDocumentSwitchedHandler(new Action<SongProject>(OnDocumentSwitched));
		base.OnFinished();
	}

	void OnDocumentSwitched(SongProject song)
	{
		// The argument is ignored and the current song is re-read. A full snapshot is posted
		// because every row may differ.
		SetSong(HostController.GetInstance().GetCurrentSong(), true);
		PostMessage(StringTable2.Get(-1952125276), GetSnapshot());
	}

	protected override void OnEnter()
	{
		// With listen false, no handlers or bindings are created, so rows built here show raw note
		// text.
		SetSong(HostController.GetInstance().GetCurrentSong(), false);
	}

	protected override void OnExit()
	{
		SetSong(null, false);
	}

	public object GetSnapshot()
	{
		// With no notes the box holds null rather than an empty array.
		if (_notes == null)
			return new ItemBox<object>(null);

		return new ItemBox<object[]>(((IEnumerable<TextNote>)_notes).Select(note => ToRow(note)).ToArray());
	}

	/// <summary>
	/// A row carries colours cast to int and text alignment as a lower-case enum name. The image
	/// size is truncated to whole numbers, so 12.7 wide becomes 12. For a bound note the text is
	/// the binding's last rendered text.
	/// </summary>
	public object ToRow(TextNote note)
	{
		string text = note.Text;
		ValueBinding binding;
		if (_bindings.TryGetValue(note, out binding))
			text = binding.GetText();

		GuiKit.Size imageSize = MediaCache.GetImageSize(note.ImageFile);
		return new TextStyleSnapshot<int, bool, bool, float, bool, string, float, int, int, string, string, int>(
			(int)note.BackgroundColor,
			note.Bold,
			note.FixedPitch,
			note.FontSize,
			note.Hidden,
			MediaCache.ToGuidToken(note.ImageFile),
			note.GetImageScale(),
			(int)imageSize.Width,
			(int)imageSize.Height,
			text,
			note.TextAlignment.ToString().ToLowerInvariant(),
			(int)note.TextColor);
	}

	[SettingsException]
	[SerializedName("/")]
	object HandleRoot()
	{
		return GetSnapshot();
	}

	/// <summary>
	/// Keeps the rendered text of one note's expression current and forwards changes to the owning
	/// panel.
	/// </summary>
	sealed class ValueBinding : IDisposable
	{
		BindingPanel _owner;
		TextNote _note;
		object _expression;
		BindingTemplate _template;
		string _text;
		ThrottledAction _notify;

		public ValueBinding(BindingPanel owner, TextNote note, object expression)
		{
			_owner = owner;
			_note = note;
			_expression = expression;
			_template = HostController.GetInstance().GetAudioEngine().GetBindingTemplate();
			// The subscription is made before the initial render, so a change arriving in between
			// still re-renders.
			_template.Subscribe(_expression, new Action(OnValueChanged));
			_text = _template.Render(_expression, null);
			// Notifications pass through a ThrottledAction built with 0.25 rather than calling the
			// owner directly.
			_notify = new ThrottledAction(new Action(OnNotify), 0.25);
		}

		void OnValueChanged()
		{
			string text = _template.Render(_expression, null);
			// The owner is notified only when the rendered text actually differs, so value updates
			// that render the same text are ignored.
			if (_text != text)
			{
				_text = text;
				_notify.Trigger();
			}
		}

		public string GetText()
		{
			return _text;
		}

		public void Dispose()
		{
			// RemoveBinding calls this to release the template subscription for this expression.
			_template.Unsubscribe(_expression, null);
		}

		void OnNotify()
		{
			_owner.OnBindingChanged(_note);
		}
	}
}
