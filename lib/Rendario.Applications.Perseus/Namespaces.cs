// Namespaces of the program that the views import without using a type from them.
namespace Rendario.Applications.Perseus.Base
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Applications.Perseus.Project.Extensions
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Applications.Perseus.Utilities
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Applications.Perseus.Base.ViewModels
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Applications.Perseus.ViewModels.Util
{
    internal static class NamespaceMarker
    {
    }
}
