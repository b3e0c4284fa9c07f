/*
 * Supplies named string variables, date and time parts plus special folder paths, to a dynamic
 * binder, looked up by case-insensitive name. Each Variable's getter formats m_Now, which is reset
 * to the clock when the ExpressionHost starts an evaluation. Tick compares the current time with
 * the previous tick and notifies only the variables whose part changed, all inside one batch. Each
 * variable keeps its own weak list of listeners. Callers can add, replace or remove variables by
 * name.
 */
using System;
using System.Collections.Generic;
using System.IO;

public sealed class TimeVariableProvider : DynamicBinderBase
{
    private ExpressionHost m_RoundUp;
    /// <summary>
    /// Every getter reads this snapshot, so all variables in one evaluation see the same instant;
    /// it holds the default DateTime until the first evaluation starts.
    /// </summary>
    private DateTime m_Now;
    /// <summary>
    /// Set at construction, so the first Tick compares against the time the provider was created.
    /// </summary>
    private DateTime m_LastTick = DateTime.Now;
    /// <summary>
    /// Case-insensitive keys: "nowdate" finds "NowDate".
    /// </summary>
    private Dictionary<string, Variable> m_Vars = new Dictionary<string, Variable>(StringComparer.InvariantCultureIgnoreCase);

    public TimeVariableProvider(ExpressionHost roundup)
    {
        this.AddStaticVars();
        this.m_RoundUp = roundup;
        this.m_RoundUp.AddEvaluationStarted(new Action(this.RoundUp_OnRoundUp));
    }

    public IEnumerable<string> VariableNames() => 
        this.m_Vars.Keys;

    public void SetVariable(string name, Func<string> expression)
    {
        // A null expression removes the variable. Replacing a name creates a new Variable with no
        // listeners, so listeners on the old one are not carried over.
        if (expression == null)
        {
            this.m_Vars.Remove(name);
        }
        else
        {
            this.m_Vars[name] = new Variable(name, expression);
        }
    }

    public void RemoveVariable(string name)
    {
        this.m_Vars.Remove(name);
    }

    public void Notify(string name)
    {
        // Tick calls Notify inside its own batch, so these batch calls nest within it.
        this.m_RoundUp.BeginBatch();
        Variable info = null;
        // An unknown name notifies nothing, but the batch is still opened and closed.
        if (this.m_Vars.TryGetValue(name, out info))
        {
            info.NotifyChanged();
        }
        this.m_RoundUp.EndBatch();
    }

    public void Tick()
    {
        DateTime now = DateTime.Now;
        this.m_RoundUp.BeginBatch();
        // Each part is compared on its own: going from 10:59:59 to 11:00:00 notifies the second,
        // minute and hour variables.
        if (now.Second != this.m_LastTick.Second)
        {
            this.Notify("NowSecond");
        }
        if (now.Minute != this.m_LastTick.Minute)
        {
            this.Notify("NowMinute");
        }
        if (now.Hour != this.m_LastTick.Hour)
        {
            this.Notify("NowHour12");
            this.Notify("NowHour12Padded");
            this.Notify("NowHour");
            this.Notify("NowHour24Padded");
        }
        // This fires only when the two times fall on opposite sides of noon, for example hour 11
        // to hour 12, or hour 23 to hour 0.
        if ((now.Hour < 12) != (this.m_LastTick.Hour < 12))
        {
            this.Notify("NowAMPM");
        }
        if (now.Day != this.m_LastTick.Day)
        {
            this.Notify("NowDate");
            this.Notify("NowTime");
            this.Notify("NowDay");
            this.Notify("NowDayPadded");
            // The week variables are notified on a day change that crosses a week start from
            // GetWeek_Iso8601 or a month start, where their count starts again at 1.
            if (this.GetWeek_Iso8601(now) != this.GetWeek_Iso8601(this.m_LastTick) || now.Month != this.m_LastTick.Month)
            {
                this.Notify("NowWeekOfMonth");
                this.Notify("NowWeekOfMonthNumber");
                this.Notify("NowWeekOfMonthPadded");
                this.Notify("NowWeekOfMonthNumberPadded");
            }
        }
        if (now.Month != this.m_LastTick.Month)
        {
            this.Notify("NowMonth");
            this.Notify("NowMonthPadded");
            this.Notify("NowMonthName");
            this.Notify("NowMonthShortName");
        }
        if (now.Year != this.m_LastTick.Year)
        {
            this.Notify("NowYearShort");
            this.Notify("NowYear");
        }
        this.m_RoundUp.EndBatch();
        // The new time is stored only after the batch ends, so every comparison above uses the
        // previous tick.
        this.m_LastTick = now;
    }

