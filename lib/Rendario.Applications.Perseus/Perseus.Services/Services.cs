using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Rendario.Applications.Perseus.Services
{
    /// <summary>
    /// Hands out the services registered with it, by the type they were registered as.
    /// </summary>
    public class ServiceContainer : IServiceContainer
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service)
        {
            this.services[typeof(T)] = service;
        }

        public T GetService<T>()
        {
            object service;
            return this.services.TryGetValue(typeof(T), out service) ? (T)service : default(T);
        }
    }

    /// <summary>
    /// The program's plugins: this program loads none, so no plugin is found and none offers a
    /// service.
    /// </summary>
    public class PluginContainer : IPluginContainer
    {
        public IPlugin GetPlugin(Guid pluginGuid)
        {
            return null;
        }

        public IEnumerable<T> GetServices<T>()
        {
            return Enumerable.Empty<T>();
        }
    }

    /// <summary>
    /// A layer's lock: held while any job that took it has not let it go.
    /// </summary>
    public class LayerLock : ILayerLock
    {
        private int holders;

        public bool IsLocked
        {
            get { return Volatile.Read(ref this.holders) > 0; }
        }

        /// <summary>
        /// Takes the lock until the result is disposed.
        /// </summary>
        public IDisposable Take()
        {
            Interlocked.Increment(ref this.holders);
            return new Release(this);
        }

        private class Release : IDisposable
        {
            private LayerLock layerLock;

            public Release(LayerLock layerLock)
            {
                this.layerLock = layerLock;
            }

            public void Dispose()
            {
                LayerLock held = Interlocked.Exchange(ref this.layerLock, null);
                if (held != null)
                {
                    Interlocked.Decrement(ref held.holders);
                }
            }
        }
    }

    /// <summary>
    /// One lock per layer, made when first asked for.
    /// </summary>
    public class LayerLockService : ILayerLockService
    {
        private readonly Dictionary<Guid, LayerLock> locks = new Dictionary<Guid, LayerLock>();

        public LayerLock this[Guid layerGuid]
        {
            get
            {
                lock (this.locks)
                {
                    LayerLock layerLock;
                    if (!this.locks.TryGetValue(layerGuid, out layerLock))
                    {
                        this.locks[layerGuid] = layerLock = new LayerLock();
                    }
                    return layerLock;
                }
            }
        }

        ILayerLock ILayerLockService.this[Guid layerGuid]
        {
            get { return this[layerGuid]; }
        }
    }

    /// <summary>
    /// The viewer's settings, read from the application's configuration (appSettings).
    /// </summary>
    public class ViewerSettings : IViewerSettings
    {
        private bool use360ScanRotationFormat;

        public ViewerSettings()
        {
            bool value;
            this.use360ScanRotationFormat = bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["Use360ScanRotationFormat"], out value) && value;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool Use360ScanRotationFormat
        {
            get { return this.use360ScanRotationFormat; }
            set
            {
                if (this.use360ScanRotationFormat == value)
                {
                    return;
                }
                this.use360ScanRotationFormat = value;
                if (this.PropertyChanged != null)
                {
                    this.PropertyChanged(this, new PropertyChangedEventArgs("Use360ScanRotationFormat"));
                }
            }
        }
    }

    /// <summary>
    /// Gives the settings objects by the type they are asked for.
    /// </summary>
    public class ConfigurationManager : IConfigurationManager
    {
        private readonly List<object> settings = new List<object> { new ViewerSettings() };

        public T GetSettings<T>()
        {
            return this.settings.OfType<T>().FirstOrDefault();
        }
    }
}
