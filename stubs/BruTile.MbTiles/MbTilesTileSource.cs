// Stand-in for BruTile.MbTiles, which no registry here serves. It reads each tile's image from
// the `tiles` table of an MBTiles (SQLite) file.
using SQLite;

namespace BruTile.MbTiles
{
    public enum MbTilesType
    {
        None,
        BaseLayer,
        Overlay
    }

    public class MbTilesTileSource : ILocalTileSource
    {
        private readonly SQLiteConnectionString _connectionString;

        /// <summary>
        /// Type and both determine flags are ignored here; BruTile uses the flags to read zoom
        /// levels and tile range from the tiles table.
        /// </summary>
        public MbTilesTileSource(SQLiteConnectionString connectionString, ITileSchema schema, MbTilesType type, bool determineZoomLevelsFromTilesTable, bool determineTileRangeFromTilesTable)
        {
            _connectionString = connectionString;
            Schema = schema;
            Name = Path.GetFileNameWithoutExtension(connectionString.DatabasePath);
        }

        public ITileSchema Schema { get; }
        public string Name { get; }
        public Attribution Attribution { get; } = new Attribution();

        private class Tile
        {
            public byte[]? tile_data { get; set; }
        }

        public Task<byte[]?> GetTileAsync(TileInfo tileInfo)
        {
            using var connection = new SQLiteConnection(_connectionString);
            var tile = connection.Query<Tile>(
                "SELECT tile_data FROM tiles WHERE zoom_level = ? AND tile_column = ? AND tile_row = ?",
                tileInfo.Index.Level, tileInfo.Index.Col, tileInfo.Index.Row).FirstOrDefault();
            return Task.FromResult(tile?.tile_data);
        }
    }
}
