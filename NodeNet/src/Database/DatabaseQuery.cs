/*
 * Base class for queries bound to a DatabaseDriver and a base table. Clear calls the overridable
 * x_clear, so subclasses reset their own state after calling the base version. Execute must be
 * overridden.
 */
namespace NodeNet.Database
{
    public abstract class DatabaseQuery
    {
        public DatabaseDriver Driver;
        public string BaseTable;

        public DatabaseQuery()
        {
        }
        public void Clear()
        {
            x_clear();
        }
        protected virtual void x_clear()
        {
            Driver = null;
            BaseTable = null;
        }
        public virtual void Execute()
        {
            Assert.Fail();
        }
    }
}
