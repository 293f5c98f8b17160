/*
 * Orders DirectoryInfo objects by Name alone, using culture-sensitive, case-sensitive
 * string.Compare.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

using NodeNet;

namespace PriviTro {
class DirectoryInfoComparer : IComparer<DirectoryInfo>
{
    public int Compare(DirectoryInfo x, DirectoryInfo y)
    {
        return string.Compare(x.Name, y.Name);
    }
}

}
