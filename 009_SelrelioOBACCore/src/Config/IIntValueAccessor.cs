namespace Selrelio.OBAC.Core.Config
{
    public interface IIntValueAccessor
    {
        /// <summary>
        /// obj is untyped, so each implementation must know which concrete type it reads.
        /// </summary>
        int GetValue(object obj);
    }
}
