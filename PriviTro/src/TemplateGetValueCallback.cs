namespace PriviTro
{
	/// <summary>Supplies the value of a template field.</summary>
	public delegate void TemplateGetValueCallback(TemplateGetValueArgs e);
}
