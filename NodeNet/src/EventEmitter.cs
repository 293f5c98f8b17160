/*
 * Implements a named-event dispatcher. Listeners registered through Listen or ListenOnce are kept
 * in one list in registration order, and Emit invokes every listener whose lowercased name
 * matches, passing shared args whose User is set per listener. Each listener gets an increasing
 * EventID, which Emit uses to skip listeners added while it runs and to find its place again after
 * callbacks add or remove entries. EventEmitterListener wraps a single callback, with or without
 * args, and decides whether it runs inline or is posted to a UI thread. Listeners are removed by
 * owner, by name, or automatically after one emit when OnceOnly is set.
 */
using System;
using System.Collections.Generic;

namespace NodeNet
{
    public delegate void GCallbackNoArgs();

    /// <summary>
    /// This is our wrapper over an event listener
    /// </summary>
    public class EventEmitterListener
    {
        public object Owner;                    // If specified, then RemoveListener(owner) can be used to remove listener without holding a copy
        private string _EventName;
        public GCallbackNoArgs cb0;             // Event callback for no args
        public GCallback cb1;                   // Event callback with args
        public object User;                     // Held in args.User when event is fired
        public bool OnceOnly;                   // When emitted, this is removed
        public long EventID;                    // Incremented when each listener is added so we don't trigger events added after Emit is called on subsequent listeners
        public bool FireOnUIThread;             // Uses Window.Dispatcher.BeginInvoke or Form.BeginInvoke to fire the event on the UI thread

        /// <summary>
        /// Stored lowercased so registration and Emit compare names case-insensitively; null stays
        /// null.
        /// </summary>
        public string EventName
        {
            get { return _EventName; }
            set
            {
                if (value == null) _EventName = value;
                else _EventName = value.ToLower();
            }
        }

        /// <summary>
        /// Names the callback method for diagnostics, preferring the no-args callback when both are
        /// set.
        /// </summary>
        public string GetDebugString()
        {
            Delegate d = cb0; if (d == null) d= cb1;
            if (d != null)
            {
                return d.Method.DeclaringType.Name + "::" + d.Method.Name + "(" + d.Method.ReflectedType.Name + ")";
            }
            return "No callback";
        }

        public void SetCallback(GCallbackNoArgs cb)
        {
            cb0 = cb;
        }

        public void SetCallback(GCallback cb)
        {
            cb1 = cb;
        }

        /// <summary>
        /// Both callbacks run if both are set. With FireOnUIThread, a window takes precedence over
        /// a Form, and the callbacks are posted rather than run, so only errors from posting are
        /// caught here. Otherwise they run inline, and any exception is reported through
        /// Node.EmitError instead of reaching Emit.
        /// </summary>
        public void Invoke(GCallbackArgs p = null)
        {
            if (FireOnUIThread && Node.HasWindow)
            {
                try
                {
                    if (cb0 != null) Node.WindowBeginInvoke(cb0);
                    if (cb1 != null) Node.WindowBeginInvoke(cb1, p);
                }
                catch (Exception exc)
                {
                    Node.EmitError("UnhandledException", exc.ToString());
                }
                return;
            }
            if (FireOnUIThread && Node.Form != null)
            {
                try
                {
                    if (cb0 != null) Node.Form.BeginInvoke(cb0);
                    if (cb1 != null) Node.Form.BeginInvoke(cb1, p);
                }
                catch (Exception exc)
                {
                    Node.EmitError("UnhandledException", exc.ToString());
                }
                return;
            }
            try
            {
                if (cb0 != null) cb0();
                if (cb1 != null) cb1(p);
            }
            catch (Exception exc)
            {
                Node.EmitError("UnhandledException", "EventEmitter:Invoke "+exc.ToString() + " Stack=" + Environment.StackTrace);
            }
        }

