using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// A device app (PriviTro.exe) started under Mono as a user starts it, with its own config
/// in a temporary folder and a free HTTP port; Dispose stops it.
/// </summary>
class DeviceProcess : IDisposable
{
    public readonly int Port;
    public readonly string Folder;
    readonly Process process;
    readonly System.Text.StringBuilder output = new System.Text.StringBuilder();

    public DeviceProcess(string device, string extraIni = "")
    {
        Port = FreePort();
        Folder = Loop.TempDir();
        string ini = Path.Combine(Folder, "device.ini");
        File.WriteAllText(ini, "[server]\nhome=" + Folder + "\n[http]\nport=" + Port + "\n[client]\ndevice=" + device
            + "\nuser=alice@example.com\npassword=secret\nip=127.0.0.1\n" + extraIni);
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PriviTro.exe");
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --config=\"" + ini + "\"")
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
        WaitUntilAnswering();
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public string Get(string path)
    {
        using (var wc = new WebClient())
            return wc.DownloadString("http://127.0.0.1:" + Port + path);
    }

    void WaitUntilAnswering()
    {
        for (int i = 0; i < 150; i++)
        {
            if (process.HasExited)
                throw new Exception("PriviTro.exe exited with " + process.ExitCode + ":\n" + output);
            try
            {
                Get("/mydrive/ver");
                return;
            }
            catch (WebException)
            {
                Thread.Sleep(200);
            }
        }
        throw new TimeoutException("PriviTro.exe did not answer on port " + Port);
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
