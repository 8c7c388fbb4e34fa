/*
 * GeoJSON feature collection of the roads chosen on the map, sent with the operation parameters.
 */
namespace AgroBase.Models
{
    /// <summary>
    /// Top-level GeoJSON object. Both defaults are set here, so a new collection already has its
    /// "FeatureCollection" type and an empty features list. It serializes as a valid collection
    /// with no roads until features are added.
    /// </summary>
    public class MapaFeatureCollectionModel
    {
        public string type { get; set; } = "FeatureCollection";
        public List<MapaFeatureModel> features { get; set; } = new();
    }

    public class MapaFeatureModel
    {
        public string type { get; set; } = "Feature";
        public MapaFeatureGeometryModel geometry { get; set; }
        public MapaFeaturePropertiesModel properties { get; set; }
    }

    public class MapaFeatureGeometryModel
    {
        public string? id { get; set; }
        public string type { get; set; }
        /// <summary>
        /// Each inner list is one GeoJSON position: longitude first, then latitude. Starts empty
        /// rather than null.
        /// </summary>
        public List<List<double>> coordinates { get; set; } = new();
    }

    public class MapaFeaturePropertiesModel
    {
        public string? Id { get; set; }
        public string? Name { get; set; }
        public double Dist1 { get; set; }
        public double Dist2 { get; set; }
        public double Length { get; set; }
    }
}