        /// <summary>
        /// Identity used by RemoveListener: the explicit Owner if given, else the object the
        /// delegate is bound to. So a listener registered with a null owner can still be removed by
        /// passing the instance whose method it calls.
        /// </summary>
        public object Target { get
            {
                if (Owner != null) return Owner;
                if (cb0 != null) return cb0.Target;
                if (cb1 != null) return cb1.Target;
                return null;
            }
        }
    }

    public class EventEmitter : IEventEmitter
    {
        public EventEmitter()
        {
            eventID = 0;
        }

        public void LogListeners()
        {
            if (events == null) return;
            foreach (EventEmitterListener listener in events)
            {
                Node.Log(
                    "  " + listener.EventName + "  " + listener.GetDebugString(),
                    "LogListeners",151);
            }
        }

        // This is a noop by default

        public void AddSupportedEvents(string supportedEvents)
        {

        }

        /// <summary>
        /// False both before the first Listen, when the list does not exist yet, and after every
        /// listener is removed.
        /// </summary>
        public bool HasListeners
        {
            get
            {
                if (events == null) return false;
                if (events.Count == 0) return false;
                return true;
            }
        }

        /// <summary>
        /// IDs only grow, so a larger ID always means a later registration or emit.
        /// </summary>
        private long AllocateEventID()
        {
                long id = eventID;
                eventID++;
                return id;
        }
        
        /// <summary>
        /// Returns true for any name, and AddSupportedEvents records nothing, so names are not
        /// checked against a declared set.
        /// </summary>
        public bool IsEventSupported(string eventName)
        {
            return true;
        }

        /// <summary>
        /// These overloads register with a null owner, so removal by owner falls back to the
        /// delegate's target.
        /// </summary>
        [Obsolete("Use Listen(owner, ...) instead")]
        public EventEmitterListener Listen(string eventName, GCallback callback, object user = null)
        {
            return Listen(null, eventName, callback, user);
        }

        [Obsolete("Use Listen(owner, ...) instead")]
        public EventEmitterListener Listen(string eventName, GCallbackNoArgs callback, object user = null)
        {
            return Listen(null, eventName, callback, user);
        }

        [Obsolete("Use ListenOnce(owner, ...) instead")]
        public EventEmitterListener ListenOnce(string eventName, GCallbackNoArgs callback, object user = null)
        {
            return ListenOnce(null, eventName, callback, user);
        }

        [Obsolete("Use ListenOnce(owner, ...) instead")]
        public EventEmitterListener ListenOnce(string eventName, GCallback callback, object user = null)
        {
            return ListenOnce(null, eventName, callback, user);
        }

        /// <summary>
        /// A leading "!" is stripped before storing, as Emit also does, so "!data" and "data" name
        /// the same event.
        /// </summary>
        public EventEmitterListener Listen(object owner, string eventName, GCallback callback, object user = null)
        {
            if (!IsEventSupported(eventName)) Node.EmitError("EventEmitter.UnsupportedEvent", "Event '" + eventName + "' is not a valid eventName at "+Environment.StackTrace);
            if (events == null) events = new List<EventEmitterListener>();
            if (eventName.StartsWith("!")) eventName = eventName.Substring(1);
            EventEmitterListener ecb = new EventEmitterListener();
            ecb.Owner = owner;
            ecb.EventName = eventName;
            ecb.SetCallback(callback);
            ecb.User = user;
            ecb.OnceOnly = false;
            ecb.EventID = AllocateEventID();
            events.Add(ecb);
            return ecb;
        }

        public EventEmitterListener Listen(object owner, string eventName, GCallbackNoArgs callback, object user = null)
        {
            if (!IsEventSupported(eventName)) Node.EmitError("EventEmitter.UnsupportedEvent", "Event '" + eventName + "' is not a valid eventName at " + Environment.StackTrace);
            if (events == null) events = new List<EventEmitterListener>();
            if (eventName.StartsWith("!")) eventName = eventName.Substring(1);
            EventEmitterListener ecb = new EventEmitterListener();
            ecb.Owner = owner;
            ecb.EventName = eventName;
            ecb.SetCallback(callback);
            ecb.User = user;
            ecb.OnceOnly = false;
            ecb.EventID = AllocateEventID();
            events.Add(ecb);
            return ecb;
        }

