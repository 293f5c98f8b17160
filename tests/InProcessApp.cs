using System;
using NodeNet;
using PriviTro;

/// <summary>
/// Runs a body with the program's App set up in this process as Main sets it up: a config made
/// of the given ini text, its [server] home as the home folder, and a server (not started) whose
/// IsTesting follows [server] testing. The App state of before is put back afterwards.
/// </summary>
static class InProcessApp
{
    public static void Run(string ini, System.Action body)
    {
        IniFile config = App.Config;
        string home = App.HomeFolder;
        Server server = App._Server;
        EventEmitter events = App.Events;
        DependencyController dependencies = App.Dependencies;
        try
        {
            App.Config = new IniFile();
            App.Config.Load(ini.Split('\n'));
            App.HomeFolder = App.Config.GetValue("server", "home", home);
            App.Events = new EventEmitter();
            App.Dependencies = new DependencyController();
            App._Server = new Server();
            App._Server.IsTesting = App.Config.GetValue("server", "testing", "N") == "Y";
            body();
        }
        finally
        {
            App.Config = config;
            App.HomeFolder = home;
            App._Server = server;
            App.Events = events;
            App.Dependencies = dependencies;
        }
    }

    /// <summary>On the event loop: checks the condition every 50 ms and calls then once it holds.</summary>
    public static void WaitFor(Func<bool> condition, GCallbackNoArgs then)
    {
        long timer = 0;
        timer = Node.SetInterval(50, () =>
        {
            if (!condition())
                return;
            Node.ClearTimeout(timer);
            then();
        });
    }
}

/// <summary>
/// A local HTTP server at an address the program is pointed at by a setting (error reports,
/// certificate downloads): each request's path and body go to the handler, which gives the
/// status and the body of the answer.
/// </summary>
class HttpSink : IDisposable
{
    public readonly int Port = StartedProgram.FreePort();
    readonly System.Net.HttpListener listener = new System.Net.HttpListener();

    public HttpSink(Func<string, string, (int, byte[])> handle)
    {
        listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
        listener.Start();
        new System.Threading.Thread(() =>
        {
            while (listener.IsListening)
            {
                System.Net.HttpListenerContext c;
                try
                {
                    c = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body = new System.IO.StreamReader(c.Request.InputStream).ReadToEnd();
                var (status, reply) = handle(c.Request.Url.AbsolutePath, body);
                c.Response.StatusCode = status;
                c.Response.ContentLength64 = reply.Length;
                c.Response.OutputStream.Write(reply, 0, reply.Length);
                c.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        listener.Close();
    }
}
