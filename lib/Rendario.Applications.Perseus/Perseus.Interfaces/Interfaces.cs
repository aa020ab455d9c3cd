using System;
using System.Collections.Generic;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Plugin.Interfaces;

namespace Rendario.Applications.Perseus.Interfaces
{
    /// <summary>
    /// The image pyramids of the project's layers.
    /// </summary>
    public interface IImagePyramidProvider
    {
        /// <summary>
        /// The layer's pyramid, or null when it has none.
        /// </summary>
        ImagePyramid Get(Guid layerGuid);

        /// <summary>
        /// True while the layer's pyramid is being written.
        /// </summary>
        bool IsLocked(Guid layerGuid);
    }

    /// <summary>
    /// Hands out the program's services by type.
    /// </summary>
    public interface IServiceContainer
    {
        /// <summary>
        /// The service registered as T, or null.
        /// </summary>
        T GetService<T>();
    }

    public interface IPluginContainer
    {
        /// <summary>
        /// The plugin with the guid, or null.
        /// </summary>
        IPlugin GetPlugin(Guid pluginGuid);

        /// <summary>
        /// The services of type T that the active plugins offer.
        /// </summary>
        IEnumerable<T> GetServices<T>();
    }
}
