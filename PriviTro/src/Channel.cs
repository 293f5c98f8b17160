/*
 * Ties a channel to an account: an explicitly assigned LocalAccount is used first, otherwise the
 * owning Connection's account, and that account's upper-cased name replaces the base local user
 * name when one is present.
 */
namespace PriviTro
{
    public class Channel : ApiChannel
    {
        internal Connection_OnGetChannel cbOnGetChannel;

        private Account _LocalAccount;

        public Account LocalAccount
        {
            get
            {
                if (_LocalAccount != null)
                    return _LocalAccount;

                return ((Connection) this.Connection).LocalAccount;
            }
            set
            {
                _LocalAccount = value;
            }
        }

        protected override string X_LocalUserNameUpper()
        {
            if (LocalAccount != null)
                return LocalAccount.UserNameUpper;

            return base.X_LocalUserNameUpper();
        }
    }
}
