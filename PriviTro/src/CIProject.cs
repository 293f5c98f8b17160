namespace PriviTro
{
	/// <summary>A project of the CI module (CIModuleGetProjectsCallback); nothing reads it yet.</summary>
	public class CIProject
	{
	}
}
