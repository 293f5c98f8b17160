using System.Collections.Generic;
using NodeNet;
using Xunit;
using Assert = Xunit.Assert;

public class NodeNetLoopTests
{
    [Fact]
    public void TimersAndPromisesRunOnTheLoop()
    {
        var seen = new List<string>();
        Loop.Run(() =>
        {
            int ticks = 0;
            long cleared = Node.SetTimeout(20, () => seen.Add("cleared timeout ran"));
            Node.ClearTimeout(cleared);
            long interval = 0;
            interval = Node.SetInterval(10, () => { if (++ticks == 3) { Node.ClearTimeout(interval); seen.Add("interval x3"); } });

            var p = new Promise();
            p.ThenOnBackground(q => { Assert.False(Node.IsEventThread()); return 20; })
             .Then(q => (int)q.Result + 1)
             .ThenOnEvent(q => { Assert.True(Node.IsEventThread()); seen.Add("chain " + q.Result); return null; });
            Node.SetTimeout(5, () => p.Resolve());

            Node.SetTimeout(150, () => { seen.Add("timeout"); Node.Exit(0); });
        });
        Assert.Equal(new[] { "chain 21", "interval x3", "timeout" }, seen);
    }

    [Fact]
    public void AListenerAfterOneThatAOnceOnlyHandlerRemovedStillFires()
    {
        var seen = new List<string>();
        Loop.Run(() =>
        {
            var emitter = new EventEmitter();
            var owner = new object();
            emitter.Listen(owner, "ping", () => seen.Add("a"));
            emitter.ListenOnce(this, "ping", () => { seen.Add("b"); emitter.RemoveListener(owner); });
            emitter.Listen(this, "ping", () => seen.Add("c"));
            emitter.Emit("ping");
            Node.Exit(0);
        });
        Assert.Equal(new[] { "a", "b", "c" }, seen);
    }
}
