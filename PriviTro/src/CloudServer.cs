/*
 * Holds one cloud server's addresses and a single logged-in Connection to it, plus a list that
 * finds or creates servers by host name or WebSocket URL. Connect queues callbacks while one
 * connection attempt runs. con_onConnection reacts to socket status changes, and on a good socket
 * loginToCloud logs in over a fresh channel. Only a successful login sets con, after which
 * callConnectCallbacks hands con, or null on failure, to each waiting callback. GetChannel reuses
 * con or connects first.
 */
using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro {
  public class CloudServer {
    public string UpperName;
    string _Http;
    string _Https;
    string _wss;
    /// <summary>
    /// Without a logged-in connection the status is NotConnected.
    /// </summary>
    public ConnectionStatus Status {
      get {
        if (con==null) return ConnectionStatus.NotConnected;
        return con.Status;
      }
    }
    public string Http {
      get {
        return _Http;
      }
      set {
        _Http = value;
        if (_Http!=null) {
          App.AssertIsMydriveHttp(value);
        }
      }
    }
    public string Https {
      get {
        return _Https;
      }
      set {
        _Https = value;
        if (_Https!=null) {
          App.AssertIsMydriveHttps(value);
        }
      }
    }
    public string WebSocketUrl {
      get {
        return _wss;
      }
      set {
        _wss = value;
        Assert.IsNotNull(value);
        if (_wss!=null) {
          App.AssertIsMydriveWebSocketUrl(value);
        }
      }
    }
    /// <summary>
    /// Set only after a successful login and cleared on disconnect.
    /// </summary>
    public Connection con;
    /// <summary>
    /// Non-null while a connect attempt is running, so later callers join that attempt instead of
    /// opening another socket.
    /// </summary>
    public List<GetCloudServerCallback> onConnect;

    public void Connect(GetCloudServerCallback cb) {
      if (con != null) {
        cb(con);
        return;
      }
      if (onConnect != null) {
        onConnect.Add(cb);
        return;
      }
      onConnect = new System.Collections.Generic.List<GetCloudServerCallback>();
      onConnect.Add(cb);
      var c = new Connection(App.DeviceName, true);
      c.RemoteDevice.Destination = new Destination("", "CLOUD");
      c.Listen(this, "connection", con_onConnection, null);
      c.ConnectToCloud(WebSocketUrl, 0);
    }
    public CloudServer() {
    }

    public void GetChannelFromTo(Destination fromDestination, Destination toDestination, Connection_OnGetChannel cb, int hopCount, int networkID) {
      GetChannelRequest req = new GetChannelRequest();
      req.FromDestination = fromDestination;
      req.ToDestination = toDestination;
      req.cb = cb;
      req.HopCount = hopCount;
      req.NetworkID = networkID;
      GetChannel(req);
    }
    public void GetChannel(GetChannelRequest req) {
      Node.Log("CloudServer.GetChannel(" + req.FromDestination + "), toDestination=" + req.ToDestination + ", WebSocketUrl=" + WebSocketUrl);
      if (con != null) {
        con.GetChannel(req);
        return;
      }
      // If connecting fails, the request resolves with empty ConnectionNewChannelArgs so that its
      // callback still runs.
      Connect(delegate (ApiConnection connection) {
        Connection c = (Connection)connection;
        if (c == null) {
          Node.Log("GetChannel - con=null");
          req.Resolve(new ConnectionNewChannelArgs());
        } else {
          Node.Log("GetChannel - con.PrivateGetChannel");
          c.GetChannel(req);
        }
      });
    }

    void con_onConnection(object a) {
      ConnectionConnectArgs args = (ConnectionConnectArgs)a;
      Node.Log("Connection status changed to " + args.Connection.Status);

      if (args.Connection.Status == ConnectionStatus.SocketConnected) {
        if (args.ErrNo == 0) {
          Connection connection = (Connection)args.Connection;
          connection.SetStatus(ConnectionStatus.Authenticating, 0);

          connection.GetChannelTo(new Destination(), delegate (ConnectionNewChannelArgs che) {
            // loginAttempts is reset for each new socket, which gives every connection one retry.
            loginAttempts = 0;
            loginToCloud(che.Channel);

          });
        } else {
          // A socket error still runs the waiting callbacks, passing whatever con holds.
          callConnectCallbacks();
        }

      } else if (args.Connection.IsDisconnected) {
        // On disconnect the listener is removed and the waiting callbacks get null.
        if (con!=null) {
          Node.Log("RemoveListeners");
          con.RemoveListener(this);
          con = null;
        }
        callConnectCallbacks();
      }

    }
    int loginAttempts;
    /// <summary>
    /// Waits for one reply to the login command. A reply starting with "OK" marks the connection
    /// Connected, closes the login channel and runs the callbacks. The first other reply retries on
    /// the same channel after 1000 ms, and a second one disconnects. Credentials come from the
    /// "cloudserver" section of App.Config, with defaults.
    /// </summary>
    void loginToCloud(ApiChannel ch) {
      ch.OnNextInput(delegate (ConnectionInputArgs b) {
        if (b.Text.StartsWith("OK")) {
          con = (Connection)ch.Connection;
          con.SetStatus(ConnectionStatus.Connected, 0);
          b.Channel.Close();
          callConnectCallbacks();


        } else {
          if (loginAttempts == 0) {
            loginAttempts++;
            Node.SetTimeout(1000, delegate () {
              loginToCloud(ch);
            });
          } else {
            ch.Connection.Disconnect();
            con = null;
            callConnectCallbacks();
          }
        }
      });
      var login = new Dictionary<string, string>();
      login["username"] = App.Config.GetValue("cloudserver", "user", "cloud@service.example");
      login["password"] = App.Config.GetValue("cloudserver", "password", "password");
      login["machineName"] = "cloud";
      ch.Execute("login", login);
    }
    void callConnectCallbacks() {
      // The list is taken and cleared before the loop, so a callback that calls Connect starts a
      // fresh attempt instead of adding to the list being walked.
      List<GetCloudServerCallback> list = onConnect;
      onConnect = null;
      if (list == null) return;
      foreach (GetCloudServerCallback cb in list) {
        cb(con);
      }
    }
  }






  public class CloudServerList: System.Collections.Generic.List<CloudServer> {
    public CloudServer Add(string name) {
      CloudServer server = new CloudServer();
      server.Http = name;
      server.Https = name + ":443";
      server.UpperName = name.ToUpper();
      server.WebSocketUrl = "wss://" + name + "/mydrive/ws";
      Add(server);
      return server;
    }

    /// <summary>
    /// Matching ignores case because both sides are upper-cased.
    /// </summary>
    public CloudServer FindServerByName(string name) {
      name = name.ToUpper();
      foreach (CloudServer server in this) {
        if (server.UpperName == name) return server;
      }
      return null;
    }
    /// <summary>
    /// Adds a server for an unknown name, so the result is never null.
    /// </summary>
    public CloudServer GetServerByName(string name) {
      CloudServer server = FindServerByName(name);
      if (server == null) server = Add(name);
      return server;
    }
    /// <summary>
    /// Needs an exact, case-sensitive match on the URL.
    /// </summary>
    public CloudServer FindServerByWebSocketUrl(string url) {
      foreach (CloudServer server in this) {
        if (server.WebSocketUrl == url) return server;
      }
      return null;
    }
    /// <summary>
    /// Returns null when no server has this URL, and nothing is added.
    /// </summary>
    public CloudServer GetServerByWebSocketUrl(string url) {
      App.AssertIsMydriveWebSocketUrl(url);
      CloudServer server = FindServerByWebSocketUrl(url);
      if (server != null) return server;
      return server;
    }

    /// <summary>
    /// An unknown URL calls cb with null straight away.
    /// </summary>
    public void Connect(string url, GetCloudServerCallback cb) {
      CloudServer server = GetServerByWebSocketUrl(url);
      if (server==null) {
        cb(null);
        return;
      }
      server.Connect(cb);
    }
    public void Connect(CloudServer server, GetCloudServerCallback cb) {
      if (server == null) {
        cb(null);
        return;
      }
      server.Connect(cb);
    }
  }
}
