/*
 * Implements chainable promises. A Promise stores a result once resolved and runs the
 * PromiseHandler objects registered through Then and its variants. Each handler calls its callback
 * on a chosen thread and resolves a new derived promise with the callback's return value, first
 * waiting on that value if it is itself a promise. Registration and resolution both lock the
 * promise, so a handler added after resolution runs at once. Values holds extra keyed data.
 * WaitAll and WaitAll2 block the caller until every promise in a list has resolved.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Threading;

namespace NodeNet
{
    public class PromiseHandler
    {
        /// <summary>
        /// PromiseContainer is the observed promise and is passed to cb. Promise is the derived
        /// promise returned by Then and resolved from cb's result.
        /// </summary>
        public Promise PromiseContainer;
        public Promise Promise;
        public PromiseResolvedCallback cb;
        public string ThreadName;
        /// <summary>
        /// 0 runs inline, 1 on a background thread, 2 on the event thread and 3 on the UI thread.
        /// ThreadName, when set, overrides this; any other value means the callback is never
        /// called.
        /// </summary>
        public int resolveOnWhatThread;

        public void Execute()
        {
            if (cb != null)
            {
                // Callback
                if (ThreadName != null)
                    Node.NextTick(ThreadName, invokeResolved);
                else if (resolveOnWhatThread == 0)
                    invokeResolved();
                else if (resolveOnWhatThread == 1)
                    Node.OnBackgroundThread(invokeResolved);
                else if (resolveOnWhatThread == 2)
                    Node.OnEventThread(invokeResolved);
                else if (resolveOnWhatThread == 3)
                    Node.OnUIThread(invokeResolved);
            }
        }
        public string GetDebugString()
        {
            if (cb != null)
            {
                return cb.Method.DeclaringType.Name + "::" + cb.Method.Name;
            }
            return "No callback";
        }
        // Handle an exception that occurred during a callback
        private void HandleException(System.Exception e)
        {
            ErrorArgs err = new ErrorArgs();
            err.Code = "UnhandledException";
            err.Exception = e;
            err.Message = "Exception in " + GetDebugString();
            Node.EmitError(err);
        }

        // Invoked when promise is resolved
        private void invokeResolved()
        {
            object result;
            try
            {
                // If cb throws, the error is reported and the derived promise is never resolved.
                result = cb(PromiseContainer);
            }
            catch (Exception e)
            {
                HandleException(e);
                return;
            }

            // Handle the result if it's a Promise
            if (result is Promise r)
            {
                // A returned promise is flattened: its result, not the promise object, becomes the
                // derived promise's result. A callback returning a promise later resolved with 5
                // resolves the derived promise with 5.
                if (r.IsResolved)
                {
                    // Result is already resolved
                    Promise.ResolveObject(r.Result);
                }
                else
                {
                    // The result is a promise, so wait for it and resolve the handler's promise
                    r.Then((pp)=>{
                        Promise.ResolveObject(pp.Result);
                        return null;

                    });
                }
            }
            else
            {
                Promise.ResolveObject(result);
            }
        }
    }

    /// <summary>
    /// Promise
    /// </summary>
    public class Promise
    {
        public bool IsResolved;
        public object Result;
        /// <summary>
        /// Keyed data attached to the promise, separate from Result.
        /// </summary>
        KeyValueList Values;
        /// <summary>
        /// Created on the first AddHandler; null means no handlers have been added.
        /// </summary>
        System.Collections.Generic.List<PromiseHandler> handlers;

        public Promise()
        {
            IsResolved = false;
            Result = null;
            Values = new KeyValueList();
        }

        /// <summary>
        /// OnResolved
        /// </summary>
        void OnResolved()
        {
            // Runs with the promise's lock held, from a Resolve method, so inline handlers run
            // under that lock too.
            if (handlers == null)
                return;
            foreach (PromiseHandler ph in handlers)
            {
                ph.Execute();
            }
        }

        /// <summary>
        /// AddHandler
        /// </summary>
        PromiseHandler AddHandler(PromiseResolvedCallback cb, int resolveOnWhatThread)
        {
            PromiseHandler handler = new PromiseHandler();
            handler.PromiseContainer = this;
            handler.Promise = new Promise();
            handler.cb = cb;
            handler.resolveOnWhatThread = resolveOnWhatThread;
            if (handlers == null)
                handlers = new System.Collections.Generic.List<PromiseHandler>();
            handlers.Add(handler);
            return handler;
        }

        /// <summary>
        /// Then
        /// </summary>
        public Promise Then(PromiseResolvedCallback cb)
        {
            PromiseHandler handler;
            // Adding the handler and checking IsResolved under one lock keeps a resolve on another
            // thread from slipping between them, so the handler is not missed.
            lock (this)
            {
                handler = AddHandler(cb, 0);
                if (IsResolved)
                {
                    handler.Execute();
                }
            }
            return handler.Promise;
        }

        public Promise ThenOnBackground(PromiseResolvedCallback cb)
        {
            PromiseHandler handler;
            lock (this)
            {
                handler = AddHandler(cb, 1);
                if (IsResolved)
                {
                    handler.Execute();
                }
            }
            return handler.Promise;
        }

        public Promise ThenOnEvent(PromiseResolvedCallback cb)
        {
            PromiseHandler handler;
            lock (this)
            {
                handler = AddHandler(cb, 2);
                if (IsResolved)
                {
                    handler.Execute();
                }
            }
            return handler.Promise;
        }

        public Promise ThenOnUI(PromiseResolvedCallback cb)
        {
            PromiseHandler handler;
            lock (this)
            {
                handler = AddHandler(cb, 3);
                if (IsResolved)
                {
                    handler.Execute();
                }
            }
            return handler.Promise;
        }

        /// <summary>
        /// Uses 0 but sets ThreadName, which Execute checks first, so the callback goes through
        /// Node.NextTick on the named thread.
        /// </summary>
        public Promise ThenOn(string threadName, PromiseResolvedCallback cb)
        {
            PromiseHandler handler;
            lock (this)
            {
                handler = AddHandler(cb, 0);
                handler.ThreadName = threadName;
                if (IsResolved)
                {
                    handler.Execute();
                }
            }
            return handler.Promise;
        }

        public Promise ResolveString(string result)
        {
            lock (this)
            {
                Result = result;
                IsResolved = true;
                OnResolved();
            }
            return this;
        }

        /// <summary>
        /// Every call stores Result and runs all registered handlers, so calling it again runs them
        /// again with the new result.
        /// </summary>
        public Promise ResolveObject(Object result)
        {
            lock (this)
            {
                Result = result;
                IsResolved = true;
                OnResolved();
            }
            return this;
        }

        public Promise Resolve()
        {
            return ResolveObject(null);
        }

        public Promise SetStringValue(string key, string value)
        {
            Values.Set(key, value);
            return this;
        }

        public string GetStringValue(string key, string defaultValue = "")
        {
            return Values.GetString(key, defaultValue);
        }

        public Promise SetObjectValue(string key, Object value)
        {
            Values.Set(key, value);
            return this;
        }

        public Object GetObjectValue(string key)
        {
            return Values.Get(key);
        }

        public static void WaitAll(System.Collections.Generic.List<Promise> promises)
        {
            int nWaiting = promises.Count;
            if (nWaiting == 0)
                return;

            // The list object serves as the monitor. Monitor.Wait below releases it so the
            // background handlers can take it.
            Monitor.Enter(promises);

            foreach (Promise p in promises)
            {
                // nWaiting is shared by all these lambdas and changed only under the list's lock.
                // The last handler to finish pulses the waiting caller.
                p.ThenOnBackground((pp) =>{
                    lock (promises)
                    {
                        // Now waiting for one less promise
                        nWaiting--;
                        if (nWaiting == 0)
                        {
                            // All promises finished - wake up
                            Monitor.Enter(promises);
                            Monitor.Pulse(promises);
                            Monitor.Exit(promises);
                        }
                    }
                    return null;
                });
            }

            Monitor.Wait(promises);
            Monitor.Exit(promises);
        }

        public static void WaitAll2(System.Collections.Generic.List<Promise> promises)
        {
            int nWaiting = promises.Count;
            if (nWaiting == 0)
                return;
            // A ManualResetEvent stays set once set, so WaitOne returns even if the last handler
            // ran before the wait began.
            System.Threading.ManualResetEvent mre = new ManualResetEvent(false);



            foreach (Promise p in promises)
            {
                p.ThenOnBackground((pp) =>
                {
                    lock (promises)
                    {
                        nWaiting--;
                        if (nWaiting == 0)
                            mre.Set();
                    }
                    return null;
                });
            }

            mre.WaitOne();
        }
    }
}
