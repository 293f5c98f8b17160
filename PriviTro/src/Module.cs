using System;
using System.Collections.Generic;
using NodeNet;

namespace PriviTro {
public class ModuleCommand {
	public string Name;
	public Type Type;
	public bool RequiresLogin;
	public Type RequestType;
}

public abstract class Module : EventEmitter {
	public string ModuleName;
	public List<ModuleCommand> Commands;
	private string _CommandPrefix;
	
	public ModuleStatus Status;
	private int readyCount;

	
	/// <summary> If not null, then all commands for the module starts with 'CommandPrefix.' </summary>
	public string CommandPrefix {
		set {
			if (value != null)
				value = value.ToUpper ();
			_CommandPrefix = value;
		}
		get {
			return _CommandPrefix;
		}
	}
	
	public Module () {
		Status = ModuleStatus.Loading;
		readyCount = 1;
	}
	
	public virtual Module CreateInstance () {
		return this;
	}
	
	public virtual void Destroy () {
		RemoveAllListeners ();
	}
	
	public void NotReady () {
		Assert.AreNotEqual (ModuleStatus.Ready, Status);
		readyCount++;
	}
	
	public void Ready () {
		Assert.AreNotEqual (ModuleStatus.Ready, Status);
		readyCount--;
		if (readyCount == 0)
			Status = ModuleStatus.Ready;
	}

	public void Init () {
		Commands = new List <ModuleCommand> ();
		AddCommand ("man", typeof (CmdMan), false);
		RegisterCommands ();
	}
	
	public object Execute (string id, object opt = null, ModuleExecuteCallback cb = null) {
		return null;
	}
	
	public void Log (string s) {
		Node.Log(s);
	}
	
	public virtual bool OnRequest (HttpServerRequestArgs e) {
		return false;
	}

	public string GetIniString (string name, string defaultValue = null) {
		return App.Config.GetValue (ModuleName, name, defaultValue);
	}
	public int GetIniInt (string name, int defaultValue = 0) {
		return Helper.StringToInt32 (App.Config.GetValue (ModuleName, name), defaultValue);
	}
	
	public virtual void RegisterCommands () {
	}
	
	public void AddCommand (string name, Type type, bool requiresLogin = true) {
		ModuleCommand mc = new ModuleCommand ();
		mc.Name = name.ToUpper ();
		mc.Type = type;
		mc.RequiresLogin = requiresLogin;
		Commands.Add (mc);
	}
	public void AddAction (string name, Type actionType, Type requestType) {
		ModuleCommand mc = new ModuleCommand ();
		mc.Name = name.ToUpper ();
		mc.Type = actionType;
		mc.RequiresLogin = false;
		mc.RequestType = requestType;
		Commands.Add (mc);
	}

	private ModuleCommand FindCommand (string name) {
		name = name.ToUpper ();
		if (CommandPrefix != null) {
			if (!name.StartsWith (CommandPrefix + "."))
				return null;
			name = name.Substring (CommandPrefix.Length + 1);
		}
		foreach (ModuleCommand cmd in Commands) {
			if (cmd.Name == name)
				return cmd;
		}
		return null;
	}
	
	public bool HasCommand (string name, Account account) {
		ModuleCommand mc = FindCommand (name);
		if (mc == null)
			return false;

		if (account == null && mc.RequiresLogin) {
			Node.Log ("  Found " + name + " but it requires login");
		}
		if (account == null && mc.RequiresLogin)
			return false;
		
		return true;
	}
	
	public Cmd GetCmd (string name) {
		ModuleCommand mc = FindCommand (name);
		if (mc == null)
			return null;

		if (mc.RequestType != null) {
			CmdAction cmdAction = new CmdAction ();
			cmdAction.Name = name;
			cmdAction.Action = (CommandAction) Activator.CreateInstance (mc.Type);
			cmdAction.RequestType = mc.RequestType;
			return cmdAction;
		}
		
		Cmd cmd = (Cmd) Activator.CreateInstance (mc.Type);
		if (cmd == null)
			return null;
		cmd.Name = name;
		return cmd;
	}
	
	public virtual void QueueCommand (Channel channel, GCommand command) {
		Cmd cmd;

		cmd = GetCmd (command.Command);
		Assert.IsNotNull (cmd);
		cmd.Channel = channel;
		if (!cmd.Init (command)) {
			cmd.Error("errInvalid", "'" + command.Command + "' had invalid parameters.");
		} else
			cmd.Execute ();
	}
	
	public void AddService (string serviceType, string serviceName = null) {
		if (serviceName == null)
			serviceName = App.DeviceName + "-" + serviceType;

		App.Client.OurServices.AddLocalService (serviceName, serviceType);
	}
	public void AddService (Service s) {
		App.Client.OurServices.AddService (s);
	}
}
}
