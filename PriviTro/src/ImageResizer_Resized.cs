namespace PriviTro
{
	/// <summary>Called when an ImageResizer has written its OutputFileName.</summary>
	public delegate void ImageResizer_Resized(ImageResizer resizer);
}
