/*
 * Visits widget types, with void overloads for their parameters and datapoints.
 */
namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{
    public interface IWidgetTypeVisitor
    {
        bool Visit(WidgetType wt);
        void Visit(WidgetParameter param);
        void Visit(WidgetDatapoint dp);
    }
}