        /// <summary>
        /// Same as Listen except for OnceOnly, which makes Emit remove the listener after its first
        /// invocation.
        /// </summary>
        public EventEmitterListener ListenOnce(object owner, string eventName, GCallbackNoArgs callback, object user = null)
        {
            if (!IsEventSupported(eventName)) Node.EmitError("EventEmitter.UnsupportedEvent", "Event '" + eventName + "' is not a valid eventName at " + Environment.StackTrace);
            if (events == null) events = new List<EventEmitterListener>();
            if (eventName.StartsWith("!")) eventName = eventName.Substring(1);
            EventEmitterListener ecb = new EventEmitterListener();
            ecb.Owner = owner;
            ecb.EventName = eventName;
            ecb.SetCallback(callback);
            ecb.User = user;
            ecb.OnceOnly = true;
            ecb.EventID = AllocateEventID();
            events.Add(ecb);
            return ecb;
        }


        public EventEmitterListener ListenOnce(object owner, string eventName, GCallback callback, object user = null)
        {
            if (!IsEventSupported(eventName)) Node.EmitError("EventEmitter.UnsupportedEvent", "Event '" + eventName + "' is not a valid eventName at " + Environment.StackTrace);
            if (events == null) events = new List<EventEmitterListener>();
            if (eventName.StartsWith("!")) eventName = eventName.Substring(1);
            EventEmitterListener ecb = new EventEmitterListener();
            ecb.Owner = owner;
            ecb.EventName = eventName;
            ecb.SetCallback(callback);
            ecb.User = user;
            ecb.OnceOnly = true;
            ecb.EventID = AllocateEventID();
            events.Add(ecb);
            return ecb;
        }

