/*
 * Lets a connection code element accept a connection code visitor.
 */
namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    public interface IConnectionCodeVisitable
    {
        void Accept(IConnectionCodeVisitor visitor);
    }
}
