/*
 * Serves a RackDocument's list of states to remote clients as routes. Reads return the document
 * name, the index of the current state and a description of each state. Load routes activate a
 * state by index, by program number, first, last or relative. Attach binds the document and, when
 * asked, subscribes to its events. Those events are then pushed as messages on matching paths.
 * With no document attached, reads give null or -1 and load routes do nothing.
 */
using System.Linq;

internal class StateSetRemoteService : RouteHandler
{
    private RackDocument _document;

    /// <summary>
    /// Records whether handlers were subscribed, so Attach only unsubscribes what it earlier
    /// subscribed.
    /// </summary>
    private bool _hookEvents;

    public StateSetRemoteService()
    {
    }

    public void Attach(RackDocument document, bool hookEvents)
    {
        // Delegates for the same method and instance compare equal, so these fresh delegates match
        // the ones added below.
        if (this._document != null && this._hookEvents)
        {
            this._document.UnsubscribeStateAdded(new System.Action<int, Scene>(this.OnStateAdded));
            this._document.UnsubscribeStateChanged(new System.Action<int, Scene>(this.OnStateChanged));
            this._document.UnsubscribeStateMoved(new System.Action<int, int>(this.OnStateMoved));
            this._document.UnsubscribeContentsChanged(new System.Action(this.OnContentsChanged));
            this._document.UnsubscribeStateRemoved(new System.Action<int, Scene>(this.OnStateRemoved));
            this._document.UnsubscribeCurrentStateChanged(new System.Action<Scene>(this.OnCurrentStateChanged));
            this._document.UnsubscribeNameChanged(new System.Action(this.OnNameChanged));
        }
        // The old document is dropped only after it has been unhooked, so Attach(null, false)
        // simply detaches.
        this._document = document;
        this._hookEvents = hookEvents;
        if (this._document != null && this._hookEvents)
        {
            this._document.SubscribeStateAdded(new System.Action<int, Scene>(this.OnStateAdded));
            this._document.SubscribeStateChanged(new System.Action<int, Scene>(this.OnStateChanged));
            this._document.SubscribeStateMoved(new System.Action<int, int>(this.OnStateMoved));
            this._document.SubscribeContentsChanged(new System.Action(this.OnContentsChanged));
            this._document.SubscribeStateRemoved(new System.Action<int, Scene>(this.OnStateRemoved));
            this._document.SubscribeCurrentStateChanged(new System.Action<Scene>(this.OnCurrentStateChanged));
            this._document.SubscribeNameChanged(new System.Action(this.OnNameChanged));
        }
    }

    /// <summary>
    /// Describes a scene as its name, banked program number and colour as an int; a null scene
    /// gives null.
    /// </summary>
    private object DescribeState(Scene scene)
    {
        bool flag = scene == null;
        object result;
        if (flag)
        {
            result = null;
        }
        else
        {
            result = new Triple2<string, int, int>(scene.GetName(), scene.GetBankedProgramNumber(), (int)scene.GetColor());
        }
        return result;
    }

    /// <summary>
    /// Gives null without a document. Otherwise the current index is -1 when there is no current
    /// state.
    /// </summary>
    protected object GetStates()
    {
        bool flag = this._document == null;
        object result;
        if (flag)
        {
            result = null;
        }
        else
        {
            // Select is deferred, so the states are described only when the result is enumerated,
            // not when it is built.
            result = new SelectionState<string, int, System.Collections.Generic.IEnumerable<object>>(this._document.GetNameOrFileName(), (this._document.GetCurrentState() == null) ? -1 : this._document.GetStates().IndexOf(this._document.GetCurrentState()), System.Linq.Enumerable.Select<Scene, object>(this._document.GetStates(), (Scene state) => this.DescribeState(state)));
        }
        return result;
    }

    /// <summary>
    /// Pushes the whole snapshot on "/", the same data a read of "/" returns.
    /// </summary>
    protected void PushStates()
    {
        this.PostMessage("/", this.GetStates());
    }