        public bool HasListenerForEvent(string eventName)
        {
            if (events == null) return false;
            eventName = eventName.ToLower();
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].EventName == eventName) return true;
            }
            return false;
        }

        /// <summary>
        /// Removes every listener whose Target is owner and whose lowercased name matches, stepping
        /// i back after each RemoveAt so the shifted next entry is not skipped. A null name removes
        /// all of owner's listeners; the return value is the number removed.
        /// </summary>
        public int RemoveListener(object owner, string eventName)
        {
            if (events == null) return 0;
            if (eventName == null)
            {
                return RemoveListener(owner);
            }
            EventEmitterListener listener;
            int count = 0;
            eventName = eventName.ToLower();
            for (int i = 0; i < events.Count; i++)
            {
                listener = events[i];
                if (listener.Target == owner && listener.EventName == eventName)
                {
                    events.RemoveAt(i); i--; count++;
                }
            }
            return count;
        }

        public int RemoveListener(object owner)
        {
            if (events == null) return 0;
            int count = 0;
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].Target == owner)
                {
                    events.RemoveAt(i); i--; count++;
                }
            }
            return count;
        }

        /// <summary>
        /// With no name, clears every listener; otherwise removes by lowercased name. Returns the
        /// count removed.
        /// </summary>
        public int RemoveAllListeners(string eventName = null)
        {
            int count = 0;
            if (events == null) return 0;
            if (eventName == null)
            {
                count = events.Count;
                events.Clear();
                return count;
            }
            eventName = eventName.ToLower();
            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].EventName == eventName)
                {
                    events.RemoveAt(i); i--; count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Listeners on "error" get the first chance; if none sets Handled, the error goes on to
        /// Node.EmitError, so an emitter with no error listener always forwards it.
        /// </summary>
        public void EmitError(ErrorArgs a)
        {
            Emit("error", a);
            if (a.Handled == false)
            {
                Node.EmitError(a);
            }
        }

        /// <summary>
        /// Returns true if at least one listener ran. The ID taken at the start is higher than
        /// every existing listener's, so listeners added by a callback during this call wait for
        /// the next Emit.
        /// </summary>
        public bool Emit(string eventName, GCallbackArgs e = null)
        {
            if (!IsEventSupported(eventName))
            {
                Node.EmitError("EventEmitter.UnsupportedEvent", "Event '" + eventName + "' is not a valid eventName.");
            }
            if (events == null) return false;
            if (eventName.StartsWith("!")) eventName = eventName.Substring(1);
            eventName = eventName.ToLower();
            // One args object is shared by all listeners of this emit; only User is replaced
            // before each call.
            if (e == null) e = new GCallbackArgs();
            EventEmitterListener ecb;
            bool result = false;
            long maxEventID = AllocateEventID();
            for (int i = 0; i < events.Count; i++)
            {
                ecb = events[i];
                if (ecb.EventID < maxEventID && ecb.EventName == eventName)
                {
                    long objid = Node.GetObjectID();
                    result = true;
                    e.User = ecb.User;
                    DateTime start = DateTime.Now; long ticks = start.Ticks;
                    ecb.Invoke(e);
                    // When Node.MaxCallbackMS is non-zero, a callback that runs longer is reported
                    // unless it ran on a background thread. For UI-thread listeners this measures
                    // only the posting.
                    if (Node.MaxCallbackMS != 0)
                    {
                        ticks = DateTime.Now.Ticks - ticks;
                        int ms = Node.TicksToMs(ticks);
                        if (ms > Node.MaxCallbackMS)
                        {
                                // Anything on a background thread can run whatever long it wants
                        if (!Node.IsBackgroundThread())
                            {
                                // The static flag is cleared while reporting, so if the report
                                // itself leads to a slow callback, no nested report is raised.
                                if (emitErrSlow)
                                {
                                    emitErrSlow = false;
                                    Node.EmitError("EventEmitter.errSlowEvent", "Event callback for '" + eventName + "' has run for " + ms.ToString() + "ms. The maximum run time is " + Node.MaxCallbackMS.ToString() + " Invoked at " + Node.GetLocalLogTimeStamp(start) + " local. Callback was " + ecb.GetDebugString() + ". Crumbs:\r\n" + Node.GetCrumbs());
                                    emitErrSlow = true;
                                }
                            }
                        }
                    }
                    // The callback may have changed the list, so the listener is removed at i only
                    // if it is still there; otherwise it is searched for.
                    if (ecb.OnceOnly)
                    {
                        if (i < events.Count && events[i] == ecb)
                        {
                            events.RemoveAt(i);
                        }
                        else
                        {
                            events.Remove(ecb);
                        }
                    }
                    // The list stays ordered by EventID, so i is reset to just before the first
                    // listener added after this one, wherever the callback's changes moved it.
                    int next = 0;
                    while (next < events.Count && events[next].EventID <= ecb.EventID) next++;
                    // E.g. listeners 0, 1, 2, where listener 1 runs and removes listener 0: the
                    // list becomes 1, 2, next stops at index 1, i becomes 0, and the loop's
                    // increment moves on to listener 2.
                    i = next - 1;
                }
            }
            return result;
        }

        /// <summary>
        /// Defers the emit to Node.NextTick. The same args object is used when it fires, so changes
        /// made to it before then are seen by listeners.
        /// </summary>
        public void EmitNextTick(string eventName, GCallbackArgs e = null)
        {
            if (!IsEventSupported(eventName)) Node.EmitError("EventEmitter.UnsupportedEvent", "Event '" + eventName + "' is not a valid eventName.");
            Node.NextTick((unused) =>
            {
                Emit(eventName,e);
            }, null);
        }

        /// <summary>
        /// Next ID to hand out; both Listen and Emit consume one.
        /// </summary>
        private long eventID;
        /// <summary>
        /// Created on the first Listen; null means no listener was ever added.
        /// </summary>
        private List<EventEmitterListener> events;
        /// <summary>
        /// Static, so it is shared by all emitters and only one slow-callback report is in progress
        /// at a time.
        /// </summary>
        static bool emitErrSlow = true;
    }

}
