// Stand-in: namespaces of the outside libraries that the views import but take no type from.
namespace Rendario.Common
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Utils
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Imaging
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Imaging.RawImage
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Imaging.RawImage.Operations
{
    internal static class NamespaceMarker
    {
    }
}

namespace Rendario.Applications.SAL.SharedDataTypes
{
    internal static class NamespaceMarker
    {
    }
}
