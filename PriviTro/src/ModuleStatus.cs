namespace PriviTro
{
    public enum ModuleStatus { Loading, Ready }

    public delegate void ModuleExecuteCallback(object result);

    /// <summary>
    /// Called with the logged-in connection to a cloud server, or null when it failed.
    /// </summary>
    public delegate void GetCloudServerCallback(ApiConnection connection);

    public delegate void GetServicesCallback(CmdServicesResult result);
}
