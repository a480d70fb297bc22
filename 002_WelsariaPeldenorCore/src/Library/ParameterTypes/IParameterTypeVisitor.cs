/*
 * Visitor for parameter types and list items; list items return no value.
 */
using Welsaria.Peldenor.Core.Library.Commons;

namespace Welsaria.Peldenor.Core.Library.ParameterTypes
{
    public interface IParameterTypeVisitor
    {
        bool Visit(ParameterType paramType);

        void Visit(ListItem item);
    }
}
