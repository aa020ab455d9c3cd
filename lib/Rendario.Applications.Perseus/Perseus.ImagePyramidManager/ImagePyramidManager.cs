using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Rendario.Applications.Common.Pyramid;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>
    /// The tiles of a pyramid as PNG files in a folder, named by the path template from level,
    /// column and row, with the most recent tiles kept in memory up to the cache size in bytes.
    /// </summary>
    public class PerseusTileImageProvider : ITileImageProvider, IDisposable
    {
        private readonly string path;
        private readonly Size tileSize;
        private readonly string tilePathTemplate;
        private readonly int cacheTiles;
        private readonly bool readOnly;
        private readonly Dictionary<string, Bitmap> cache = new Dictionary<string, Bitmap>();
        private readonly LinkedList<string> recent = new LinkedList<string>();

        public PerseusTileImageProvider(string path, Size tileSize, string tilePathTemplate, int cacheSize, bool readOnly)
        {
            this.path = path;
            this.tileSize = tileSize;
            this.tilePathTemplate = tilePathTemplate;
            this.cacheTiles = Math.Max(1, cacheSize / Math.Max(1, tileSize.Width * tileSize.Height * 4));
            this.readOnly = readOnly;
        }

        private string TilePath(int level, int column, int row)
        {
            return Path.Combine(this.path, string.Format(this.tilePathTemplate, level, column, row));
        }

        public Bitmap GetTile(int level, int column, int row)
        {
            string file = this.TilePath(level, column, row);
            lock (this.cache)
            {
                Bitmap tile;
                if (!this.cache.TryGetValue(file, out tile))
                {
                    if (!File.Exists(file))
                    {
                        return null;
                    }
                    using (Bitmap stored = new Bitmap(file))
                        tile = new Bitmap(stored);
                    this.Keep(file, tile);
                }
                return tile;
            }
        }

        public void SetTile(int level, int column, int row, Bitmap tile)
        {
            if (this.readOnly)
            {
                throw new InvalidOperationException("The pyramid is read-only.");
            }
            string file = this.TilePath(level, column, row);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            lock (this.cache)
            {
                tile.Save(file, ImageFormat.Png);
                this.Keep(file, tile);
            }
        }

        private void Keep(string file, Bitmap tile)
        {
            Bitmap old;
            if (this.cache.TryGetValue(file, out old) && old != tile)
            {
                old.Dispose();
            }
            this.cache[file] = tile;
            this.recent.Remove(file);
            this.recent.AddFirst(file);
            while (this.recent.Count > this.cacheTiles)
            {
                string last = this.recent.Last.Value;
                this.recent.RemoveLast();
                this.cache[last].Dispose();
                this.cache.Remove(last);
            }
        }

        public void Dispose()
        {
            lock (this.cache)
            {
                foreach (Bitmap tile in this.cache.Values)
                {
                    tile.Dispose();
                }
                this.cache.Clear();
                this.recent.Clear();
            }
        }
    }

    public static class PerseusImagePyramidManager
    {
        public const string ParametersFileName = "pyramid.xml";

        /// <summary>
        /// Writes the pyramid's image size, tile size and levels beside its "data" folder.
        /// </summary>
        public static void WritePyramidParameters(string location, ImagePyramid pyramid)
        {
            Directory.CreateDirectory(location);
            new XElement("ImagePyramid",
                new XAttribute("Width", pyramid.ImageSize.Width),
                new XAttribute("Height", pyramid.ImageSize.Height),
                new XAttribute("TileWidth", pyramid.TileSize.Width),
                new XAttribute("TileHeight", pyramid.TileSize.Height),
                new XAttribute("Levels", pyramid.Levels),
                new XAttribute("TilePathTemplate", ImagePyramid.DefaultTilePathTemplate))
                .Save(Path.Combine(location, ParametersFileName));
        }
    }

    /// <summary>
    /// The pyramids of the project's layers, and the layers whose pyramids are being written.
    /// Nothing in this program gives a layer a pyramid or writes one, so there is none to hand out
    /// and no layer is locked.
    /// </summary>
    public class ImagePyramidProvider : IImagePyramidProvider
    {
        public ImagePyramid Get(Guid layerGuid)
        {
            return null;
        }

        public bool IsLocked(Guid layerGuid)
        {
            return false;
        }
    }
}
