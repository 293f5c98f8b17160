namespace NodeNet
{
    /// <summary>
    /// Count is how many units this request reserves once it is granted.
    /// </summary>
    public class ResourceRequest
    {
        public Promise Promise;
        public int Count;
    }

    /// <summary>
    /// A queue of resource requests
    /// </summary>
    public class ResourceRequestList : System.Collections.Generic.Queue<ResourceRequest>
    {

       /// <summary>
       /// Zero means no limit.
       /// </summary>
       public int Max;

        public int CurrentOpen;

        public ResourceRequestList()
        {
            Max = 0;
            CurrentOpen = 0;
        }

        /// <summary>
        /// Request resource(s).  A promise is returned that's resolved when
        /// the resources are available
        /// </summary>
        public Promise Request(int count = 1)
        {
            // Requests are granted in arrival order: when anything is queued, a new request waits
            // even if it would fit.
            lock (this)
            {
                // Create promise to resolve when resource is available
                Promise p = new Promise();

                // No requests in queue
                if (Count == 0)
                {
                    // See if we're within limits
                    if (CurrentOpen + count <= Max || Max == 0)
                    {
                        // Enough resources available - resolve
                        CurrentOpen += count;
                        p.ResolveObject(null);
                        return p;
                    }
                    // Else fall thru to enqueue request
                }

                // Enqueue request
                ResourceRequest rr = new ResourceRequest();
                rr.Promise = p;
                rr.Count = count;
                Enqueue(rr);
                return rr.Promise;
            }
        }

        public void Release(int count = 1)
        {
            if (count == 0)
                return;

            ResourceRequest request = null;
            lock (this)
            {
                // Release resource(s)
                CurrentOpen -= count;

                // Resolve pending request if any
                if (Count == 0)
                    return;

                // Exceeded limits?
                if (CurrentOpen + Peek().Count > Max)
                    return;

                // Resolve promise
                request = Dequeue();

                // Reserve resource(s)
                CurrentOpen += request.Count;
            }
            // Resolve promise outside of lock
            request.Promise.ResolveObject(null);
        }
    }
}
