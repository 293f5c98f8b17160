namespace PriviTro
{
    /// <summary>
    /// Where a channel goes: a user (e-mail-like, kept upper case) and a service on that user's
    /// devices (a device name, DEVICE-TYPE, or CLOUD). Written as "USER/SERVICE"; "/CLOUD",
    /// "/FRONTEND/" and "USER/" leave a part empty, and "" is the peer itself.
    /// </summary>
    public class Destination
    {
        private string _User;
        public string Service;

        public string User
        {
            get { return _User; }
            set { _User = string.IsNullOrEmpty(value) ? null : value.ToUpper(); }
        }

        public Destination()
        {
        }

        public Destination(string user, string service)
        {
            User = user;
            Service = string.IsNullOrEmpty(service) ? null : service;
        }

        public Destination(string destination)
        {
            if (destination == null)
                return;
            string[] parts = destination.Trim('/').Split('/');
            // The first part is a user only when it holds '@', as in PriviTroPath; otherwise it is
            // the service.
            int pos = parts[0].Contains("@") ? 1 : 0;
            if (pos == 1)
                User = parts[0];
            if (pos < parts.Length && parts[pos].Length > 0)
                Service = parts[pos];
        }

        public bool IsEmpty
        {
            get { return User == null && Service == null; }
        }

        public bool IsSameAs(Destination d)
        {
            if (d == null)
                return false;
            return string.Equals(User ?? "", d.User ?? "", System.StringComparison.OrdinalIgnoreCase)
                && string.Equals(Service ?? "", d.Service ?? "", System.StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            if (IsEmpty)
                return "";
            return (User ?? "") + "/" + (Service ?? "");
        }

        public string ToUpperString()
        {
            return ToString().ToUpper();
        }
    }
}
