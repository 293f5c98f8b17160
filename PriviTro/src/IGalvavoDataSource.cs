namespace PriviTro
{
	/// <summary>A grid of rows and columns that can be sent as JSON (GalvavoDataSource).</summary>
	public interface IGalvavoDataSource
	{
	}
}
