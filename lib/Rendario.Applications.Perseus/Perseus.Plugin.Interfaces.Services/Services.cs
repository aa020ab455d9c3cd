using System;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    public enum LicensingOption
    {
        EnableImageProcessing
    }

    /// <summary>
    /// The running application, as services see it.
    /// </summary>
    public interface IApplicationService
    {
    }

    public interface IConfigurationManager
    {
        /// <summary>
        /// The settings object of type T.
        /// </summary>
        T GetSettings<T>();
    }

    public interface ILayerLock
    {
        bool IsLocked { get; }
    }

    /// <summary>
    /// The locks that keep a layer from being changed while a job works on it.
    /// </summary>
    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
    }

    public interface ILicenseManager
    {
        bool IsLicensed(LicensingOption option);
    }

    /// <summary>
    /// A plugin's handling of tile layers: which it serves, and their outline colour.
    /// </summary>
    public interface ITileLayerManager
    {
        bool IsScanRotationSupported { get; }

        bool CanServe(object tileLayerAdapter);

        Color GetOutlineColor(object tileLayerAdapter);
    }
}
