namespace Peldenor.Core
{
    /// <summary>
    /// Marks a type whose values ObjectExtensions.DeepCopy copies instead of sharing.
    /// </summary>
    public interface IDeepCopy
    {
    }
}
