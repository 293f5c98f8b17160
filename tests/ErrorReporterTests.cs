using System;
using System.Collections.Generic;
using System.IO;
using PriviTro;
using Xunit;
using Assert = Xunit.Assert;

public class ErrorReporterTests
{
    [Fact]
    public void AReportedExceptionIsStoredAndPostedAndSentAgainFromTheStore()
    {
        string home = Loop.TempDir();
        string errors = Path.Combine(home, "mydrive", "private", "errors");
        var posted = new List<string>();
        int status = 500;
        using (var sink = new HttpSink((path, body) =>
        {
            lock (posted)
                posted.Add(path + " " + body + " stored:" + Directory.GetFiles(errors, "error *.txt").Length);
            return (status, new byte[0]);
        }))
        {
            InProcessApp.Run("[server]\nhome=" + home + "\nerrorurl=http://127.0.0.1:" + sink.Port + "/mydrive/api/error\n", () =>
            {
                // The report address fails: the event stays stored.
                Loop.Run(() =>
                {
                    App.ReportException(new InvalidOperationException("boom"));
                    InProcessApp.WaitFor(() => posted.Count == 1, Loop.Done);
                });
                Assert.Single(Directory.GetFiles(errors, "error *.txt"));

                // It answers 200 now: the stored event goes out again and leaves the store.
                status = 200;
                Loop.Run(() =>
                {
                    ErrorReporter.SendStoredEvents();
                    InProcessApp.WaitFor(() => Directory.GetFiles(errors, "error *.txt").Length == 0, Loop.Done);
                });
            });
        }
        Assert.Equal(2, posted.Count);
        foreach (string p in posted)
        {
            Assert.StartsWith("/mydrive/api/error {", p);
            Assert.Contains("\"Type\":\"System.InvalidOperationException\",\"Error\":\"boom\"", p);
            Assert.EndsWith(" stored:1", p);
        }
    }
}
