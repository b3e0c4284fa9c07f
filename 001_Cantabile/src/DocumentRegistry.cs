/*
 * Tracks loaded rack and song documents by reference count, loading each document on the first
 * acquire and unloading it when the last holder releases it. A second count tracks activations,
 * and its 0↔1 transitions start or release the document's lifecycle and add it to or remove it
 * from the log manager. Activation and release look entries up with Single, so a document must be
 * acquired first. The number of entries is published as an engine variable, which is notified
 * whenever an entry is added or removed. The file also holds a reflective member accessor, an
 * undoable move command, an HTTP listener loop that maps exceptions to status codes, and the song
 * save flow.
 */
using GuiKit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

public sealed class ItemRegistry
{
	private HostController host;
	/// <summary>
	/// One entry per registered document, found either by reference or by a case-insensitive match
	/// on the file path.
	/// </summary>
	private List<ItemRegistry.ItemEntry> entries = new List<ItemRegistry.ItemEntry>();
	public ItemRegistry(HostController owner)
	{
		this.host = owner;
		// The variable's value is computed on demand by GetCountText; the same key is passed to
		// Notify wherever entries change, so readers know to pull the new count.
		this.host.GetAudioEngine().GetVariables().SetVariable(StringTable2.cca(-1952157404), new Func<string>(this.GetCountText));
	}
	/// <summary>
	/// Looks the entry up by its current path and silently does nothing if none matches; for a rack
	/// the `as` cast hands null to NotifySongChanged.
	/// </summary>
	public void RenameItem(string title, string file)
	{
		ItemRegistry.ItemEntry registryEntry = this.FindEntry(title);
		if (registryEntry == null)
		{
			return;
		}
		registryEntry.Item.SetFilePath(file);
		this.host.NotifySongChanged(registryEntry.Item as SongProject);
	}
	/// <summary>
	/// Linear scan that returns the first match; because string.Compare treats two nulls as equal,
	/// a null title would match an entry whose path is also null.
	/// </summary>
	private ItemRegistry.ItemEntry FindEntry(string title)
	{
		foreach (ItemRegistry.ItemEntry registryEntry in this.entries)
		{
			if (ItemRegistry.NamesEqual(registryEntry.Item.GetFilePath(), title))
			{
				return registryEntry;
			}
		}
		return null;
	}
	/// <summary>
	/// Returns null/default when nothing matches. Asking for RackDocument accepts any stored type;
	/// any other T must equal the exact runtime type, so a subclass instance is rejected with an
	/// exception naming its kind.
	/// </summary>
	public T GetItem<T>(string title) where T : RackDocument
	{
		ItemRegistry.ItemEntry registryEntry = this.FindEntry(title);
		if (registryEntry == null)
		{
			return default(T);
		}
		if (registryEntry.Item.GetType() != typeof(T) && typeof(T) != typeof(RackDocument))
		{
			throw new InvalidOperationException(string.Format(StringTable2.cca(-1952157230), title, (registryEntry.Item.GetType() == typeof(SongProject)) ? StringTable2.cca(-1952064818) : StringTable2.cca(-1952059743)));
		}
		return (T)registryEntry.Item;
	}
	/// <summary>
	/// A null title skips the lookup and always creates a new, untitled entry. Unlike GetItem, the
	/// type check here has no RackDocument wildcard. Example: two calls with the same title create
	/// and load once; the second only raises RefCount from 1 to 2.
	/// </summary>
	public T AcquireItem<T>(string title, IChainListener loadAction) where T : RackDocument, new()
	{
		DebugLog.Error(StringTable2.cca(-1952157214), new object[]
		{
			title
		});
		T result;
		using (DebugLog.BeginScope())
		{
			ItemRegistry.ItemEntry registryEntry = null;
			if (title != null)
			{
				registryEntry = this.FindEntry(title);
				if (registryEntry != null && registryEntry.Item.GetType() != typeof(T))
				{
					throw new InvalidOperationException(string.Format(StringTable2.cca(-1952157230), title, (registryEntry.Item.GetType() == typeof(SongProject)) ? StringTable2.cca(-1952064818) : StringTable2.cca(-1952059743)));
				}
			}
			if (registryEntry == null)
			{
				registryEntry = new ItemRegistry.ItemEntry();
				registryEntry.Item = new T();
				if (title != null)
				{
					DebugLog.Error(StringTable2.cca(-1952157307));
					using (DebugLog.BeginScope())
					{
						registryEntry.Item.RenameRack(title);
						registryEntry.Item.SetFilePath(title);
					}
				}
				this.entries.Add(registryEntry);
				this.host.GetAudioEngine().GetVariables().Notify(StringTable2.cca(-1952157404));
			}
			// Only a freshly added entry has a zero count here, because ReleaseItem removes
			// entries whose count drops to zero; a supplied loadAction replaces the default
			// Activate.
			if (registryEntry.RefCount == 0)
			{
				if (loadAction != null)
				{
					loadAction.OnDocumentLoaded(registryEntry.Item);
				}
				else
				{
					registryEntry.Item.Activate(this.host.GetAudioEngine(), null);
				}
			}
			registryEntry.RefCount++;
			DebugLog.Error(StringTable2.cca(-1952157271), new object[]
			{
				registryEntry.RefCount
			});
			this.LogCounts();
			result = (T)registryEntry.Item;
		}
		DebugLog.Error(StringTable2.cca(-1952156075));
		return result;
	}
	/// <summary>
	/// Works like AcquireItem but matches by instance rather than by path and performs no type
	/// check, so a different instance with an already registered path becomes a separate entry.
	/// </summary>
	public void AcquireDocument(Rack document, IChainListener loadAction)
	{
		DebugLog.Error(StringTable2.cca(-1952156089), new object[]
		{
			document.GetNameOrFileName()
		});
		using (DebugLog.BeginScope())
		{
			ItemRegistry.ItemEntry registryEntry = Enumerable.FirstOrDefault<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.Item == document);
			if (registryEntry == null)
			{
				registryEntry = new ItemRegistry.ItemEntry();
				registryEntry.Item = document;
				this.entries.Add(registryEntry);
				this.host.GetAudioEngine().GetVariables().Notify(StringTable2.cca(-1952157404));
			}
			if (registryEntry.RefCount == 0)
			{
				if (loadAction != null)
				{
					loadAction.OnDocumentLoaded(registryEntry.Item);
				}
				else
				{
					registryEntry.Item.Activate(this.host.GetAudioEngine(), null);
				}
			}
			registryEntry.RefCount++;
			DebugLog.Error(StringTable2.cca(-1952156057), new object[]
			{
				registryEntry.RefCount
			});
			this.LogCounts();
		}
		DebugLog.Error(StringTable2.cca(-1952156148));
	}
	public void DuplicateItem(RackDocument document)
	{
		if (document.GetFilePath() == null)
		{
			return;
		}
		RackDocument copy;
		if (document is SongProject)
		{
			copy = new SongProject();
		}
		else
		{
			copy = new Rack();
		}
		RackDocument registryEntry = copy;
		registryEntry.RenameRack(document.GetFilePath());
	}
	/// <summary>
	/// Reloads a registered document in place without changing its counts: unload, RenameRack with
	/// its own path, then load. isDirty stays true for the whole cycle and is cleared at the end.
	/// </summary>
	public void ReplaceItem(RackDocument doc, IChainListener saveAction)
	{
		if (doc == null || string.IsNullOrEmpty(doc.GetFilePath()))
		{
			return;
		}
		// An unregistered document or an empty path makes the method a no-op.
		ItemRegistry.ItemEntry registryEntry = Enumerable.SingleOrDefault<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.Item == doc);
		if (registryEntry == null)
		{
			return;
		}
		DebugLog.Error(StringTable2.cca(-1952156111), new object[]
		{
			doc.GetDisplayName()
		});
		using (DebugLog.BeginScope())
		{
			registryEntry.Item.isDirty = true;
			if (saveAction != null)
			{
				saveAction.OnDocumentUnloading(registryEntry.Item);
			}
			else
			{
				registryEntry.Item.Deactivate();
			}
			// An exception from RenameRack is discarded, so the reload and the flag reset still
			// run.
			try
			{
				registryEntry.Item.RenameRack(doc.GetFilePath());
			}
			catch
			{
			}
			if (saveAction != null)
			{
				saveAction.OnDocumentLoaded(registryEntry.Item);
			}
			else
			{
				registryEntry.Item.Activate(this.host.GetAudioEngine(), null);
			}
			registryEntry.Item.isDirty = false;
		}
	}
	public bool IsSingleReference(RackDocument doc)
	{
		// Single throws InvalidOperationException when the document is not registered.
		ItemRegistry.ItemEntry o = Enumerable.Single<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.Item == doc);
		return o.RefCount == 1;
	}
	/// <summary>
	/// Each call undoes one acquire. At zero the entry is removed and the count is notified before
	/// the unload callback runs, so the callback already sees the registry without this document.
	/// </summary>
	public void ReleaseItem(RackDocument doc, IChainListener unloadAction)
	{
		if (doc == null)
		{
			return;
		}
		DebugLog.Error(StringTable2.cca(-1952155944), new object[]
		{
			doc.GetDisplayName()
		});
		using (DebugLog.BeginScope())
		{
			ItemRegistry.ItemEntry registryEntry = Enumerable.Single<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.Item == doc);
			registryEntry.RefCount--;
			DebugLog.Error(StringTable2.cca(-1952157271), new object[]
			{
				registryEntry.RefCount
			});
			if (registryEntry.RefCount != 0)
			{
				return;
			}
			DebugLog.Error(StringTable2.cca(-1952155965));
			this.entries.Remove(registryEntry);
			this.host.GetAudioEngine().GetVariables().Notify(StringTable2.cca(-1952157404));
			this.LogCounts();
			if (unloadAction != null)
			{
				unloadAction.OnDocumentUnloading(registryEntry.Item);
			}
			else
			{
				registryEntry.Item.Deactivate();
			}
		}
		DebugLog.Error(StringTable2.cca(-1952155917));
	}
	/// <summary>
	/// Counts nested activations; only the 0→1 transition does any work. Start runs only if an
	/// earlier DeactivateItem released the lifecycle, so the very first activation goes straight to
	/// OnInitialized, log registration and OnActivated.
	/// </summary>
	public void ActivateItem(RackDocument doc)
	{
		ItemRegistry.ItemEntry registryEntry = Enumerable.Single<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.Item == doc);
		DebugLog.Error(StringTable2.cca(-1952156001), new object[]
		{
			doc.GetDisplayName(),
			registryEntry.ActiveCount + 1
		});
		using (DebugLog.BeginScope())
		{
			registryEntry.ActiveCount++;
			if (registryEntry.ActiveCount == 1)
			{
				if (registryEntry.Suspended)
				{
					registryEntry.Suspended = false;
					registryEntry.Paused = false;
					((ILifecycle)doc).Start();
				}
				DebugLog.Error(StringTable2.cca(-1952155983));
				this.LogCounts();
				registryEntry.Item.OnInitialized();
				this.host.GetLogManager().AddNode(registryEntry.Item);
				registryEntry.Item.OnActivated();
				DebugLog.Error(StringTable2.cca(-1952155809));
			}
			else
			{
				DebugLog.Error(StringTable2.cca(-1952155830));
				this.LogCounts();
			}
		}
		DebugLog.Error(StringTable2.cca(-1952155796));
	}
	/// <summary>
	/// Mirrors ActivateItem. Example: after two activations the first call only lowers the count to
	/// 1, and the second call performs the teardown. resetCache only decides whether OnDeactivated
	/// runs before the log removal and OnUnloaded.
	/// </summary>
	public void DeactivateItem(RackDocument doc, bool resetCache)
	{
		ItemRegistry.ItemEntry registryEntry = Enumerable.Single<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.Item == doc);
		DebugLog.Error(StringTable2.cca(-1952155877), new object[]
		{
			doc.GetDisplayName(),
			registryEntry.ActiveCount - 1
		});
		using (DebugLog.BeginScope())
		{
			registryEntry.ActiveCount--;
			if (registryEntry.ActiveCount == 0)
			{
				// The two flags are set and cleared together, and they tell the next ActivateItem
				// that Start must be called. The dispatcher is flushed right after the release.
				if (!registryEntry.Paused)
				{
					((ILifecycle)doc).Release();
					registryEntry.Suspended = true;
					registryEntry.Paused = true;
					this.host.GetAudioEngine().GetDispatcher().Flush();
				}
				DebugLog.Error(StringTable2.cca(-1952155857));
				this.LogCounts();
				if (resetCache)
				{
					registryEntry.Item.OnDeactivated();
				}
				this.host.GetLogManager().RemoveNode(registryEntry.Item);
				registryEntry.Item.OnUnloaded();
				DebugLog.Error(StringTable2.cca(-1952155689));
			}
			else
			{
				DebugLog.Error(StringTable2.cca(-1952155652));
				this.LogCounts();
			}
		}
		DebugLog.Error(StringTable2.cca(-1952155676));
	}
	private void LogCounts()
	{
		// Logs the total number of entries and how many of them have at least one activation.
		DebugLog.Error(StringTable2.cca(-1952155763), new object[]
		{
			this.entries.Count,
			Enumerable.Count<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.ActiveCount > 0)
		});
	}
	/// <summary>
	/// Case-insensitive comparison using the current culture; two nulls compare equal.
	/// </summary>
	public static bool NamesEqual(string title1, string title2)
	{
		return string.Compare(title1, title2, true) == 0;
	}
	public void CommitAll()
	{
		// Rebinds the MIDI assignments of every registered document, active or not.
		foreach (ItemRegistry.ItemEntry registryEntry in this.entries)
		{
			registryEntry.Item.GetMidiAssignments().RebindAll();
		}
	}
	public int GetCount()
	{
		return this.entries.Count;
	}
	/// <summary>
	/// Saves only entries with no activations. Documents where IsAdaRack is true use the rack's own
	/// SaveIfModified; others are saved over their existing path only when they are modified and
	/// have a non-empty path.
	/// </summary>
	public void RefreshInactiveItems()
	{
		foreach (ItemRegistry.ItemEntry registryEntry in Enumerable.Where<ItemRegistry.ItemEntry>(this.entries, (ItemRegistry.ItemEntry x) => x.ActiveCount == 0))
		{
			if (registryEntry.Item.IsAdaRack())
			{
				((Rack)registryEntry.Item).SaveIfModified();
			}
			else if (registryEntry.Item.IsModifiedFlag() && !string.IsNullOrEmpty(registryEntry.Item.GetFilePath()))
			{
				registryEntry.Item.SaveAs(registryEntry.Item.GetFilePath(), true);
			}
		}
	}
	/// <summary>
	/// The returned scope pins every Rack entry present at this moment and releases them on
	/// dispose.
	/// </summary>
	public IDisposable BeginScope()
	{
		return new ItemRegistry.ItemScope(this);
	}
	public IEnumerable<RackDocument> GetItems()
	{
		return Enumerable.Select<ItemRegistry.ItemEntry, RackDocument>(this.entries, (ItemRegistry.ItemEntry x) => x.Item);
	}
	private string GetCountText()
	{
		return this.entries.Count.ToString();
	}
	private sealed class ItemScope : IDisposable
	{
		private ItemRegistry owner;
		private List<ItemRegistry.ItemEntry> heldEntries;
		public ItemScope(ItemRegistry owner)
		{
			this.owner = owner;
			// The count is raised directly, without going through AcquireItem, because these
			// entries are already loaded. Example: a rack held once goes to 2; if its owner
			// releases it, Dispose brings it to 0, which removes and unloads it.
			this.heldEntries = Enumerable.ToList<ItemRegistry.ItemEntry>(Enumerable.Where<ItemRegistry.ItemEntry>(owner.entries, (ItemRegistry.ItemEntry x) => x.Item is Rack));
			foreach (ItemRegistry.ItemEntry registryEntry in this.heldEntries)
			{
				registryEntry.RefCount++;
			}
		}
		public void Dispose()
		{
			foreach (ItemRegistry.ItemEntry registryEntry in this.heldEntries)
			{
				this.owner.ReleaseItem(registryEntry.Item, null);
			}
			// Clearing the list means a second Dispose releases nothing.
			this.heldEntries.Clear();
		}
	}
	/// <summary>
	/// RefCount counts acquires and ActiveCount counts activations; Suspended and Paused are set
	/// once DeactivateItem has released the lifecycle.
	/// </summary>
	private sealed class ItemEntry
	{
		public RackDocument Item;
		public int RefCount;
		public int ActiveCount;
		public bool Suspended;
		public bool Paused;
		public ItemEntry()
		{
		}
	}
}
internal sealed partial class PropertyAccessor
{
	public string Name;
	public bool IsEnabled;
	public bool IsVisible;
	private MemberInfo member;
	public Action<object, object> Setter;
	public Func<object, object> Getter;
	public PropertyAccessor()
	{
	}
	public MemberInfo GetMember()
	{
		return this.member;
	}
	public Type GetMemberType()
	{
		// Any member that is not a property is cast to a field, so only properties and fields are
		// expected.
		if (this.GetMember() is PropertyInfo)
		{
			return ((PropertyInfo)this.GetMember()).PropertyType;
		}
		return ((FieldInfo)this.GetMember()).FieldType;
	}
	private object GetPropertyValue(object obj)
	{
		return ((PropertyInfo)this.member).GetValue(obj, null);
	}
	private void SetPropertyValue(object obj, object value)
	{
		((PropertyInfo)this.member).SetValue(obj, value, null);
	}
}
/// <summary>
/// Undoable move within an item collection, with a localized name set in the constructor.
/// </summary>
internal sealed class IndexSwapCommand : ReversibleAction<RackDocument>
{
	private ItemCollection collection;
	private int fromIndex;
	private int toIndex;
	public IndexSwapCommand(ItemCollection owner, int index1, int index2)
	{
		this.SetName(Localizer.Localize(StringTable2.cca(-1952181152)));
		this.collection = owner;
		this.fromIndex = index1;
		this.toIndex = index2;
	}
	public override void Apply(RackDocument document1)
	{
		this.collection.Move(this.fromIndex, this.toIndex);
	}
	public override void Revert(RackDocument document2)
	{
		// Passes the indices in reverse order so undo moves the item back.
		this.collection.Move(this.toIndex, this.fromIndex);
	}
}
public sealed class HttpServer
{
	private string prefix;
	private string[] prefixes;
	/// <summary>
	/// Upper bound on how many GetContextAsync accepts may be pending at the same time.
	/// </summary>
	private int maxConcurrency = 16;
	private HttpListener listener;
	private CancellationTokenSource cancellation;
	private ManualResetEventSlim stoppedEvent;
	private SynchronizationContext syncContext;
	private TaskScheduler scheduler;
	public Func<HttpServer, HttpListenerContext, Task> RequestHandler;
	public HttpServer(string prefix = null)
	{
		this.listener = new HttpListener();
		this.SetPrefix(prefix);
	}
	public string GetPrefix()
	{
		return this.prefix;
	}
	public void SetPrefix(string value)
	{
		this.prefix = value;
	}
	public string[] GetPrefixes()
	{
		return this.prefixes;
	}
	public void SetPrefixes(string[] value)
	{
		this.prefixes = value;
	}
	public int GetMaxConcurrency()
	{
		return this.maxConcurrency;
	}
	public void SetMaxConcurrency(int value)
	{
		this.maxConcurrency = value;
	}
	public HttpListener GetListener()
	{
		return this.listener;
	}
	/// <summary>
	/// Status descriptions go into the single-line HTTP status line, so a fixed substring is
	/// removed and newlines become spaces.
	/// </summary>
	public static string Sanitize(string message)
	{
		return message.Replace(StringTable2.cca(-1951924872), string.Empty).Replace('\n', ' ');
	}
	public void Start()
	{
		if (this.listener.IsListening)
		{
			throw new InvalidOperationException(StringTable2.cca(-1952076605));
		}
		// The prefix array takes precedence over the single prefix; if neither is set, the
		// listener keeps whatever prefixes it already had.
		if (this.GetPrefixes() != null)
		{
			this.listener.Prefixes.Clear();
			string[] array = this.GetPrefixes();
			for (int i = 0; i < array.Length; i++)
			{
				string item = array[i];
				this.listener.Prefixes.Add(item);
			}
		}
		else if (this.GetPrefix() != null)
		{
			this.listener.Prefixes.Clear();
			this.listener.Prefixes.Add(this.GetPrefix());
		}
		this.cancellation = new CancellationTokenSource();
		this.stoppedEvent = new ManualResetEventSlim();
		this.SetSyncContext(SynchronizationContext.Current);
		// FromCurrentSynchronizationContext throws InvalidOperationException when the calling
		// thread has no synchronization context. The stored context and scheduler let handlers
		// marshal work back to the thread that called Start.
		this.SetScheduler(TaskScheduler.FromCurrentSynchronizationContext());
		// Example with the default of 16: the loop issues 16 accepts, then blocks until one of
		// them completes.
		SemaphoreSlim concurrencyLimiter = new SemaphoreSlim(this.GetMaxConcurrency(), this.GetMaxConcurrency());
		try
		{
			this.listener.Start();
		}
		catch
		{
			// A listener that fails to start is followed by a call to Stop, and the original
			// exception is then rethrown.
			this.Stop();
			throw;
		}
		Task.Run(() =>
		{
			try
			{
				while (true)
				{
					// Cancelling the token makes Wait throw OperationCanceledException, which is
					// the only way this loop ends.
					concurrencyLimiter.Wait(this.cancellation.Token);
					this.listener.GetContextAsync().ContinueWith<Task>(async (Task<HttpListenerContext> task) =>
					{
						// The slot is freed when the accept completes, before the handler runs, so
						// the limit bounds pending accepts rather than running handlers. If the
						// accept itself failed, the await throws before the try, so none of the
						// status mapping below applies.
						concurrencyLimiter.Release();
						HttpListenerContext context = await task;
						try
						{
							await this.HandleRequestAsync(context);
						}
						catch (HttpStatusException ex)
						{
							context.Response.StatusCode = ex.GetErrorCode();
							context.Response.StatusDescription = HttpServer.Sanitize(ex.Message);
							context.Response.Close();
						}
						catch (TargetInvocationException ex2)
						{
							// Handlers invoked through reflection arrive wrapped, so the inner
							// exception decides the status: its own code if it is an
							// HttpStatusException, otherwise 500.
							Exception inner = ex2.InnerException;
							HttpStatusException ex3 = ex2.InnerException as HttpStatusException;
							if (ex3 != null)
							{
								context.Response.StatusCode = ex3.GetErrorCode();
								context.Response.StatusDescription = HttpServer.Sanitize(ex3.Message);
								context.Response.Close();
							}
							else
							{
								context.Response.StatusCode = 500;
								context.Response.StatusDescription = StringTable2.cca(-1952124996) + HttpServer.Sanitize(inner.Message);
								context.Response.Close();
							}
						}
						catch (Exception ex4)
						{
							context.Response.StatusCode = 500;
							context.Response.StatusDescription = StringTable2.cca(-1952124996) + HttpServer.Sanitize(ex4.Message);
							context.Response.Close();
						}
					});
				}
			}
			catch (OperationCanceledException)
			{
			}
			finally
			{
				// Stopping the listener and setting the event here is what Stop waits for.
				this.listener.Stop();
				this.stoppedEvent.Set();
			}
		});
	}
	/// <summary>
	/// Blocks until the accept loop has exited, then disposes the event; calling it when the
	/// listener is not listening does nothing.
	/// </summary>
	public void Stop()
	{
		if (!this.listener.IsListening)
		{
			return;
		}
		this.cancellation.Cancel();
		this.stoppedEvent.Wait();
		this.stoppedEvent.Dispose();
		this.stoppedEvent = null;
	}
	public CancellationToken GetCancellationToken()
	{
		return this.cancellation.Token;
	}
	public SynchronizationContext GetSyncContext()
	{
		return this.syncContext;
	}
	public void SetSyncContext(SynchronizationContext value)
	{
		this.syncContext = value;
	}
	public TaskScheduler GetScheduler()
	{
		return this.scheduler;
	}
	public void SetScheduler(TaskScheduler value)
	{
		this.scheduler = value;
	}
	protected async Task HandleRequestAsync(HttpListenerContext context)
	{
		if (this.RequestHandler != null)
		{
			await this.RequestHandler(this, context);
		}
	}
}
public static class SongSaver
{
	/// <summary>
	/// Extensions handed to CopyRelatedFiles when a song is saved under a new name.
	/// </summary>
	public static string[] RelatedExtensions = new string[]
	{
		StringTable2.cca(-1952094021),
		StringTable2.cca(-1952178322),
		StringTable2.cca(-1952184116),
		StringTable2.cca(-1952178410),
		StringTable2.cca(-1952178370)
	};
	/// <summary>
	/// A null document returns true because there is nothing to save. An unsaved document goes
	/// through the dialog, and the current song is saved through RenameCurrentSong. Any other song
	/// is written in place, and on failure the error is reported and false is returned.
	/// </summary>
	public static bool SaveDocument(SongProject document)
	{
		if (document == null)
		{
			return true;
		}
		if (document.GetFilePath() == null)
		{
			return SongSaver.SaveDocumentAs(document, false);
		}
		if (document == HostController.GetInstance().GetCurrentSong())
		{
			return HostController.GetInstance().RenameCurrentSong(null, false);
		}
		try
		{
			document.SaveAs(document.GetFilePath(), true);
			return true;
		}
		catch (Exception ex)
		{
			HostController.GetInstance().ErrorReported(ex.Message);
			return false;
		}
	}
	/// <summary>
	/// The new name is applied through RenameCurrentSong; the document only provides the starting
	/// path and the source of related files.
	/// </summary>
	public static bool SaveDocumentAs(SongProject document, bool resetCache)
	{
		FileDialog fileDialog = new FileDialog();
		fileDialog.LoadFileTypes = new string[]
		{
			Localizer.Localize(StringTable2.cca(-1952092000)),
			StringTable2.cca(-1952089633)
		};
		fileDialog.FileName = document.GetFilePath();
		FileDialog dialog = fileDialog;
		if (string.IsNullOrEmpty(dialog.FileName))
		{
			dialog.Directory = DirectoryHelper.EnsureDirectory(HostController.GetInstance().GetSongsFolder());
		}
		// Shows the dialog again after an error until the chosen name has the required ending;
		// cancelling returns false.
		while (dialog.PromptSave())
		{
			if (dialog.FileName.EndsWith(StringTable2.cca(-1952135919), StringComparison.OrdinalIgnoreCase))
			{
				// Related files are copied before the rename, so a failed copy stops the save
				// without renaming the song.
				if (AppHost.Shell.ProcessRelatedSongFiles && !SongFileLinker.CopyRelatedFiles(document.GetFilePath(), dialog.FileName, SongSaver.RelatedExtensions))
				{
					return false;
				}
				if (!HostController.GetInstance().RenameCurrentSong(dialog.FileName, resetCache))
				{
					return false;
				}
				// Offers to add the song to the set list only when the edition supports set lists,
				// a set list with a saved path is current, and the user agrees.
				if (AppInfo.HasEdition(FeatureFlag.SetLists) && HostController.GetInstance().GetCurrentSetList() != null && !string.IsNullOrEmpty(HostController.GetInstance().GetCurrentSetList().GetFilePath()) && MessageBox.PromptYesNo(string.Format(Localizer.Localize(StringTable2.cca(-1952178207)), Path.GetFileNameWithoutExtension(dialog.FileName), Path.GetFileNameWithoutExtension(HostController.GetInstance().GetCurrentSetList().GetFilePath()))))
				{
					AppHost.Shell.GetSidePanel().GetSetListPanel().GetCommands().AddSongFiles(new string[]
					{
						dialog.FileName
					});
				}
				return true;
			}
			MessageBox.Error(StringTable2.cca(-1952178395));
		}
		return false;
	}
}
