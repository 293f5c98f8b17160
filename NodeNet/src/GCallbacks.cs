/*
 * Defines the argument base passed to event callbacks, plus a holder that stores either kind of
 * callback with its user object so it can be invoked later, inline or on a background thread.
 */
namespace NodeNet
{
    public class GCallbackArgs
    {
        /// <summary>
        /// EventEmitter.Emit overwrites this with each listener's User before calling that
        /// listener.
        /// </summary>
        public object User;

        public GCallbackArgs()
        {

        }

        public GCallbackArgs(object user)
        {
            User = user;
        }
    }

    public delegate void GCallback(object obj);

    public class CallbackUser
    {
        public object Callback;  // Either GCallbackNoArgs or GCallback
        public object User;     // user object passed to GCallback

        public CallbackUser()
        {
        }

        public CallbackUser(GCallbackNoArgs callback)
        {
            Callback = callback;
        }

        public CallbackUser(GCallback callback, object user = null)
        {
            Callback = callback;
            User = user;
        }

        /// <summary>
        /// Dispatches on the stored delegate's type; any other value, including null, does nothing.
        /// InvokeOnBackgroundThread follows the same rule.
        /// </summary>
        public void Invoke()
        {
            if (Callback is GCallbackNoArgs)
            {
                GCallbackNoArgs c = (GCallbackNoArgs)Callback;
                c();
            }
            else if (Callback is GCallback)
            {
                GCallback c = (GCallback)Callback;
                c(User);
            }
        }

        public void InvokeOnBackgroundThread()
        {
            if (Callback is GCallbackNoArgs)
            {
                GCallbackNoArgs c = (GCallbackNoArgs)Callback;
                Node.OnBackgroundThread(c);
            }
            else if (Callback is GCallback)
            {
                GCallback c = (GCallback)Callback;
                Node.OnBackgroundThread(c, User);
            }
        }

    }

}
