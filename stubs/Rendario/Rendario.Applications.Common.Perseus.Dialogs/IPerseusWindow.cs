// Stand-in for the outside library's main-window marker interface: the program's main window
// implements it; no member of it is called.
namespace Rendario.Applications.Common.Perseus.Dialogs
{
    public interface IPerseusWindow
    {
    }
}