    /// <summary>
    /// Counts 7-day blocks from the Sunday on or before January 1 (DayOfWeek is 0 for Sunday). If
    /// January 1 is a Wednesday (3), the count starts 3 days earlier, so January 4 is 6 days in and
    /// gives week 1, and January 5 is 7 days in and gives week 2.
    /// </summary>
    private int GetWeek_Iso8601(DateTime dt)
    {
        DateTime time = new DateTime(dt.Year, 1, 1);
        int num = (int) (time.ToOADate() - ((int) time.DayOfWeek));
        return ((int) ((dt.ToOADate() - num) / 7.0)) + 1;
    }

    /// <summary>
    /// Returns the same value as GetWeekOfMonthNumber, so the plain and "Number" week variables
    /// always read alike.
    /// </summary>
    private int GetWeekOfMonth() => 
        this.GetWeekOfMonthNumber();

    private int GetWeekOfMonthNumber()
    {
        // Same count as GetWeek_Iso8601, but starting from the month's first day and using m_Now.
        // If the 1st is a Friday (5), the count starts 5 days earlier, and the 3rd, a Sunday, is 7
        // days in and gives week 2.
        DateTime time = new DateTime(this.m_Now.Year, this.m_Now.Month, 1);
        int num = (int) (time.ToOADate() - ((int) time.DayOfWeek));
        return ((int) ((this.m_Now.ToOADate() - num) / 7.0)) + 1;
    }

    private int GetHourNumber12()
    {
        // Hour 0 maps to 12 and hour 13 maps to 1.
        int num = this.m_Now.Hour % 12;
        return ((num == 0) ? 12 : num);
    }

