// Stand-in for NetTopologySuite.IO.ShapeFile's ShapefileDataReader, which no registry here
// serves. It reads the shapefile through the served NetTopologySuite.IO.Esri.Shapefile package:
// column 0 is the geometry and columns 1 to NumFields are the dBase fields.
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Shapefiles.Readers;

namespace NetTopologySuite.IO
{
    public class DbaseFieldDescriptor
    {
        public string Name { get; init; } = "";
    }

    public class DbaseFileHeader
    {
        public DbaseFieldDescriptor[] Fields { get; init; } = [];
        public int NumFields => Fields.Length;
    }

    public class ShapefileDataReader : IDisposable
    {
        private readonly ShapefileReader _reader;

        public ShapefileDataReader(string path, GeometryFactory factory)
        {
            _reader = Shapefile.OpenRead(path, new ShapefileReaderOptions { Factory = factory });
            DbaseHeader = new DbaseFileHeader
            {
                Fields = _reader.Fields.Select(f => new DbaseFieldDescriptor { Name = f.Name }).ToArray()
            };
        }

        public DbaseFileHeader DbaseHeader { get; }

        public Geometry Geometry => _reader.Geometry;

        public bool Read() => _reader.Read();

        public object? GetValue(int i) => i == 0 ? _reader.Geometry : _reader.Fields[i - 1].Value;

        public void Dispose() => _reader.Dispose();
    }
}
