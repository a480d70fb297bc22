/*
 * Lets a widget type element accept a widget type visitor.
 */
namespace Welsaria.Peldenor.Core.Library.WidgetTypes
{ 
    public interface IWidgetTypeVisitable
    {
        void Accept(IWidgetTypeVisitor visitor);
    }
}
