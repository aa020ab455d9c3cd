using System.ComponentModel;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Views.Interfaces
{
    /// <summary>
    /// How the microscope's field of view is shown: normally, out of focus or outside the stage
    /// limits.
    /// </summary>
    public enum FovState
    {
        Normal,
        NotInFocus,
        NotInLimits
    }

    /// <summary>
    /// The tile viewer as the rest of the program sees it.
    /// </summary>
    public interface IViewer
    {
        FovRectangle ActualFieldOfView { get; }

        FovRectangle CurrentFieldOfView { get; set; }
    }

    /// <summary>
    /// The viewer's mapping between stage and view coordinates, handed to plugins' painters.
    /// </summary>
    public interface IViewportTransform
    {
    }

    public interface IViewerSettings : INotifyPropertyChanged
    {
        /// <summary>
        /// Shows the scan rotation as 0-360 degrees rather than -180-180.
        /// </summary>
        bool Use360ScanRotationFormat { get; }
    }
}
