using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace GuiKit
{
    /// <summary>
    /// A simple global timer which can be used to signal animations, or perform animating changes during
    /// <see cref="IView.Draw(ICanvas)"/> by utilizing <see cref="ElapsedTime"/> and <see cref="CurrentTime"/>.
    /// 
    /// An <see cref="IAnimation"/> can <see cref="Register(IListener)"/> to be notified of global ticks.
    /// </summary>
    [ComVisible (false)]
    public static class AnimationTimer
    {
        /// <summary>
        /// Initializes a new <see cref="AnimationTimer"/>.
        /// </summary>
        static AnimationTimer ()
        {
            _lastTick = CurrentTime;
            _timer = new Timer (25.0 / 1000.0, OnTick);
        }

        /// <summary>
        /// Gets the elapsed time since the start of the last animation cycle.
        /// </summary>
        /// <value>The elapsed time.</value>
        public static double ElapsedTime {
            // Time since the end of the previous tick; inside a tick the clock is frozen at
            // TickID, so all callers see one consistent value.
            get {
                return (CurrentTime - _lastTick);
            }
        }

        /// <summary>
        /// Gets the elapsed time since the start of the last animation cycle, but when called during the same
        /// animation cycle, it is explicitly bound to 60fps (one animation cycle = 1/60 seconds).
        /// </summary>
        /// <value>The elapsed time.</value>
        public static double ElapsedTimeConstrained {
            get {
                double dt = ElapsedTime;
                // Caps the step at one 60 fps frame, so a long stall does not make animations
                // jump.
                if (dt > 1.0 / 60.0) {
                    dt = 1.0 / 60.0;
                }
                return dt;
            }
        }

        public static double CurrentTime {
            get {
                // Inside a tick every caller sees the same frozen time.
                if (_ticking)
                    return TickID / 1000.0;
                return Timer.TickCount / 1000.0;
            }
        }

        public static uint TickID;

        public static Action<uint> OnStartAnimationCycle;


        #region AnimationTimer.IListener

        public static void Register (IListener listener)
        {
            // Listeners are weakly held; one that is collected is dropped on the next tick.
            _targetList.Add (new WeakReference (listener));

            // Starts the timer only on the transition from empty to one registration.
            if (_targetList.Count + _actionList.Count == 1)
                _timer.Start ();
        }

        public static void Revoke (IListener listener)
        {
            // During a tick the index being iterated is adjusted so removals below it do not skip
            // or repeat entries.
            if (_currentTarget >= 0) {
                for (int i = _targetList.Count - 1; i >= 0; --i) {
                    if (_targetList[i].Target == listener) {
                        if (_currentTarget > i)
                            _currentTarget--;
                        _targetList.RemoveAt (i);
                    }
                }
            } else {
                _targetList.RemoveAll (x => x.Target == listener);
            }

            if (_targetList.Count + _actionList.Count == 0) {
                _timer.Stop ();
            }
        }

        #endregion


        #region Action

        /// <summary>
        /// Registers an action to be triggered on animation ticks.
        /// </summary>
        /// <param name="action"></param>
        public static Action Register (Action action)
        {
            _actionList.Add (action);
            if (_targetList.Count + _actionList.Count == 1)
                _timer.Start ();
            return action;
        }

        /// <summary>
        /// Revokes an animation action.
        /// </summary>
        /// <param name="action"></param>
        public static void Revoke (Action action)
        {
            // Mirrors listener revocation; outside a tick only the first matching action is
            // removed, while inside a tick all matches are.
            if (_currentAction >= 0) {
                for (int i = _actionList.Count - 1; i >= 0; --i) {
                    if (_actionList[i] == action) {
                        if (_currentAction > i)
                            _currentAction--;
                        _actionList.RemoveAt (i);
                    }
                }
            } else {
                _actionList.Remove (action);
            }

            if (_targetList.Count + _actionList.Count == 0) {
                _timer.Stop ();
            }
        }

        #endregion


        public static void Stop ()
        {
            // Leaves _timer null; Register or Revoke afterwards would then throw.
            _timer.Stop ();
            _timer = null;
        }


        #region Implementation

        static void OnTick (Timer timer)
        {
            _ticking = true;
            TickID = (uint)Timer.TickCount;

            // let subscribers know
            OnStartAnimationCycle?.Invoke (TickID);

            // Iterates from the end so entries removed or revoked during callbacks do not shift
            // unvisited ones.
            _currentTarget = _targetList.Count - 1;
            while (_currentTarget >= 0) {
                var animation = (IListener)_targetList[_currentTarget].Target;
                if (animation == null) {
                    _targetList.RemoveAt (_currentTarget);
                } else {
                    animation.OnAnimationTimer ();
                }
                --_currentTarget;
            }

            _currentAction = _actionList.Count - 1;
            while (_currentAction >= 0) {
                // invoke actions subscribed to tick
                _actionList[_currentAction] ();
                --_currentAction;
            }

            // suspend timer if no animations
            if ((_targetList.Count + _actionList.Count) == 0) {
                _timer.Stop ();
            }

            // Reads the frozen TickID time because _ticking is still true, so ElapsedTime counts
            // from this tick.
            _lastTick = CurrentTime;

            _ticking = false;
        }

        /// <summary>
        /// -1 means no tick is in progress.
        /// </summary>
        static int _currentTarget = -1;
        static int _currentAction = -1;

        static bool _ticking;

        static double _lastTick;

        static Timer _timer;

        static List<WeakReference> _targetList = new List<WeakReference> ();

        static List<Action> _actionList = new List<Action> ();

        #endregion



        /// <summary>
        /// A delegate that can process animations within the context of <see cref="AnimationTimer"/>.
        /// </summary>
        public interface IListener
        {
            /// <summary>
            /// Invoked on every animation tick made by <see cref="AnimationTimer"/>.
            /// </summary>
            void OnAnimationTimer ();
        }
    }
}