    private void OnCurrentStateChanged(Scene state)
    {
        this.PostMessage("/currentState", new ValueHolder2<int>(this._document.GetStates().IndexOf(this._document.GetCurrentState())));
    }

    private void OnStateRemoved(int index, Scene state)
    {
        // Sends only the index of the removed state; the scene itself is not described.
        this.PostMessage("/stateProgram", new WrappedValue<int>(index));
    }

    private void OnContentsChanged()
    {
        this.PostMessage("/states", this.GetStates());
    }

    private void OnStateMoved(int from, int to)
    {
        this.PostMessage("/moveState", new MovedEventArgs<int, int>(from, to));
    }

    private void OnStateChanged(int index, Scene state)
    {
        // Sends the index with a fresh description of the changed state.
        this.PostMessage("/stateRenamed", new ChangedEventArgs<int, object>(index, this.DescribeState(state)));
    }

    private void OnStateAdded(int index, Scene state)
    {
        this.PostMessage("/stateAdded", new ChangedEventArgs<int, object>(index, this.DescribeState(state)));
    }

    private void OnNameChanged()
    {
        this.PostMessage("/name", new SingleValueKey<string>(this._document.GetNameOrFileName()));
    }

    /// <summary>
    /// Read route for "/", returning the same snapshot as GetStates.
    /// </summary>
    [SettingsException]
    [SerializedName("/")]
    private object Get()
    {
        return this.GetStates();
    }

    [PlaceholderItem]
    [SerializedName("/loadStateByIndex")]
    private void LoadStateByIndex(int index, bool delayed = false)
    {
        bool flag = this._document == null;
        if (!flag)
        {
            // Valid indexes run from 0 to Count - 1. For example, with 3 states, index 3 gives a
            // 400 whose message includes the count.
            if (index < 0 || index >= this._document.GetStates().Count)
            {
                throw new HttpStatusException(400, string.Format("State index {0} out of range, layout contains {1} states", index, this._document.GetStates().Count));
            }
            this._document.ActivateState(this._document.GetStates()[index], delayed, true);
        }
    }

    [PlaceholderItem]
    [SerializedName("/loadStateByProgram")]
    private void LoadStateByProgram(int pr, bool delayed = false)
    {
        bool flag = this._document == null;
        if (!flag)
        {
            // Looks the state up by program number; when none matches, the client gets a 400.
            Scene state = this._document.FindStateById(pr);
            if (state == null)
            {
                throw new HttpStatusException(400, string.Format("No state found with program number {0}", pr));
            }
            this._document.ActivateState(state, delayed, true);
        }
    }

    [PlaceholderItem]
    [SerializedName("/loadFirstState")]
    private void LoadFirstState(bool delayed = false)
    {
        bool flag = this._document == null;
        if (!flag)
        {
            this._document.ActivateFirstState(delayed, true);
        }
    }

    [SerializedName("/loadLastState")]
    [PlaceholderItem]
    private void LoadLastState(bool delayed = false)
    {
        bool flag = this._document == null;
        if (!flag)
        {
            this._document.ActivateLastState(delayed, true);
        }
    }

    [PlaceholderItem]
    [SerializedName("/loadNextState")]
    private void LoadNextState(int direction = 1, bool delayed = false, bool wrap = false)
    {
        bool flag = this._document == null;
        if (!flag)
        {
            // By default this steps one state forward without wrapping.
            this._document.MoveState(direction, delayed, wrap, true);
        }
    }

    [SettingsException]
    [SerializedName("/currentState")]
    private object CurrentState()
    {
        bool flag = this._document == null;
        object result;
        if (flag)
        {
            // Without a document, returns index -1 and no description, in the same shape as the
            // normal answer.
            result = new ChangedEventArgs<int, object>(-1, null);
        }
        else
        {
            result = new ChangedEventArgs<int, object>(this._document.GetStates().IndexOf(this._document.GetCurrentState()), this.DescribeState(this._document.GetCurrentState()));
        }
        return result;
    }
}
