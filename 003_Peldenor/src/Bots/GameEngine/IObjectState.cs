using System;
using Peldenor.Bots.AI;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// The state of an object as the host keeps it. The implementations are structs, so a state
    /// held through this interface is a boxed copy that is changed in place.
    /// </summary>
    public interface IObjectState
    {
        Guid ObjectID { get; set; }
        int CreationInfoID { get; set; }
        Vector Position { get; set; }
        float Heading { get; set; }
        bool Extinct { get; set; }
        byte BodyDamage { get; set; }
        bool Moved { get; set; }
        int FrameIndex { get; set; }
    }
}
