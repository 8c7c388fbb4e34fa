// Stand-in for Mapsui.UI.Wpf's MapControl, which no registry here serves. It holds the Map, keeps
// its viewport sized to the control and finds the feature under a screen point; it renders nothing.
using System.Windows.Controls;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Rendering;

namespace Mapsui.UI.Wpf
{
    public class MapControl : Grid
    {
        private const double HitTolerancePixels = 10;

        public Map Map { get; set; } = new Map();

        public MapControl()
        {
            SizeChanged += (_, e) => Map?.Navigator.SetSize(e.NewSize.Width, e.NewSize.Height);
        }

        public void Refresh() => Map?.Refresh();

        public MapInfo GetMapInfo(ScreenPosition screenPosition, IEnumerable<ILayer> layers)
        {
            var viewport = Map.Navigator.Viewport;
            var world = viewport.ScreenToWorld(screenPosition);
            var tolerance = HitTolerancePixels * viewport.Resolution;
            var area = new MRect(world.X - tolerance, world.Y - tolerance, world.X + tolerance, world.Y + tolerance);
            var records = layers.Reverse()
                .SelectMany(layer => layer.GetFeatures(area, viewport.Resolution)
                    .Where(feature => feature.Extent?.Intersects(area) == true)
                    .Select(feature => new MapInfoRecord(feature, null!, layer)))
                .ToList();
            return new MapInfo(screenPosition, world, viewport.Resolution, records);
        }
    }
}
