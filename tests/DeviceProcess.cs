using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A program of the tree (PriviTro.exe, the relay stand-in) started under Mono as a user starts
/// it, with its own config in a temporary folder and a free port; Dispose stops it.
/// </summary>
class StartedProgram : IDisposable
{
    public readonly int Port = FreePort();
    public readonly string Folder = Loop.TempDir();
    Process process;
    readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

    protected void Start(string exeName, string ini, string readyPath)
    {
        string config = Path.Combine(Folder, "config.ini");
        File.WriteAllText(config, ini);
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName);
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --config=\"" + config + "\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = Folder,
        };
        process = Process.Start(psi);
        process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        for (int i = 0; i < 150; i++)
        {
            if (process.HasExited)
                throw new Exception(exeName + " exited with " + process.ExitCode + ":\n" + output);
            try
            {
                if (readyPath != null)
                    Get(readyPath);
                else
                    new TcpClient("127.0.0.1", Port).Close();
                return;
            }
            catch (Exception e) when (e is WebException || e is SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new TimeoutException(exeName + " did not answer on port " + Port);
    }

    static int lastPort;

    /// <summary>
    /// A free port below the ephemeral range, each one once: no outgoing socket (such as the probe
    /// in Start) can take it as its own end and so connect to itself.
    /// </summary>
    public static int FreePort()
    {
        int low = int.Parse(File.ReadAllText("/proc/sys/net/ipv4/ip_local_port_range").Split()[0]);
        Interlocked.CompareExchange(ref lastPort, low / 2 + new Random().Next(low / 4), 0);
        while (true)
        {
            int port = Interlocked.Increment(ref lastPort);
            try
            {
                var l = new TcpListener(IPAddress.Loopback, port);
                l.Start();
                l.Stop();
                return port;
            }
            catch (SocketException)
            {
            }
        }
    }

    public string Get(string path)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        req.Timeout = 5000;
        using (var res = req.GetResponse())
        using (var r = new StreamReader(res.GetResponseStream()))
            return r.ReadToEnd();
    }

    /// <summary>
    /// The exit code once the program has ended by itself (waiting up to 20 s), or null.
    /// </summary>
    public int? WaitForExit()
    {
        return process.WaitForExit(20000) ? process.ExitCode : (int?)null;
    }

    public void Dispose()
    {
        try
        {
            if (!process.HasExited)
                process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
    }
}

/// <summary>
/// A device of alice@example.com with a share "docs"; signed in to the relay when one is given.
/// </summary>
class DeviceProcess : StartedProgram
{
    public readonly string Docs;

    public DeviceProcess(string device, RelayProcess relay = null, string extraIni = "", string ip = "127.0.0.1", string user = "alice@example.com", string password = "secret")
    {
        Docs = Path.Combine(Folder, "docs");
        Directory.CreateDirectory(Docs);
        string ini = "[server]\nhome=" + Folder + "\n[http]\nport=" + Port + "\n[client]\ndevice=" + device
            + "\nuser=" + user + "\npassword=" + password + "\nip=" + ip + "\n";
        if (relay != null)
            ini += "cloud=ws://127.0.0.1:" + relay.Port + "/mydrive/ws\nhttp=http://127.0.0.1:" + relay.Port + "\n";
        Start("PriviTro.exe", ini + "[Folders]\ndocs=" + Docs + "\n" + extraIni, "/mydrive/ver");
    }

    /// <summary>
    /// The device's log so far (written with [server] log=Y).
    /// </summary>
    public string Log
    {
        get
        {
            try
            {
                using (var f = new FileStream(Path.Combine(Folder, "mydrive", "private", "privitro.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var r = new StreamReader(f))
                    return r.ReadToEnd();
            }
            catch (IOException)
            {
                return "";
            }
        }
    }

    /// <summary>
    /// Waits up to 20 s for the condition; false when it never held.
    /// </summary>
    public static bool Until(Func<bool> condition)
    {
        for (int i = 0; i < 100; i++)
        {
            if (condition())
                return true;
            Thread.Sleep(200);
        }
        return false;
    }
}

/// <summary>
/// The relay stand-in with the accounts alice@example.com/secret and bob@example.com/bobpw.
/// </summary>
class RelayProcess : StartedProgram
{
    readonly string ini;

    public RelayProcess()
    {
        string accounts = Path.Combine(Folder, "accounts.txt");
        File.WriteAllText(accounts, "alice@example.com secret\nbob@example.com bobpw\n");
        ini = "[relay]\nport=" + Port + "\naccounts=" + accounts + "\nfiles=" + Path.Combine(Folder, "files") + "\n";
        Start();
    }

    /// <summary>
    /// Starts the relay, again after Dispose, on the same port.
    /// </summary>
    public void Start()
    {
        Start("CloudRelay.exe", ini, null);
    }
}
