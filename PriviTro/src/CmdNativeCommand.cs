/*
 * Handles a native command sent as JSON, whose request names a command and carries a
 * general-purpose argument p1 and, for one command, a filename. x_Run guards the dispatch so that
 * any thrown exception becomes an errError reply plus a crash log. _run matches the command name
 * and hands off to one handler, each of which ends with a single Finish call. Most handlers
 * delegate to App.Client, App.Native, ConnectionManager or PhotoSyncModule and reply OK with no
 * payload.
 */
using System;

using Newtonsoft.Json;

using NodeNet;

using log4net;

namespace PriviTro
{
    public class CmdNativeCommandRequest
    {
        [JsonProperty("command")]
        public string Command;

        /// <summary>
        /// Its meaning depends on the command: the photo sync reason, the toast text, the path to
        /// reveal, the line to log, or a connection destination.
        /// </summary>
        [JsonProperty("p1")]
        public string P1;

        [JsonProperty("filename")]
        public string FileName;
    }

    /// <summary>
    /// Serialised under the key "type"; the value comes from App.Native.GetConnectionType, which is
    /// "WIFI" unless a platform overrides it.
    /// </summary>
    public class CmdNativeCommand_GetConnectionTypeResponse
    {
        [JsonProperty("type")]
        public string Type;
    }

    /// <summary>
    /// It has no JsonProperty attributes, so Newtonsoft.Json writes the field names exactly as
    /// declared here as the JSON keys.
    /// </summary>
    public class CmdNativeCommand_GetConnectionStatsResponse
    {
        public string address;
        public string tmConnected;
        public int bytesSent;
        public int bytesReceived;
    }

    public class CmdNativeCommand : PriviTroCmd
    {
        protected override void x_Run()
        {
            try
            {
                _run();
            }
            catch (Exception e)
            {
                Error("errError", "An error occurred.");
                Node.Error("CRASH", e.ToString());
            }
        }

        void _run()
        {
            // A null result is answered with errInvalid before any command runs.
            CmdNativeCommandRequest req = Json.TryParse<CmdNativeCommandRequest>(Parameters);
            if (req == null)
            {
                Error("errInvalid", "Invalid parameters.");
                return;
            }

            if (req.Command == "scanqr")
            {
                ScanQR();
                return;
            }

            if (req.Command == "redownloadfileman")
            {
                RedownloadFileMan();
                return;
            }

            if (req.Command == "getconnectiontype")
            {
                GetConnectionType();
                return;
            }

            if (req.Command == "getconnectioninfo")
            {
                GetConnectionInfo();
                return;
            }

            if (req.Command == "getconnectionstats")
            {
                GetConnectionStats(req.P1);
                return;
            }

            if (req.Command == "signout")
            {
                SignOut();
                return;
            }

            if (req.Command == "connect")
            {
                Connect();
                return;
            }

            if (req.Command == "disconnect")
            {
                Disconnect();
                return;
            }

            if (req.Command == "toast")
            {
                Toast(req.P1);
                return;
            }

            if (req.Command == "stats")
            {
                Stats();
                return;
            }

            if (req.Command == "reveal")
            {
                Reveal(req.P1);
                return;
            }

            if (req.Command == "media.removelocal")
            {
                RemoveLocalFile(req.FileName);
                return;
            }

            if (req.Command == "log")
            {
                LogToFile(req.P1);
                return;
            }

            if (req.Command == "openlog")
            {
                App.Client.OpenLog();
                Finish("OK");
                return;
            }

            if (req.Command == "trynext")
            {
                TryNextConnection(req.P1);
                return;
            }

            if (req.Command == "photosync.start")
            {
                PhotoSyncStart(req.P1);
                return;
            }

            if (req.Command == "photosync.pause")
            {
                PhotoSyncPause();
                return;
            }

            if (req.Command == "photosync.stats")
            {
                PhotoSyncStats();
                return;
            }

            // Command names are compared exactly and case-sensitively, so "ScanQR" ends up here
            // and is answered through Finish rather than Error.
            Finish("errInvalid");
        }

        /// <summary>
        /// p1 is mapped case-insensitively onto a try reason. Null or unrecognised text keeps
        /// UserInitiated, which lets PhotoSync ignore the wifi-only and direct-only options.
        /// "optimistic" and "connected" both give Connected; for example, "Connected" lowercases to
        /// "connected".
        /// </summary>
        void PhotoSyncStart(string reason)
        {
            PhotoSyncTryReason t = PhotoSyncTryReason.UserInitiated;
            if (reason != null)
            {
                reason = reason.ToLower();
                if (reason == "optimistic" || reason == "connected")
                    t = PhotoSyncTryReason.Connected;
                else if (reason == "forced" || reason == "userinitiated")
                    t = PhotoSyncTryReason.UserInitiated;
                else if (reason == "newphoto")
                    t = PhotoSyncTryReason.NewPhoto;
                else if (reason == "init")
                    t = PhotoSyncTryReason.Init;
            }

            PhotoSyncModule.Try(t);
            Finish("OK");
        }

