/*
 * Lets a parameter type element accept a parameter type visitor.
 */
namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public interface IParameterTypeVisitable
    {
        void Accept(IParameterTypeVisitor visitor);
    }
}
