/*
 * Enumerates message kinds, with None first and therefore zero.
 */
namespace Peldenor.Core.ComponentModel
{
    public enum MessageType
    {
        None,
        Information,
        Question,
        Warning,
        Error
    }
}