    private void AddStaticVars()
    {
        this.SetVariable("NowDate", () => this.m_Now.ToString("d"));
        this.SetVariable("NowTime", () => this.m_Now.ToString("t"));
        this.SetVariable("NowDay", () => this.m_Now.Day.ToString());
        this.SetVariable("NowDayPadded", () => this.m_Now.Day.ToString("00"));
        this.SetVariable("NowMonth", () => this.m_Now.Month.ToString());
        this.SetVariable("NowMonthPadded", () => this.m_Now.Month.ToString("00"));
        this.SetVariable("NowMonthName", () => this.m_Now.ToString("MMMM"));
        this.SetVariable("NowMonthShortName", () => this.m_Now.ToString("MMM"));
        // Only the last two digits are kept: a year ending in 07 gives "07".
        this.SetVariable("NowYearShort", () => (this.m_Now.Year % 100).ToString("00"));
        this.SetVariable("NowYear", () => this.m_Now.Year.ToString("0000"));
        this.SetVariable("NowWeekOfMonth", () => this.GetWeekOfMonth().ToString());
        this.SetVariable("NowWeekOfMonthNumber", () => this.GetWeekOfMonthNumber().ToString());
        this.SetVariable("NowWeekOfMonthPadded", () => this.GetWeekOfMonth().ToString("00"));
        this.SetVariable("NowWeekOfMonthNumberPadded", () => this.GetWeekOfMonthNumber().ToString("00"));
        this.SetVariable("NowHour12", () => this.GetHourNumber12().ToString("D"));
        this.SetVariable("NowHour12Padded", () => this.GetHourNumber12().ToString("00"));
        this.SetVariable("NowHour", () => this.m_Now.Hour.ToString("D"));
        this.SetVariable("NowHour24Padded", () => this.m_Now.Hour.ToString("00"));
        this.SetVariable("NowMinute", () => this.m_Now.Minute.ToString("00"));
        this.SetVariable("NowSecond", () => this.m_Now.Second.ToString("00"));
        this.SetVariable("NowAMPM", delegate {
            if (this.m_Now.Hour >= 12)
            {
                return "pm";
            }
            return "am";
        });
        // Folder paths are read from the system each time the variable is read and do not use
        // m_Now.
        this.SetVariable("ApplicationFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
        this.SetVariable("ApplicationCommonAppDataFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
        this.SetVariable("ApplicationLocalAppDataFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        this.SetVariable("WindowsDesktopFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        this.SetVariable("WindowsDrivesFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.MyComputer));
        this.SetVariable("WindowsMyDocumentsFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.Personal));
        this.SetVariable("WindowsMyMusicFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
        this.SetVariable("WindowsMyPicturesFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
        this.SetVariable("WindowsProgramsFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        this.SetVariable("WindowsStartMenuFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
        this.SetVariable("WindowsStartupFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.Startup));
        this.SetVariable("WindowsUserProfileFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        this.SetVariable("SystemTemporaryFolder", () => Path.GetTempPath());
        this.SetVariable("WindowsRecentFilesFolder", () => Environment.GetFolderPath(Environment.SpecialFolder.Recent));
    }

    /// <summary>
    /// This provider has no callable children, so every call lookup fails.
    /// </summary>
    bool DynamicBinderBase.TryCallChild(string name, object[] parms, out object result)
    {
        result = null;
        return false;
    }

    /// <summary>
    /// The result is the Variable object itself, whose text is read through
    /// IBindingNotifier.GetNotifierValue.
    /// </summary>
    bool DynamicBinderBase.TryGetChildValue(string name, out object result)
    {
        Variable info;
        if (!this.m_Vars.TryGetValue(name, out info))
        {
            result = null;
            return false;
        }
        result = info;
        return true;
    }

    /// <summary>
    /// Hooked to the start of evaluation in the constructor.
    /// </summary>
    private void RoundUp_OnRoundUp()
    {
        this.m_Now = DateTime.Now;
    }

    /// <summary>
    /// Holds a name, a getter and a lazily created weak list of listeners.
    /// </summary>
    private sealed class Variable : IBindingNotifier
    {
        public string Name;
        public Func<string> Getter;
        private WeakReferenceList<IChangeListener> m_Callbacks;

        public Variable(string name, Func<string> callback)
        {
            this.Name = name;
            this.Getter = callback;
        }

        /// <summary>
        /// The getter runs on every read, so the value reflects m_Now at the time of reading.
        /// </summary>
        object IBindingNotifier.GetNotifierValue() => 
            this.Getter();

        public void NotifyChanged()
        {
            if (this.m_Callbacks != null)
            {
                // With no listener ever added, the list is still null and nothing runs.
                EnumerableExtensions2.ForEach(this.m_Callbacks.GetItems(), new Action<IChangeListener>(this.RunCallback));
            }
        }

        void IBindingNotifier.AddValueListener(IChangeListener callback)
        {
            if (this.m_Callbacks == null)
            {
                // The list is created only when the first listener is added.
                this.m_Callbacks = new WeakReferenceList<IChangeListener>();
            }
            this.m_Callbacks.Add(callback);
        }

        void IBindingNotifier.RemoveValueListener(IChangeListener callback)
        {
            if (this.m_Callbacks != null)
            {
                this.m_Callbacks.RemoveMatching(callback);
            }
        }

        private void RunCallback(IChangeListener callback)
        {
            // Each listener receives the Variable itself, not its string value.
            callback.OnValueChanged(this);
        }
    }
}