        void PhotoSyncPause()
        {
            PhotoSyncModule.Paused = true;
            Finish("OK");
        }

        void PhotoSyncStats()
        {
            PhotoSyncModule.InitMobile();
            Finish("OK");
        }

        void LogToFile(string t)
        {
            Node.Log(t);
            Finish("OK");
        }

        void Reveal(string fileName)
        {
            App.Native.RevealInNativeFileManager(fileName);
            Finish("OK");
        }

        void RedownloadFileMan()
        {
            App.Client.DownloadFileman(true);
            Finish("OK");
        }

        void ScanQR()
        {
            Finish("OK");
        }

        void GetConnectionType()
        {
            CmdNativeCommand_GetConnectionTypeResponse r = new CmdNativeCommand_GetConnectionTypeResponse();
            r.Type = App.Native.GetConnectionType();
            Finish("OK", r);
        }

        /// <summary>
        /// The reply itself carries no connection data; this handler only calls
        /// NotifyConnectionInfo.
        /// </summary>
        void GetConnectionInfo()
        {
            ConnectionManager.NotifyConnectionInfo();
            Finish("OK");
        }

        /// <summary>
        /// Reads p1 as a destination, finds that user's connection to its service, and reports its
        /// start time, byte counts and address. If there is no such connection, the reply is still
        /// OK, with null strings and zero counts.
        /// </summary>
        void GetConnectionStats(string destination)
        {
            CmdNativeCommand_GetConnectionStatsResponse resp = new CmdNativeCommand_GetConnectionStatsResponse();

            Destination d = new Destination(destination);
            UserConnections uc = ConnectionManager.GetUser(d.User);
            Connection conn = uc.FindConnectionToService(d.Service);
            if (conn != null)
            {
                // The zero-padded year, month, day, hour, minute and second are run together, so a
                // connection made at 9:05:07 gives a value ending in "090507".
                resp.tmConnected = string.Format("{0:D4}{1:D2}{2:D2}{3:D2}{4:D2}{5:D2}", conn.ConnectTime.Year, conn.ConnectTime.Month, conn.ConnectTime.Day, conn.ConnectTime.Hour, conn.ConnectTime.Minute, conn.ConnectTime.Second);
                resp.bytesSent = conn.BytesOut;
                resp.bytesReceived = conn.BytesIn;
                if (conn.Url != null)
                {
                    resp.address = conn.Url;
                }
                else
                {
                    resp.address = conn.RemoteIP;
                }
            }
            Finish("OK", resp);
        }

        void Connect()
        {
            App.Client.Connect();
            Finish("OK");
        }

        void Disconnect()
        {
            App.Client.DisconnectByUser();
            Finish("OK");
        }

        void SignOut()
        {
            App.Client.SignOut();
            Finish("OK");
        }

        void Toast(string msg)
        {
            App.Native.Toast(msg);
            Finish("OK");
        }

        /// <summary>
        /// Builds a plain-text report with a "-- user" heading per user and one line per
        /// connection, with the user name removed from its Stats text. Direct connections also add
        /// their log between "++++" lines. The report is sent in the Finish result after "OK " and
        /// is also written to the log.
        /// </summary>
        void Stats()
        {
            string str = "";
            foreach (UserConnections uc in ConnectionManager.Connections)
            {
                str += "-- " + uc.UserName +"\r\n";
                foreach (Connection c in uc.Connections)
                {
                    DirectConnection d = c as DirectConnection;
                    if (d != null)
                    {
                        str += "> Direct " + c.Stats().Replace(uc.UserName, "") +"\r\n";
                        str += "++++\r\n" + d.log + "++++\r\n";
                    }
                    else
                    {
                        str += "> " + c.Stats().Replace(uc.UserName, "") + "\r\n";
                    }
                }
            }
            if (ConnectionManager.Cloud == null)
            {
                str += "Cloud is not connected\r\n";
            }

            Finish("OK " + str);

            Node.Log(str);
        }

        /// <summary>
        /// The item's virtual path is mapped to the local music file name. The client is told of
        /// the deletion only after the OK reply, and a missing file gets errNotFound. A failing
        /// delete throws into x_Run, which replies errError.
        /// </summary>
        void RemoveLocalFile(string itemFileName)
        {
            string fileName = LocalMediaPlayerAddIn.GetLocalMusicFileName(new PriviTroPath(itemFileName));
            if (System.IO.File.Exists(fileName))
            {
                System.IO.File.Delete(fileName);
                Finish("OK");
                App.Native.OnFileDeleted(fileName);
                return;
            }
            Finish("errNotFound");
        }

        void TryNextConnection(string destination)
        {
            ConnectionManager.TryNextConnection(destination);
            Finish("OK");
        }
    }
}
