/*
 * Holds a list of accounts, reports its isLoaded flag as its NodeNet readiness, and finds an
 * account by name.
 */
namespace PriviTro
{
    public class AccountList : System.Collections.Generic.List<Account>, NodeNet.IReady
    {

        private bool isLoaded = false;


        public AccountList()
        {
        }

        public bool IsReady
        {
            get { return isLoaded;  }
        }


        /// <summary>
        /// Trims and upper-cases the query so it matches UserNameUpper, then returns the first
        /// match; it returns null for a null name or when nothing matches.
        /// </summary>
        public Account FindByUserName(string userName)
        {
            if (userName == null)
                return null;

            userName = userName.Trim().ToUpper();


            foreach (Account a in this)
            {
                if (a.UserNameUpper == userName)
                    return a;
            }

            return null;
        }

    }
}
