namespace Calmedor.Common
{
    /// <summary>
    /// The stage at which FilesCopier gave up.
    /// </summary>
    public enum FilesCopierFailure
    {
        Verify,
        Lock,
        Rollback
    }
}
