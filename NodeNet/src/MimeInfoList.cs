/*
 * Maps file extensions to MIME types, each with a flag for whether the content may be compressed.
 * The constructor fills the list in order and ends with an empty-extension octet-stream entry.
 * GetByExtension turns the key into an upper-case dotted form, scans the list in order and falls
 * back to the last entry when nothing matches. The fallback therefore depends on position: an
 * entry added later with Add is still found by extension, but it becomes what unknown extensions
 * return.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace NodeNet
{
    public class MimeInfoList : List<MimeInfo>
    {
        public MimeInfoList() : base()
        {
            // Text-like types pass true for canCompress; images, archives and office formats use
            // the two-argument Add, which leaves it false.
            Add(".JS", true, "application/x-javascript");
            Add(".HTML", true, "text/html");
            Add(".PNG", "image/png");
            Add(".JPG", "image/jpeg");
            Add(".JPEG", "image/jpeg");
            Add(".GIF", "image/gif");
            Add(".SVG", "image/svg+xml");
            Add(".TIFF", "image/tiff");
            Add(".CSS", true, "text/css");
            Add(".ICO", "image/vnd.microsoft.icon");
            Add(".APK", "application/vnd.android.package-archive");
            Add(".PDF", "application/pdf");
            Add(".ZIP", "application/zip");
            Add(".TXT", true, "text/plain");
            Add(".LOG", true, "text/plain");
            Add(".SQL", true, "text/plain");
            Add(".INI", true, "text/plain");
            Add(".SH", true, "application/x-sh");
            Add(".MP3", "audio/mpeg");
            Add(".OGG", "audio/ogg");
            Add(".CSV", true, "text/csv");
            Add(".DOC", "application/msword");
            Add(".DOT", "application/msword");
            Add(".EXE", "application/vnd.microsoft.portable-executable");
            Add(".DOCX", "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
            Add(".DOCM", "application/vnd.ms-word.document.macroEnabled.12");
            Add(".DOTX", "application/vnd.openxmlformats-officedocument.wordprocessingml.template");
            Add(".DOTM", "application/vnd.ms-word.template.macroEnabled.12");
            Add(".XLS", "application/vnd.ms-excel");
            Add(".XLA", "application/vnd.ms-excel");
            Add(".XLSX", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            Add(".XLSM", "application/vnd.ms-excel.sheet.macroEnabled.12");
            Add(".XLTX", "application/vnd.openxmlformats-officedocument.spreadsheetml.template");
            Add(".XLTM", "application/vnd.ms-excel.template.macroEnabled.12");
            Add(".XLSB", "application/vnd.ms-excel.sheet.binary.macroEnabled.12");
            Add(".XLAM", "application/vnd.ms-excel.addin.macroEnabled.12");
            Add(".PPT", "application/vnd.ms-powerpoint");
            Add(".POT", "application/vnd.ms-powerpoint");
            Add(".PPS", "application/vnd.ms-powerpoint");
            Add(".PPA", "application/vnd.ms-powerpoint");
            Add(".PPTX", "application/vnd.openxmlformats-officedocument.presentationml.presentation");
            Add(".PPTM", "application/vnd.ms-powerpoint.presentation.macroEnabled.12");
            Add(".PPSX", "application/vnd.openxmlformats-officedocument.presentationml.slideshow");
            Add(".PPSM", "application/vnd.ms-powerpoint.slideshow.macroEnabled.12");
            Add(".POTX", "application/vnd.openxmlformats-officedocument.presentationml.template");
            Add(".POTM", "application/vnd.ms-powerpoint.template.macroEnabled.12");
            Add(".PPAM", "application/vnd.ms-powerpoint.addin.macroEnabled.12");
            Add(".SLDX", "application/vnd.openxmlformats-officedocument.presentationml.slide");
            Add(".SLDM", "application/vnd.ms-powerpoint.slide.macroEnabled.12");
            Add(".ONE", "application/msonenote");
            Add(".ONETOC2", "application/msonenote");
            Add(".ONETMP", "application/msonenote");
            Add(".ONEPKG", "application/msonenote");
            Add(".THMX", "application/vnd.ms-officetheme");
            Add(".ICS", "text/calendar");
            Add(".PAC", "application/x-ns-proxy-autoconfig");
            // Must stay last: GetByExtension returns this[Count - 1] for unknown extensions, so
            // this entry is the default.
            Add("", "application/octet-stream");
        }

        /// <summary>
        /// Takes an extension with or without its dot, in any case: "png" becomes ".PNG" and finds
        /// image/png, while "xyz" finds nothing and returns the octet-stream entry. An empty
        /// argument becomes "." and also falls back; a null argument throws at StartsWith.
        /// </summary>
        public MimeInfo GetByExtension(string extension)
        {
            if (extension.StartsWith("."))
            {
                extension = extension.ToUpper();
            } else
            {
                extension = "." + extension.ToUpper();
            }
            foreach (MimeInfo t in this)
            {
                // Exact string comparison, so stored extensions must be upper case with a leading
                // dot to be found.
                if (t.Extension == extension)
                    return t;
            }
            // Throws if the list is empty, because Count - 1 is then -1.
            return this[Count - 1];
        }

        public MimeInfo Add(string extension, string mimeType)
        {
            return Add(extension, false, mimeType);
        }

        /// <summary>
        /// Appends without checking for duplicates; if an extension appears twice, the earlier
        /// entry wins because the scan stops at the first match.
        /// </summary>
        public MimeInfo Add(string extension, bool canCompress, string mimeType)
        {
            MimeInfo mi = new MimeInfo();
            mi.Extension = extension;
            mi.CanCompress = canCompress;
            mi.MimeType = mimeType;
            // Resolves to List<MimeInfo>.Add, the only one-argument overload, so this call does
            // not recurse.
            this.Add(mi);
            return mi;
        }
    }
}
