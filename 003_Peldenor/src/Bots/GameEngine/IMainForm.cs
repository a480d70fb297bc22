using System.Drawing;
using System.Windows.Forms;
using Peldenor.Bots.Controls;

namespace Peldenor.Bots.GameEngine
{
    /// <summary>
    /// What the engine needs of a program's main window (the viewer's or the world designer's).
    /// </summary>
    public interface IMainForm : IWin32Window
    {
        ViewScreen MainViewScreen { get; }
        Game Game { get; }
        FormWindowState WindowState { get; }
        Point PointToClient(Point p);
    }
}
