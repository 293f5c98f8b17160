using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using NodeNet;

namespace PriviTro
{
	/// <summary>
	/// Scales a picture down so that neither side is larger than a given size, keeping its
	/// proportions, and writes it to OutputFileName. The work runs on a background thread; the
	/// callback set with OnResized runs on the event thread. A picture that is small enough, or
	/// that can't be read, is passed on as it is (OutputFileName is then the source).
	/// </summary>
	public class ImageResizer
	{
		public string OutputFileName { get; set; }

		ImageResizer_Resized cb;
		string src;
		int maxSize;

		/// <summary>
		/// A file in the private cache folder whose name depends on the source file and on key,
		/// with the extension of the source.
		/// </summary>
		public string GetTempFileName(string src, string key)
		{
			string folder = App.ResolveFileName("{app.private}/images");
			App.CreateFolder(folder);
			return Path.Combine(folder, Node.HashFileName(src + "|" + key) + Path.GetExtension(src));
		}

		public void OnResized(ImageResizer_Resized cb)
		{
			this.cb = cb;
		}

		public void Resize(string src, int maxSize)
		{
			this.src = src;
			this.maxSize = maxSize;
			if (OutputFileName == null)
				OutputFileName = GetTempFileName(src, "max=" + maxSize);
			Node.OnBackgroundThread(resize);
		}

		void resize()
		{
			try
			{
				// A result newer than the source is reused.
				if (!File.Exists(OutputFileName) || File.GetLastWriteTimeUtc(OutputFileName) < File.GetLastWriteTimeUtc(src))
				{
					if (!ResizeFile(src, OutputFileName, maxSize))
						OutputFileName = src;
				}
			}
			catch (Exception e)
			{
				Node.Log("ImageResizer: " + src + ": " + e.Message, "resize");
				OutputFileName = src;
			}
			Node.OnEventThread(done);
		}

		void done()
		{
			if (cb != null)
				cb(this);
		}

		/// <summary>False if the picture already fits.</summary>
		static bool ResizeFile(string src, string dest, int maxSize)
		{
			using (Image image = Image.FromFile(src))
			{
				int w = image.Width;
				int h = image.Height;
				if (w <= maxSize && h <= maxSize)
					return false;
				if (w >= h)
				{
					h = Math.Max(1, (int)((long)h * maxSize / w));
					w = maxSize;
				}
				else
				{
					w = Math.Max(1, (int)((long)w * maxSize / h));
					h = maxSize;
				}
				using (Bitmap b = new Bitmap(w, h))
				{
					using (Graphics g = Graphics.FromImage(b))
					{
						g.InterpolationMode = InterpolationMode.HighQualityBicubic;
						g.DrawImage(image, 0, 0, w, h);
					}
					string tmp = dest + ".tmp";
					b.Save(tmp, GetFormat(src));
					if (File.Exists(dest))
						File.Delete(dest);
					File.Move(tmp, dest);
				}
			}
			return true;
		}

		static ImageFormat GetFormat(string fileName)
		{
			switch (Path.GetExtension(fileName).ToUpper())
			{
				case ".PNG": return ImageFormat.Png;
				case ".BMP": return ImageFormat.Bmp;
				case ".GIF": return ImageFormat.Gif;
				default: return ImageFormat.Jpeg;
			}
		}
	}
}
