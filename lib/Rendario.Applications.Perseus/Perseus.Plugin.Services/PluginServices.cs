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
    /// No plugin in this program hands one in, so there is nothing to paint and nothing changes.
    /// </summary>
    public class ViewerObjectsService
    {
        public event EventHandler SomethingChanged;

        public void PaintFree(Graphics gfx, IViewportTransform transform, Guid layerGuid)
        {
        }

        public void PaintForLayer(Graphics gfx, IViewportTransform transform, Guid layerGuid)
        {
        }
    }
}
