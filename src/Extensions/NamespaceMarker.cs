namespace Rendario.Applications.Perseus.Views.Extensions
{
    /// <summary>
    /// The views' extensions namespace, imported by the drag handler.
    /// </summary>
    internal static class NamespaceMarker
    {
    }
}
