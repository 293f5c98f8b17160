// Stand-in for the Dokan driver (the dokan2 library and its kernel driver, which mount the
// drive's Mirror as a drive letter on Windows). Linux has neither, and under Mono
// `new DokanNet.Dokan()` ends the process, so this plain host plays the driver's part: it starts
// the device in its own process through the program's own start code (as PriviTro's Program.Main
// does, without the tray), creates the drive's real Mirror once signed in, as DokanModule's mount
// does, and calls Mirror's IDokanOperations as the driver would (Driver.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using DokanNetMirror;
using NodeNet;
using PriviTro;

namespace DokanHost
{
    /// <summary>
    /// DokanHost.exe --config=FILE [VERB ...]. The config is the device's (see PriviTro). Each VERB
    /// is one argument, or without any, one line of standard input: "list PATH", "read PATH
    /// [LOCALFILE]", "write PATH LOCALFILE", "mkdir PATH", "rmdir PATH", "rename PATH NEWPATH",
    /// "delete PATH". PATH is a drive path: \ is the root (the user's devices), then
    /// \DEVICE\share\folder\file. Each verb prints its lines and then "OK" or "ERR status".
    /// Exits with 0 when every verb succeeded, 2 when one failed, 1 when the device did not sign in.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            try
            {
                // PriviTro's Program.Main, without the tray.
                PriviTro.Program.InitApp(args);
                PriviTro.Program.CreateServer();

                // Mounted once signed in, on the event thread, as DokanModule mounts.
                Mirror mirror = null;
                ManualResetEvent signedIn = new ManualResetEvent(false);
                App.Events.ListenOnce(signedIn, "login.completed", delegate ()
                {
                    mirror = new Mirror();
                    signedIn.Set();
                });
                if (App.Server.Start(App.Args) != 0)
                    return 1;
                if (!signedIn.WaitOne(60000))
                {
                    Console.WriteLine("ERR the device did not sign in");
                    Environment.Exit(1);
                    return 1;
                }

                Driver driver = new Driver(mirror);
                driver.Mount();
                List<string> verbs = new List<string>();
                foreach (string arg in args)
                {
                    if (!arg.StartsWith("--"))
                        verbs.Add(arg);
                }
                bool ok = true;
                if (verbs.Count > 0)
                {
                    foreach (string verb in verbs)
                        ok &= driver.Run(verb);
                }
                else
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        if (line.Trim() != "")
                            ok &= driver.Run(line);
                    }
                }
                driver.Unmount();
                App.SaveConfig();
                Console.Out.Flush();
                // The event loop runs on its own thread and would keep the process alive.
                Environment.Exit(ok ? 0 : 2);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                return 1;
            }
        }
    }
}
