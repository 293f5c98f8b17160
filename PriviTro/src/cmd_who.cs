/*
 * Defines the empty request and the JSON reply of the who command, and the command that fills that
 * reply. The command needs the connection's local account and is denied without one. 'device' is
 * the local user name and the effective device name joined by '/', 'deviceReal' is the actual
 * device name, and 'asUser' is the remote user.
 */
using System;
using PriviTro;
using Newtonsoft.Json;
using NodeNet;

namespace PriviTro
{
	public class CmdWhoRequest
	{
		public CmdWhoRequest()
		{
		}
	}

	public class CmdWhoResponse
	{
		[JsonProperty("device")]
		public string Device;

		[JsonProperty("asUser")]
		public string AsUser;

		[JsonProperty("deviceReal")]
		public string DeviceReal;
	}

	public class CmdWho : MyDriveCmd
	{
		CmdWhoResponse res;
		Account account;

		override protected void x_Run()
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

		override protected void x_Help()
		{
			Write("Returns information about the device on the other end of this channel.\n");
			Write("\n");
			Write("Request:\n");
			Write("  who\n");
			Write("Response:\n");
			Write("  OK {'device':'...'}\n");
			Write("\n");
		}

		void _run()
		{
			account = ((PriviTro.Connection)Connection).LocalAccount;
			Assert.IsNotNull(account);
			if (account == null)
			{
				Deny();
				return;
			}

			res = new CmdWhoResponse();
			res.DeviceReal = App.DeviceName;
			res.Device = LocalUserNameUpper + "/" + App.EffectiveDeviceName;
			res.AsUser = RemoteUserNameUpper;
			Finish("OK", res);
		}
	}
}
