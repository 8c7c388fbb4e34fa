/*
 * Builds a field map from a Mapsui control: a swappable base tile layer, an optional road layer
 * read from GeoJSON or a shapefile, and markers handled by MapMarkerManager. On Loaded it creates
 * the map if none exists, fills the base-map combo box, applies the base layer named by
 * MbTilesPath or the online default, and centres on Latitude, Longitude and Scale. A mouse click
 * is hit-tested against all layers: a marker hit focuses that marker and raises MarkerClicked, a
 * road hit toggles its entry in RuasMapaCarregado, restyles it and raises StreetMapClicked, and
 * any other click clears marker focus. RuasMapaCarregado is shared by hit-testing, status styling
 * and CriarDadosMapa, which exports the selected roads.
 */
using AgroBase.Models;
using BruTile;
using BruTile.MbTiles;
using BruTile.Predefined;
using BruTile.Web;
using Microsoft.Win32;
using Mapsui;
using Mapsui.Extensions;
using Mapsui.Layers;
using Mapsui.Manipulations;
using Mapsui.Nts;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.Tiling.Fetcher;
using Mapsui.Tiling.Layers;
using Mapsui.Tiling.Rendering;
using Mapsui.UI.Wpf;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using OperationControl.Models;
using SQLite;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OperationControl.Controls
{
    /// <summary>
    /// Lógica interna para MapViewControl.xaml
    /// </summary>
    public partial class MapViewControl : UserControl
    {
        #region Fields
        /// <summary>
        /// Road layer created by AddGeoJsonLayer and replaced on each file load. Hit-testing
        /// compares against it by reference to recognise road clicks, so it stays null until a file
        /// has been loaded.
        /// </summary>
        private Mapsui.Layers.Layer? MapaPlantacao_Layer;
        /// <summary>
        /// Created in the constructor on the map control with the layer name "Markers". Clicks
        /// count as marker hits only when the hit layer is this manager's Layer.
        /// </summary>
        public MapMarkerManager markers;

        /// <summary>
        /// One entry per road feature of the most recently loaded file. Each load replaces the
        /// list, so earlier selections and statuses are dropped. Lookups by Id use FirstOrDefault,
        /// so when Ids are duplicated only the first entry is ever reached.
        /// </summary>
        public List<StreetMapDictionaryModel> RuasMapaCarregado;

        // ====== Configuração do tile raster (MBTiles) ======
        private TileLayer? _baseLayer;
        /// <summary>
        /// Filled by InitBaseMapOptions and bound to CmbBaseMap. _baseLayer holds whichever base
        /// layer is on the map, whether it came from the combo box or from EnsureBaseLayer, so that
        /// either path can remove it before inserting another.
        /// </summary>
        private List<BaseLayerOption> _baseOptions;
        #endregion
        #region Ctor

        /// <summary>
        /// Only wiring happens here; the base layer and the view are applied in OnLoaded. The mouse
        /// handlers attached now read Mapa.Map only when an event fires.
        /// </summary>
        public MapViewControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;

            markers = new MapMarkerManager(Mapa, "Markers");
            RuasMapaCarregado = new List<StreetMapDictionaryModel>();

            HookHitTesting();
        }
        #endregion

        #region Dependency Properties (Latitude/Longitude/Scale/MbTiles)

        /// <summary>
        /// A change to Latitude, Longitude or Scale re-centres the map through
        /// OnViewPropertyChanged, but only once the control is loaded.
        /// </summary>
        public static readonly DependencyProperty LatitudeProperty =
            DependencyProperty.Register(nameof(Latitude), typeof(double), typeof(MapViewControl),
                new PropertyMetadata(0.0, OnViewPropertyChanged));

        public static readonly DependencyProperty LongitudeProperty =
            DependencyProperty.Register(nameof(Longitude), typeof(double), typeof(MapViewControl),
                new PropertyMetadata(0.0, OnViewPropertyChanged));

        /// <summary>
        /// NavigateToView passes Scale to the navigator as a resolution in map units per pixel. A
        /// value of zero or less is replaced there by 5000.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register(nameof(Scale), typeof(double), typeof(MapViewControl),
                new PropertyMetadata(5000.0, OnViewPropertyChanged)); // metros/pixel aproximado por zoom

        /// <summary>
        /// The default is empty, so EnsureBaseLayer falls back to the online tile source until a
        /// path to an existing file is set.
        /// </summary>
        public static readonly DependencyProperty MbTilesPathProperty =
            DependencyProperty.Register(nameof(MbTilesPath), typeof(string), typeof(MapViewControl),
                new PropertyMetadata(string.Empty, OnMbTilesPathChanged));

        public double Latitude
        {
            get => (double)GetValue(LatitudeProperty);
            set => SetValue(LatitudeProperty, value);
        }

        public double Longitude
        {
            get => (double)GetValue(LongitudeProperty);
            set => SetValue(LongitudeProperty, value);
        }

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }
        #endregion
        #region Public API: Eventos

        /// <summary>
        /// Also raised with a null id when a click hits neither a marker nor a road, so subscribers
        /// can clear their own selection.
        /// </summary>
        public event EventHandler<MapMarkerManager.MarkerClickedEventArgs>? MarkerClicked;

        /// <summary>
        /// Each value maps to a line colour and width in CreateStreetStyle. Clicking a road only
        /// switches between Normal and Selected; Running and Done are set only through
        /// AtualizarStatusRua.
        /// </summary>
        public enum StreetMapStyle
        {
            Normal,
            Selected,
            Running,
            Done
        }

        /// <summary>
        /// Pairs a road's Id attribute with its map feature. Selected decides what CriarDadosMapa
        /// exports and which ids go into StreetMapClicked; Status decides the drawn style.
        /// </summary>
        public class StreetMapDictionaryModel
        {
            public string Id { get; set; }
            public Mapsui.IFeature Feature { get; set; }
            public bool Selected { get; set; }
            public StreetMapStyle Status { get; set; }
        }

        public class StreetMapClickedEventArgs : EventArgs
        {
            public string StreetId { get; }
            public List<string> SelectedStreetsIds { get; }

            public StreetMapClickedEventArgs(string streetId, List<string> selectedStreets)
            {
                StreetId = streetId;
                // The ids are copied into a new list, so handlers get a snapshot that later clicks
                // do not change.
                SelectedStreetsIds = new List<string>(selectedStreets);
            }
        }

        public event EventHandler<StreetMapClickedEventArgs>? StreetMapClicked;

        protected virtual void OnMarkerClicked(string markerId)
        {
            // A null id comes from a click on empty map or on a non-interactive layer and clears
            // the focus. Any other id focuses that marker. The event is raised in both cases.
            if (markerId == null)
                markers?.ClearMarkerFocused();
            else
                markers?.SetMarkerFocused(markerId, true);

            MarkerClicked?.Invoke(this, new MapMarkerManager.MarkerClickedEventArgs(markerId));
        }

        protected virtual void OnStreetMapClicked(string streetId)
        {
            // This runs after HighlightRoad has toggled the road, so the list of selected ids
            // already includes or excludes the road that was just clicked.
            StreetMapClicked?.Invoke(this, new StreetMapClickedEventArgs(
                streetId,
                RuasMapaCarregado
                    .Where(x => x.Selected)
                    .Select(x => x.Id)
                    .ToList()));
        }
        #endregion
        #region Hit-test (marcador + GeoJSON)

        /// <summary>
        /// The road's Id is recovered from the clicked feature's text attributes and then looked up
        /// in RuasMapaCarregado. A click toggles Selected and sets Status to either Selected or
        /// Normal, so a road set to Done becomes Selected on one click and Normal on the next.
        /// </summary>
        private void HighlightRoad(Mapsui.IFeature feature)
        {
            string id = GetAttr(feature, "Id");
            var road = RuasMapaCarregado.FirstOrDefault(x => x.Id == id);
            if (road == null)
                return;

            road.Selected = !road.Selected;
            road.Status = road.Selected ? StreetMapStyle.Selected : StreetMapStyle.Normal;

            // The styles are cleared before adding the new one, so each feature keeps a single
            // style instead of stacking another one on every click.
            road.Feature.Styles.Clear();
            road.Feature.Styles.Add(CreateStreetStyle(road.Status));

            Mapa.Refresh();

            OnStreetMapClicked(id);
        }

        /// <summary>
        /// Selected draws a yellow 4-pixel line, Running a blue 4-pixel line and Done a green
        /// 3-pixel line, all without fill. Normal and any unlisted value draw a green 2-pixel line
        /// with the same green fill at alpha 60 of 255, matching the road layer's default style.
        /// </summary>
        private static VectorStyle CreateStreetStyle(StreetMapStyle style) => style switch
        {
            StreetMapStyle.Selected => new VectorStyle
            {
                Line = new Pen(Mapsui.Styles.Color.FromArgb(255, 241, 196, 15), 4.0), // Amarelo
                Fill = null
            },
            StreetMapStyle.Running => new VectorStyle
            {
                Line = new Pen(Mapsui.Styles.Color.FromArgb(255, 52, 152, 219), 4.0), // Azul
                Fill = null
            },
            StreetMapStyle.Done => new VectorStyle
            {
                Line = new Pen(Mapsui.Styles.Color.FromArgb(255, 39, 174, 96), 3.0),  // Verde escuro
                Fill = null
            },
            _ => new VectorStyle // Normal
            {
                Line = new Pen(Mapsui.Styles.Color.FromArgb(255, 46, 204, 113), 2.0),
                Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(60, 46, 204, 113))
            }
        };

        /// <summary>
        /// Changes only Status and leaves Selected as it is, so a road can be exported while it
        /// shows Running or Done. An unknown id is ignored. The call restyles every road, not just
        /// this one, and then refreshes the map once.
        /// </summary>
        public void AtualizarStatusRua(string id, StreetMapStyle status)
        {
            var road = RuasMapaCarregado.FirstOrDefault(x => x.Id == id);
            if (road == null)
                return;

            road.Status = status;

            ApplyStreetStyles();
        }

        private void ApplyStreetStyles()
        {
            // The list is a public field that callers can reassign, so it is checked for null
            // before styling.
            if (RuasMapaCarregado == null)
                return;

            foreach (var road in RuasMapaCarregado)
            {
                road.Feature.Styles.Clear();
                road.Feature.Styles.Add(CreateStreetStyle(road.Status));
            }

            Mapa.Refresh();
        }

        #endregion

        #region TILE RASTER (MBTiles) — API

        /// <summary>
        /// Caminho do arquivo .mbtiles (raster) a ser usado como mapa base.
        /// </summary>
        public string MbTilesPath
        {
            get => (string)GetValue(MbTilesPathProperty);
            set => SetValue(MbTilesPathProperty, value);
        }

        /// <summary>
        /// Item type for the combo box. With no item template, ToString supplies the displayed
        /// text. CreateLayer builds a new layer each time the option is chosen, and may return
        /// null.
        /// </summary>
        private class BaseLayerOption
        {
            public string Name { get; set; } = "";
            public Func<ILayer?> CreateLayer { get; set; } = null!;
            public override string ToString() => Name;
        }

        // Monta a lista de options e define o ItemsSource (chame no construtor ou no Loaded)
        private void InitBaseMapOptions()
        {
            // Each factory builds a TileLayer named "_BaseTile" from a BruTile predefined source.
            // The "Deep Zoom (Empty)" entry returns null, so choosing it removes the current base
            // layer and adds nothing, leaving only the map's back colour. This runs on every
            // Loaded, so the list is rebuilt if the control is loaded again.
            _baseOptions = new List<BaseLayerOption>
            {
                new BaseLayerOption {Name = "OpenStreetMap", CreateLayer = () => new TileLayer(KnownTileSources.Create()) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "OpenCycleMap",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.OpenCycleMap)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "OpenCycleMapTransport",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.OpenCycleMapTransport)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldBoundariesAndPlaces",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldBoundariesAndPlaces)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldDarkGrayBase",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldDarkGrayBase)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldPhysical",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldPhysical)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldReferenceOverlay",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldReferenceOverlay)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldShadedRelief",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldShadedRelief)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldTopo",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldTopo)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "EsriWorldTransportation",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.EsriWorldTransportation)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "BKGTopPlusColor",	CreateLayer = () => new TileLayer(KnownTileSources.Create(KnownTileSource.BKGTopPlusColor)) {Name = "_BaseTile"}},
                new BaseLayerOption {Name = "Deep Zoom (Empty)",	CreateLayer = () => {return null;}},
            };

            // Setting SelectedIndex right after this raises SelectionChanged, which inserts the
            // OpenStreetMap option at once. OnLoaded then calls EnsureBaseLayer, which removes
            // that layer and inserts the MbTiles or online layer, so the combo box can show an
            // option that is not the layer on screen.
            CmbBaseMap.ItemsSource = _baseOptions;

            // Se quiser já deixar algum item selecionado:
            CmbBaseMap.SelectedIndex = 0; // OpenStreetMap
        }

        // Remove a camada anterior e insere a nova na posição 0 (mapa base embaixo)
        private void ReplaceBaseLayer(BaseLayerOption option)
        {
            // The centre is read before the old layer is removed and then restored, so switching
            // base maps keeps the user's position. Inserting at index 0 puts the base layer
            // beneath every other layer.
            if (Mapa?.Map == null)
                return;

            // Tenta preservar o centro atual (software)
            var center = GetCenterWorldSafe();

            // Remove a antiga se existir
            if (_baseLayer != null && Mapa.Map.Layers.Contains(_baseLayer))
                Mapa.Map.Layers.Remove(_baseLayer);

            // The "as TileLayer" cast turns both a null factory result and a non-tile layer into
            // null, and then nothing is inserted.
            var lay = option.CreateLayer() as TileLayer;
            if (lay != null)
            {
                Mapa.Map.Layers.Insert(0, lay, 0); // sempre embaixo
                _baseLayer = lay;
                HideOverlay();
            }

            // Restaura o centro (sem animação)
            if (center != null)
            {
                try
                {
                    // Errors are swallowed, so a failed re-centre does not stop the base map from
                    // switching.
                    Mapa.Map.Navigator?.CenterOn(center, -1L, null);
                }
                catch { /* ignore */ }
            }

            // Garante que os marcadores fiquem por cima
            try
            {
                // Runs after the insert so that the markers stay above every layer already on the
                // map.
                markers?.BringMarkersToFront();
            }
            catch { }

            Mapa.Refresh();
        }


        /// <summary>
        /// Uses dynamic binding, so every member lookup is resolved at run time against whatever
        /// the navigator exposes. It tries Navigator.Center first, then Viewport.CenterX and
        /// CenterY. Each failed attempt is caught and the next one is tried. Null means no centre
        /// was found, and ReplaceBaseLayer then skips re-centring. The coordinates are in map
        /// (projected) units.
        /// </summary>
        private MPoint? GetCenterWorldSafe()
        {
            try
            {
                dynamic? nav = Mapa?.Map?.Navigator;
                if (nav != null)
                {
                    // Tenta API moderna
                    try
                    {
                        // The cast throws if Center is not an MPoint. The catch then falls through
                        // to the viewport fallback.
                        dynamic? center = nav.Center;
                        if (center != null)
                            return (MPoint)center;
                    }
                    catch { }

                    // Fallback: Viewport.CenterX/CenterY
                    try
                    {
                        dynamic? vp = nav.Viewport;
                        if (vp != null)
                        {
                            double cx = (double)vp.CenterX;
                            double cy = (double)vp.CenterY;
                            return new MPoint(cx, cy);
                        }
                    }
                    catch { }
                }

                // Último recurso: Viewport do Navigator
                dynamic? viewport = Mapa?.Map?.Navigator?.Viewport;
                if (viewport != null)
                {
                    double vx = (double)viewport.CenterX;
                    double vy = (double)viewport.CenterY;
                    return new MPoint(vx, vy);
                }
            }
            catch { }
            return null;
        }


        /// <summary>
        /// Also fires when InitBaseMapOptions sets ItemsSource and SelectedIndex. A null selection
        /// is ignored.
        /// </summary>
        private void OnBaseMapChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbBaseMap.SelectedItem is BaseLayerOption opt)
                ReplaceBaseLayer(opt);
        }

        /// <summary>
        /// The order matters. The map must exist before the options are set, because their first
        /// selection calls ReplaceBaseLayer, which returns early without a map. EnsureBaseLayer
        /// runs after that so MbTilesPath decides the starting base layer. Navigation comes last.
        /// The dark back colour shows wherever no tiles are drawn.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Map
            if (Mapa.Map == null)
            {
                Mapa.Map = new Mapsui.Map();
                Mapa.Map.BackColor = Mapsui.Styles.Color.FromString("#111111");
            }

            // Opções
            InitBaseMapOptions();

            // Seleção inicial
            EnsureBaseLayer();

            // Navigate
            NavigateToView();
        }

        private static void OnViewPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Before Loaded, a change is only stored. OnLoaded's NavigateToView call applies it
            // later.
            if (d is MapViewControl ctrl && ctrl.IsLoaded)
            {
                ctrl.NavigateToView();
            }
        }

        private static void OnMbTilesPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MapViewControl ctrl && ctrl.IsLoaded)
            {
                // As with the view properties, a path set before Loaded is picked up by OnLoaded's
                // EnsureBaseLayer call.
                ctrl.EnsureBaseLayer();
            }
        }
        #endregion

        #region TILE RASTER (MBTiles)


        /// <summary>
        /// Both handlers run GetMapInfo over every layer, which returns the hit feature and its
        /// layer at the mouse position.
        /// </summary>
        private void HookHitTesting()
        {
            // Click
            Mapa.MouseLeftButtonUp += (s, e) =>
            {
                var mousePos = e.GetPosition(Mapa);
                var screenPos = new ScreenPosition(mousePos.X, mousePos.Y);
                var mapInfo = Mapa.GetMapInfo(screenPos, Mapa.Map.Layers);

                // The checks go marker first, then road layer, then everything else. A click on
                // the base map or on empty space has no road-layer feature, so it clears marker
                // focus instead of changing any road.
                var clicked = mapInfo?.Feature;

                // Marcador (custom)
                if (mapInfo?.Layer == markers.Layer && clicked != null && markers != null && markers.TryGetIdFromFeature(clicked, out var markerId))
                {
                    OnMarkerClicked(markerId);
                }
                else if (mapInfo?.Layer == MapaPlantacao_Layer && clicked != null) // GeoJSON
                {
                    HighlightRoad(clicked);
                }
                else
                {
                    OnMarkerClicked(null);
                }
            };

            // Hover
            Mapa.MouseMove += (s, e) =>
            {
                // On hover, a hand cursor shows over any feature the marker manager recognises
                // (whatever its layer) or over a feature on the road layer. Any exception resets
                // the cursor to the arrow.
                try
                {
                    var mousePos = e.GetPosition(Mapa);
                    var screenPos = new ScreenPosition(mousePos.X, mousePos.Y);
                    var mapInfo = Mapa.GetMapInfo(screenPos, Mapa.Map.Layers);

                    var hovered = mapInfo?.Feature;
                    if (hovered != null && markers != null && markers.TryGetIdFromFeature(hovered, out _))
                        Mapa.Cursor = Cursors.Hand;
                    else if (hovered != null && mapInfo?.Layer == MapaPlantacao_Layer)
                        Mapa.Cursor = Cursors.Hand;
                    else
                        Mapa.Cursor = Cursors.Arrow;
                }
                catch
                {
                    Mapa.Cursor = Cursors.Arrow;
                }
            };
        }
        #endregion
        #region TILE RASTER (MBTiles)

        /// <summary>
        /// Garante que o mapa base (XYZ) foi aplicado. Se MbTilesPath mudar,
        /// reconstrói a camada. Se não houver MBTiles, usa OSM online.
        /// </summary>
        private void EnsureBaseLayer()
        {
            // Removes whatever base layer is tracked, including one picked in the combo box. A
            // path that is set but whose file does not exist falls back to the online source
            // without any message. Only an exception shows the overlay.
            try
            {
                if (_baseLayer != null)
                {
                    Mapa.Map.Layers.Remove(_baseLayer);
                    _baseLayer = null;
                }

                if (!string.IsNullOrWhiteSpace(MbTilesPath) && File.Exists(MbTilesPath))
                {
                    var connString = new SQLiteConnectionString(MbTilesPath, storeDateTimeAsTicks: false);
                    // MBTiles tile schema: spherical Mercator with TMS row order, meaning rows are
                    // counted from the bottom as the MBTiles format stores them, covering zoom
                    // levels 0 to 18.
                    var globalSphericalMercator = new GlobalSphericalMercator(YAxis.TMS, 0, 18, null);
                    var mbTilesTileSource = new MbTilesTileSource(connString, globalSphericalMercator, MbTilesType.None, false, false);

                    _baseLayer = new TileLayer(mbTilesTileSource) { Name = "Basemap" };
                    Mapa.Map.Layers.Insert(0, _baseLayer, 0);
                    // This path and the online path both hide the overlay, so an earlier failure
                    // message clears once a base layer is inserted.
                    HideOverlay();
                }
                else
                {
                    // OSM Online
                    var httpTileSource = KnownTileSources.Create();
                    _baseLayer = new TileLayer(httpTileSource) { Name = "OSM (online)" };
                    Mapa.Map.Layers.Insert(0, _baseLayer, 0);
                    HideOverlay();
                }
            }
            catch (Exception ex)
            {
                ShowOverlay($"Falha ao carregar MBTiles: {ex.Message}");
            }
        }
        #endregion

        #region Map Navigation & UI Helpers

        /// <summary>Navega para a lat/lon e scale informados.</summary>


        private void NavigateToView()
        {
            // Converts longitude and latitude in degrees to EPSG:3857 metres. For example, (0, 0)
            // maps to (0, 0) and longitude 180 maps to x ≈ 20037508. It then centres there and
            // zooms to Scale as a resolution. The NaN check stops navigation to an undefined
            // point.
            if (Mapa?.Map == null) return;

            // LonLat -> WebMercator (X,Y)
            var (x, y) = SphericalMercator.FromLonLat(Longitude, Latitude);
            if (double.IsNaN(x) || double.IsNaN(y)) return;

            // Converte Latitude (graus) -> metros (WebMercator)
            // Mapsui usa WebMercator (EPSG:3857), então para calcular o extent precisamos
            // converter o ponto central e a lat±(dist/...) para X da vez que 'Scale'
            // representa "metros/pixel" aproximado.
            var center = new MPoint(x, y);

            // Centraliza e ajusta o zoom pela escala (metros/pixel)
            Mapa.Map?.Navigator?.CenterOnAndZoomTo(center, Scale > 0 ? Scale : 5000, -1, null);
        }


        /// <summary>
        /// The message stays visible until a base layer is later inserted successfully.
        /// </summary>
        private void ShowOverlay(string message)
        {
            OverlayText.Text = message;
            OverlayMessage.Visibility = Visibility.Visible;
        }

        private void HideOverlay()
        {
            OverlayMessage.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Once the control is loaded, each property assignment already re-centres through its
        /// callback. The final call also navigates while the control is not yet loaded, provided
        /// the map exists.
        /// </summary>
        public void SetView(double latitude, double longitude, double? scale = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            if (scale.HasValue) Scale = scale.Value;
            NavigateToView();
        }

        /// <summary>
        /// Both paths hand GeoJSON text to AddGeoJsonLayer; a shapefile is converted in memory and
        /// no file is written. Read and parse errors are not caught here.
        /// </summary>
        private void OnLoadMapClicked(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Arquivos de mapa|*.geojson;*.json;*.shp"
            };
            dlg.Title = "Selecione o arquivo de mapa";

            if (dlg.ShowDialog() == true)
            {
                string selectedFile = dlg.FileName;

                if (selectedFile.EndsWith(".shp", StringComparison.OrdinalIgnoreCase))
                {
                    string tempGeoJson = ConvertShpToGeoJson(selectedFile);
                    AddGeoJsonLayer(tempGeoJson);
                }
                else
                {
                    string geojson = File.ReadAllText(selectedFile);
                    AddGeoJsonLayer(geojson);
                }
            }
        }

        private string ConvertShpToGeoJson(string shpPath)
        {
            // SRID 4326 labels the coordinates as longitude/latitude degrees exactly as stored;
            // nothing is reprojected here. AddGeoJsonLayer reprojects them later.
            var geometryFactory = new GeometryFactory(new PrecisionModel(), 4326);
            FeatureCollection featureCollection = new FeatureCollection();

            using (var shpReader = new ShapefileDataReader(shpPath, geometryFactory))
            {
                var dbfHeader = shpReader.DbaseHeader;

                while (shpReader.Read())
                {
                    var geometry = shpReader.Geometry;

                    // Records with a null geometry are skipped, so the output can hold fewer
                    // features than the shapefile has records.
                    if (geometry == null) continue;

                    var feature = new Feature(geometry, new AttributesTable());

                    for (int i = 0; i < dbfHeader.NumFields; i++)
                    {
                        var field = dbfHeader.Fields[i];
                        object value = null;

                        try
                        {
                            // dBase field i is read from reader column i + 1, and from column i
                            // only if that read throws. For the last field, this means column
                            // NumFields is tried first.
                            value = shpReader.GetValue(i + 1);
                        }
                        catch
                        {
                            value = shpReader.GetValue(i);
                        }

                        // Null and DBNull values are skipped, so a feature can lack keys that
                        // others have. CriarDadosMapa's number parsing then fails for roads
                        // missing Dist1, Dist2 or Length.
                        if (value == null || value is DBNull) continue;

                        feature.Attributes.Add(field.Name, value);
                    }

                    featureCollection.Add(feature);

                }
            }

            // Serializa para GeoJSON
            return new GeoJsonWriter().Write(featureCollection);
        }

        /// <summary>
        /// Parses the GeoJSON and wraps each non-null geometry in a Mapsui GeometryFeature, copying
        /// every attribute into it as a field. The new entries replace RuasMapaCarregado, all
        /// unselected and Normal. The provider declares the data as EPSG:4326 and the projecting
        /// wrapper serves it in EPSG:3857, the map's projection.
        /// </summary>
        private void AddGeoJsonLayer(string geojson)
        {
            var reader = new GeoJsonReader();
            FeatureCollection featureCollection = reader.Read<FeatureCollection>(geojson);

            RuasMapaCarregado = new List<StreetMapDictionaryModel>();

            foreach (var feature in featureCollection)
            {
                if (feature.Geometry == null) continue;

                var mapsuiFeature = new GeometryFeature
                {
                    Geometry = feature.Geometry
                };

                foreach (var attributeName in feature.Attributes.GetNames())
                {
                    mapsuiFeature[attributeName] = feature.Attributes[attributeName];
                }

                RuasMapaCarregado.Add(new StreetMapDictionaryModel() { Id = GetAttr(mapsuiFeature, "Id"), Feature = mapsuiFeature, Selected = false, Status = StreetMapStyle.Normal });
            }

            var memoryProvider = new MemoryProvider(RuasMapaCarregado.Select(x => x.Feature))
            {
                CRS = "EPSG:4326"
            };
            var projectingProviderGeoJson = new ProjectingProvider(memoryProvider)
            {
                CRS = "EPSG:3857"
            };

            // Removes the previous road layer, matched by name, so only one road layer is on the
            // map at a time.
            if (Mapa.Map.Layers.Any(x => x.Name == MapaPlantacao_Layer?.Name))
                Mapa.Map.Layers.Remove(MapaPlantacao_Layer);

            // The layer's default style uses the same green as the Normal street style, so roads
            // look the same before any restyle.
            MapaPlantacao_Layer = new Mapsui.Layers.Layer("GeoJson")
            {
                DataSource = projectingProviderGeoJson,
                Style = new VectorStyle
                {
                    Line = new Pen(Mapsui.Styles.Color.FromArgb(255, 46, 204, 113), 2.0),  // Verde sólido
                    Fill = new Mapsui.Styles.Brush(Mapsui.Styles.Color.FromArgb(60, 46, 204, 113))  // Verde semitransparente
                }
            };

            Mapa.Map.Layers.Add(MapaPlantacao_Layer, 0);

            // Called after the road layer is added so the markers are not hidden under the roads.
            markers.BringMarkersToFront();

            Mapa.Refresh();
            // Centres on the first coordinate of the first road. In EPSG:4326 data, X holds
            // longitude and Y latitude. Scale 1 means one map unit per pixel, a close zoom. An
            // empty collection throws on index 0, and the error is only logged.
            try
            {
                double longitude = ((dynamic)RuasMapaCarregado[0].Feature).Geometry.Coordinate.X;
                double latitude = ((dynamic)RuasMapaCarregado[0].Feature).Geometry.Coordinate.Y;

                SetView(latitude, longitude, scale: 1);
            }
            catch (Exception ex)
            {
                Variaveis.MostrarLog($"Erro ao carregar coordenadas do mapa: {ex.Message}");
            }
        }

        private void OnCenterAreaClicked(object sender, RoutedEventArgs e)
        {
            // Re-centres on the stored Latitude, Longitude and Scale, not on the loaded roads.
            NavigateToView();
        }

        /// <summary>
        /// Rebuilds the attributes from the feature's key/value text. Each line is split at its
        /// first colon only, so values that contain colons stay whole. For example, "Id: 12" and
        /// "Name: Rua A" give {Id: "12", Name: "Rua A"}. Keys are case-insensitive, later
        /// duplicates overwrite earlier ones, and every value comes back as a string.
        /// </summary>
        private Dictionary<string, string> ParseFeatureAttributes(Mapsui.IFeature feature)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (feature == null)
                return dict;

            string rawData = feature.ToStringOfKeyValuePairs();

            if (string.IsNullOrWhiteSpace(rawData))
                return dict;

            var lines = rawData.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var split = line.Split(new[] { ':' }, 2);
                if (split.Length == 2)
                {
                    var key = split[0].Trim();
                    var value = split[1].Trim();
                    if (!string.IsNullOrEmpty(key))
                        dict[key] = value;
                }
            }

            return dict;
        }

        /// <summary>
        /// Parses the whole attribute text on every call and returns null when the field is absent.
        /// CriarDadosMapa calls it five times per road.
        /// </summary>
        private string? GetAttr(Mapsui.IFeature feature, string fieldName)
        {
            var dict = ParseFeatureAttributes(feature);

            return dict.TryGetValue(fieldName, out var v) ? v : null;
        }

        /// <summary>
        /// Exports only the selected roads. The geometry type and coordinates are read through
        /// dynamic binding, so the geometry must expose CoordinateSequence or the call throws.
        /// Coordinates are recovered by parsing the sequence's text form instead of reading values
        /// directly.
        /// </summary>
        public MapaFeatureCollectionModel CriarDadosMapa()
        {
            var dados = new MapaFeatureCollectionModel
            {
                type = "FeatureCollection",
                features = new List<MapaFeatureModel>()
            };

            foreach (var item in RuasMapaCarregado.Where(x => x.Selected))
            {
                string geoJsonType = "",
                    geoJsonCoords = "";

                geoJsonType = ((dynamic)item.Feature).Geometry.GeometryType;
                geoJsonCoords = ((dynamic)item.Feature).Geometry.CoordinateSequence.ToString();

                // Tracing text such as "((1, 2), (3, 4))": trimming leaves "(1, 2), (3, 4", and
                // splitting on "),", removing parentheses and splitting on commas gives [1, 2] and
                // [3, 4]. Values keep the order the text gives them.
                geoJsonCoords = geoJsonCoords.Trim().TrimStart('(').TrimEnd(')');

                string[] coordPairs = geoJsonCoords.Split("),", StringSplitOptions.RemoveEmptyEntries);
                var coordList = new List<List<double>>();

                foreach (var coordPair in coordPairs)
                {
                    // Remove os parenteses
                    var cleanCoord = coordPair.Replace("(", "").Replace(")", "").Trim();

                    // Divide a string pela vírgula
                    var parts = cleanCoord.Split(',', StringSplitOptions.RemoveEmptyEntries);

                    // A chunk that does not yield exactly two invariant-culture numbers, such as
                    // one that carries a third value, is silently dropped rather than failing the
                    // export.
                    if (parts.Length == 2 &&
                        double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var lon) &&
                        double.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var lat))
                    {
                        coordList.Add(new List<double> { lon, lat });
                    }
                }

                var geometry = new MapaFeatureGeometryModel
                {
                    id = GetAttr(item.Feature, "Id"),
                    type = geoJsonType,
                    coordinates = coordList
                };

                // Dist1, Dist2 and Length are parsed with the current culture and must be present
                // and numeric. Otherwise double.Parse throws and the whole export stops.
                var feature = new MapaFeatureModel
                {
                    type = "Feature",
                    geometry = geometry,
                    properties = new MapaFeaturePropertiesModel()
                    {
                        Id = GetAttr(item.Feature, "Id"),
                        Dist1 = double.Parse(GetAttr(item.Feature, "Dist1")),
                        Dist2 = double.Parse(GetAttr(item.Feature, "Dist2")),
                        Length = double.Parse(GetAttr(item.Feature, "Length")),
                        Name = GetAttr(item.Feature, "Name")
                    }
                };

                dados.features.Add(feature);
            }

            return dados;
        }
        #endregion
    }
}
