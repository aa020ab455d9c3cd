using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// A tile layer as plugins see it.
    /// </summary>
    public class TileLayerAdapter
    {
        private readonly TileLayer tileLayer;

        public TileLayerAdapter(TileLayer tileLayer)
        {
            this.tileLayer = tileLayer;
        }
    }

    public static class Adapters
    {
        public static object CreateAdapter(TileLayer tileLayer)
        {
            return new TileLayerAdapter(tileLayer);
        }
    }

    /// <summary>
    /// Objects that plugins paint on the viewer, free or over a layer (Guid.Empty for free ones).
    /// </summary>
    public class ViewerObjectsService
    {
        private readonly List<KeyValuePair<Guid, Action<Graphics, IViewportTransform>>> painters =
            new List<KeyValuePair<Guid, Action<Graphics, IViewportTransform>>>();

        public event EventHandler SomethingChanged;

        public void PaintFree(Graphics gfx, IViewportTransform transform, Guid layerGuid)
        {
            this.PaintForLayer(gfx, transform, layerGuid);
        }

        public void PaintForLayer(Graphics gfx, IViewportTransform transform, Guid layerGuid)
        {
            List<KeyValuePair<Guid, Action<Graphics, IViewportTransform>>> painters;
            lock (this.painters)
                painters = new List<KeyValuePair<Guid, Action<Graphics, IViewportTransform>>>(this.painters);
            foreach (KeyValuePair<Guid, Action<Graphics, IViewportTransform>> painter in painters)
            {
                if (painter.Key == layerGuid)
                {
                    painter.Value(gfx, transform);
                }
            }
        }
    }
}
