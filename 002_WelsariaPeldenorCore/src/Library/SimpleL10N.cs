/*
 * Concrete localization holder that adds no behavior to AbstractL10N.
 */
namespace Welsaria.Peldenor.Core.Library
{
    public class SimpleL10N : AbstractL10N
    {
    }
}
