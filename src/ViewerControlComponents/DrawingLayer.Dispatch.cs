using System;
using System.Drawing;
using Rendario.Applications.Perseus.Project;
using Rendario.Logging;

namespace Rendario.Applications.Perseus.Views.ViewerControlComponents
{
    public partial class DrawingLayer
    {
        /// <summary>
        /// Draws one layer of the tree with the opacity of the groups above it. A group draws its
        /// layers in order; a layer on the ignore list, or hidden while visibility is not ignored,
        /// is not drawn; annotations are left out while all annotations are hidden. Each layer of
        /// a group is drawn in its own try block, so one failing layer does not stop the rest.
        /// </summary>
        void DrawLayer(ILayer layer, Graphics gfx, Rectangle client, Rectangle dirty, double opacity)
        {
            if (LayerIgnoreList != null && LayerIgnoreList.Contains(layer))
                return;
            if (!IgnoreLayerVisibility && !layer.Visible)
                return;

            double finalOpacity = opacity * layer.Opacity;

            if (layer is LayerGroup)
            {
                foreach (ILayer child in ((LayerGroup)layer).Layers)
                {
                    try
                    {
                        DrawLayer(child, gfx, client, dirty, finalOpacity);
                    }
                    catch (Exception e)
                    {
                        Log.WriteException(string.Format("Error in viewer while drawing layer {0}", child), "InternalError", GetType().Name, e);
                    }
                }
            }
            else if (layer is HolderFiducialLayer)
                DrawHolderFiducial(gfx, (HolderFiducialLayer)layer, finalOpacity, client, dirty);
            else if (layer is TileLayer)
                DrawTileLayer(gfx, (TileLayer)layer, finalOpacity, client, dirty);
            else if (layer is ImageLayer)
                DrawImageLayer(gfx, (ImageLayer)layer);
            else if (layer is AnnotationLayer)
            {
                if (!HideAllAnnotations)
                    DrawAnnotationLayer(gfx, (AnnotationLayer)layer, finalOpacity, client, dirty);
            }
            else if (layer is HolderOutlineLayer)
                DrawHolder(gfx, (HolderOutlineLayer)layer, finalOpacity, client, dirty);
            else if (layer is IVisibleLayer)
                DrawImagePyramidLayer(gfx, (IVisibleLayer)layer, finalOpacity, client, dirty);
        }
    }
}
