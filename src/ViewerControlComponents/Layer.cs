/*
 * Declares a parameterless delegate for signalling that hits changed, and an enum that grades how
 * two shapes relate: no contact, touching, overlapping, or one inside the other.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.ImagePyramidManager;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.SAL.SharedDataTypes;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    public delegate void HitsChanged();

    public enum Intersection
    {
        None,
        Tangent,
        Intersection,
        Containment
    }
}
