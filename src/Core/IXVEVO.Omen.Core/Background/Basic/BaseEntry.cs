namespace IXVEVO.Omen.Core.Background.Basic
{
    /// <summary>
    /// A feature that the OMEN background service loads: Initial once, then PowerEvent and UserUnlock as they happen.
    /// </summary>
    public abstract class BaseEntry
    {
        public virtual bool Initial()
        {
            return true;
        }

        public virtual void PowerEvent(object arg)
        {
        }

        public virtual void UserUnlock()
        {
        }
    }
}
