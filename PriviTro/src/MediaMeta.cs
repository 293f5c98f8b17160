/*
 * Holds artist, album, track name and an untyped image; Clear nulls all four.
 */
using System.Windows.Forms;
using NodeNet;

namespace PriviTro
{
	public class MediaMeta {
		public string
			Artist,
			Album,
			TrackName;
		public object bmp;

		public void Clear () {
			Artist = null;
			Album = null;
			TrackName = null;
			bmp = null;
		}
	}
}
