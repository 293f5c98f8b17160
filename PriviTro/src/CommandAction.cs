/*
 * A command Action that carries its request and response along with the local account and remote
 * destination, so it can tell whether both sides are the same user.
 */
using System;
using System.Security.AccessControl;
using NodeNet;

namespace PriviTro
{
public class CommandAction: Action {
  public object Request;
  public object Response;
  public Account LocalAccount;
  public string LocalUserNameUpper {
    get {
      if (LocalAccount==null) return null;
      return LocalAccount.UserNameUpper;
    }
  }
  public Destination RemoteDestination;
  public string RemoteUserNameUpper {
    get {
      if (RemoteDestination == null) return null;
      return RemoteDestination.User;
    }
  }
  /// <summary>
  /// Compares the two names as they are given, and two nulls count as a match.
  /// </summary>
  public bool IsMe() {
    if (LocalUserNameUpper == RemoteUserNameUpper) return true;
    return false;
  }

  public void FinishOK(object res) {
    Result = "OK";
    Response = res;
    Finish();
  }
}
}
