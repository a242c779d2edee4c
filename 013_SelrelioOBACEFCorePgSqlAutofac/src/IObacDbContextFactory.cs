namespace Selrelio.OBAC.EFCore
{
    /// <summary>
    /// Makes a new context for each unit of work; the caller disposes it.
    /// </summary>
    public interface IObacDbContextFactory
    {
        ObacDbContext CreateDbContext();
    }
}
