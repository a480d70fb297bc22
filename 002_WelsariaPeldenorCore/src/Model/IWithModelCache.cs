/*
 * Gives access to the model cache an object works with.
 */
namespace Welsaria.Peldenor.Core.Model
{
    public interface IWithModelCache
    {
        IModelCache Cache { get; }
    }
}
