/*
 * Keeps one text file from the cloud drive in memory and moves it over API channels from
 * ConnectionManager. Load sends a list command and copies the reply body into Content, and Lock is
 * a Load that also asks the server for a lock. Save uploads Content with a put command once every
 * Lock has been matched. Loads and saves share the channel field ch, and a load may not start
 * while a save promise exists.
 */
using System;
using NodeNet;

namespace PriviTro {
  public class CloudFile: EventEmitter {
    public string FileName;
    public string Content;
    public bool Locked;
    Promise pLoad;
    Promise pSave;
    protected Promise PendingSave { get { return pSave; } }

    public CloudFile() {
    }
    public CloudFile(string fileName) {
      FileName = fileName;
    }

    /// <summary>
    /// A second call while a load is pending gets the same promise, so the callers share one
    /// request.
    /// </summary>
    public Promise Load() {
      Node.Log("CloudFile.Load " + FileName + " " + Environment.StackTrace);
      Assert.IsNull(pSave, "Can't call Load when Save is pending");
      if (pLoad != null) return pLoad;
      // Kept apart from pLoad, which is cleared when the channel fails before GetChannelTo returns.
      Promise p = pLoad = new Promise();
      pLoad.SetObjectValue("file", this);
      ConnectionManager.GetChannelTo(new MyDrivePath(FileName), onGotChannel, 1);
      return p;
    }
    /// <summary>
    /// A null channel means there is no connection, and the load fails with "errOffline". For
    /// FileName "a.json" with Locked false, the command is list
    /// {'name':'a.json','content':true,'textmode':true,'locked':false}.
    /// </summary>
    void onGotChannel(ConnectionNewChannelArgs e) {
      ApiChannel channel = e.Channel;
      if (channel == null) {
        Promise p = pLoad;
        pLoad = null;
        p.ResolveString("errOffline");
        return;
      }
      ch = channel;
      channel.Mode = ChannelMode.Text;
      channel.OnInput(onInput_Load, 0);
      string s = "list {'name':'" + FileName + "','content':true,'textmode':true";
      if (Locked) s += ",'lock':'lock'";
      else s += ",'locked':false";
      s += "}";
      channel.Execute(s);
    }
    /// <summary>
    /// Only a close or a text reply is handled, and the channel is released before the reply is
    /// parsed. A reply starting with "OK file{" puts everything after its first newline into
    /// Content and reports "OK". Any other text becomes the result as it is.
    /// </summary>
    private void onInput_Load(ConnectionInputArgs e) {
      if (e.IsClosed) {
        ch = null;
        loadCompleted("err");
        return;
      }
      if (e.IsText) {
        string r = e.Text;
        ch.Release();
        ch = null;
        if (r == null) {
          loadCompleted("err");
        } else {
          // OK file{'size':123}\n<json here>
          if (r.StartsWith("OK file{")) {
            Content = r.Substring(r.IndexOf("\n") + 1);
            loadCompleted("OK");
          } else {
            loadCompleted(r);
          }
        }
      }
    }
    /// <summary>
    /// pLoad is cleared before onLoaded and the resolve, so both of them may start a new Load or a
    /// save without tripping the pending-load asserts.
    /// </summary>
    void loadCompleted(string result) {
      Promise p = pLoad;
      pLoad = null;
      onLoaded(result);
      p.ResolveString(result);
    }
    protected virtual void onLoaded(string result) {
      // Optional override
    }
    /// <summary>
    /// Lock calls nest: nLock counts them, and each one goes through Load with the lock flag set.
    /// </summary>
    public Promise Lock() {
      nLock++;
      Locked = true;
      return Load();
    }
    /// <summary>
    /// The last Unlock runs a save that Save had held back.
    /// </summary>
    public void Unlock() {
      if (!Locked) return;
      nLock--;
      if (nLock != 0) return;
      Locked = false;
      if (pSave != null) doSave();
    }
    int nLock;

    protected virtual int onBeforeSave() {
      // Optional override
      return 0;
    }
    /// <summary>
    /// Save also gives back one lock. Example: after two Lock calls nLock is 2. The first Save
    /// leaves it at 1 and only returns pSave. The second brings it to 0, starts the upload and
    /// returns the same promise.
    /// </summary>
    public Promise Save() {
      Node.Log("Saving " + FileName + " Locked=" + Locked + ", nLock=" + nLock + " " + Environment.StackTrace);
      Assert.AreEqual(true, Locked);

      if (pSave == null) {
        pSave = new Promise();
        pSave.SetObjectValue("file", this);
      }

      if (!Locked) {
        doSave();
      } else {
        nLock--;
        if (nLock == 0) doSave();
      }
      return pSave;
    }

    private void doSave() {
      Node.Log("CloudFile.doSave " + FileName + " " + Environment.StackTrace);
      Assert.IsNull(pLoad);
      // A nonzero result from onBeforeSave cancels the upload and drops pSave.
      if (onBeforeSave() != 0) {
        pSave = null;
        return;
      }
      // Disconnect is held off for FileName until saveCompleted or the offline branch allows it
      // again.
      App.Client.PreventDisconnect(FileName);
      ConnectionManager.GetChannelTo(new MyDrivePath(FileName), onGotChannel_Save, 1);
    }

    void onGotChannel_Save(ConnectionNewChannelArgs e) {
      ApiChannel channel = e.Channel;
      if (channel == null) {
        pSave.ResolveString("errOffline");
        pSave = null;
        App.Client.AllowDisconnect(FileName);
        return;
      }

      ch = channel;
      putid = App.GenerateRandomString();
      CmdPutRequest req = new CmdPutRequest();
      req.name = FileName;
      req.id = putid;
      channel.Execute("put", req);
      channel.OnInput(onInput_Save, 0);
      Node.Log("onGotChannel_Save " + FileName + ", " + putid);
      Assert.AreEqual(0, (decimal)timerID, "timerID is not 0");
      // The put must finish within 5 seconds. Otherwise onTimeout fails the save.
      timerID = Node.SetTimeout(5000, onTimeout);
      Node.Log("SetTimeout " + FileName + ", " + putid + ", timerID=" + timerID);
    }
    void saveCompleted(string result) {
      Node.Log(">> saveCompleted " + putid + " " + result + ", timerID=" + timerID);
      ch = null;
      Node.ClearTimeout(timerID);
      timerID = 0;
      pSave.ResolveString(result);
      pSave = null;
      App.Client.AllowDisconnect(FileName);
      Node.Log("<< saveCompleted " + putid + " " + result);
    }
    /// <summary>
    /// The server first answers "OK Send data", and then Content is written and the stream is
    /// ended. A later reply starting with "OK" confirms the put and clears Locked. Any other text
    /// fails the save with that text.
    /// </summary>
    void onInput_Save(ConnectionInputArgs e) {
      Node.Log("onInput_Save " + putid);
      if (e.IsClosed) {
        saveCompleted("err");
        return;
      }
      if (e.IsText) {
        if (e.Text == "OK Send data") {
          Node.Log("Sending data");
          ch.Write(Content);
          ch.EOF();
        } else {
          if (e.Text.StartsWith("OK")) {
            ch.Release();
            Locked = false;
            saveCompleted("OK");
          } else {
            ch.Release();
            saveCompleted(e.Text);
          }
        }
      } else {
        Assert.Fail("Unhandled " + e.PayloadType);
      }
    }
    ApiChannel ch;
    string putid;
    long timerID;
    void onTimeout() {
      Node.Log("Timeout putting " + FileName + ", " + putid + ", timerID=" + timerID);
      timerID = 0;
      if (ch != null) ch.Close();
      saveCompleted("err");
    }
  }
}
