/*
 * Visitor contract with a single overload, for connection codes.
 */
namespace Welsaria.Peldenor.Core.Library.ConnectionCodes
{
    public interface IConnectionCodeVisitor
    {
        bool Visit(ConnectionCode cc);
    }
}
