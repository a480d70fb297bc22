using Welsaria.Peldenor.Core.Library.WidgetTypes;

namespace Welsaria.Peldenor.Core.Design
{
    /// <summary>
    /// Describes how a controller configures a scene that is external to the installation.
    /// </summary>
    public interface ControllerSceneConfiguration
    {
        // Configuration type for external scenes (Universe scenes)
        int Type { get; }
    }
}
