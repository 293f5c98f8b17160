using System;
using NodeNet;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a test body on NodeNet's event loop. The body ends the loop with Node.Exit(0); an error
/// raised through Node (an exception in a callback) or the time limit ends it with a failure.
/// </summary>
static class Loop
{
    static Exception error;

    static Loop()
    {
        Node.EnableWatcher = false;
        // The first run of a path is JIT-compiled by Mono inside its callback, which can pass the
        // 1 s slow-callback limit on a busy machine; the tests check results, not timing.
        Node.MaxCallbackMS = 0;
        Node.InitWinForms();
        Node.Events.Listen(typeof(Loop), "error", (object o) =>
        {
            ErrorArgs e = (ErrorArgs)o;
            e.Handled = true;
            if (error == null)
                error = e.Exception ?? new Exception(e.Code + " " + e.Message);
            Node.Exit(1);
        });
    }

    public static void Run(GCallbackNoArgs main, int timeoutMs = 10000)
    {
        error = null;
        long timer = 0;
        int code;
        try
        {
            code = Node.Start((o) =>
            {
                timer = Node.SetTimeout(timeoutMs, () => { timer = 0; error = error ?? new TimeoutException(); Node.Exit(2); });
                main();
            });
        }
        finally
        {
            Node.IsRunning = false;
            if (timer != 0)
                Node.ClearTimeout(timer);
        }
        if (error != null)
            throw new Exception("Failed on the event loop", error);
        Xunit.Assert.Equal(0, code);
    }

    /// <summary>
    /// Ends the loop a moment later, so sockets closed just before are flushed and closed natively.
    /// </summary>
    public static void Done()
    {
        Node.SetTimeout(50, () => Node.Exit(0));
    }

    public static string TempDir()
    {
        string d = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "nodenet-test-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(d);
        return d;
    }
}
