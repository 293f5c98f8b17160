/*
 * Holds one share record: a path, a user and a permission.
 */
namespace PriviTro
{
    public class Share
    {
        public string path;
        public string user;
        public string permission;
    }
}
