/*
 * Keeps a set of vehicle and base markers on a Mapsui map, keyed by string id, and redraws them
 * whenever the caller adds, moves, restyles or removes one. Each marker model converts its
 * longitude and latitude to spherical-mercator coordinates and rebuilds its point feature, with
 * stacked status-coloured circles, an emoji label and a three-segment heading arrow, in its
 * Features list. The manager flattens the Features of every marker into one memory-backed layer,
 * then replaces the provider and refreshes the control after each change. Each marker also owns
 * two layers of its own: a trail that gains one styled segment per position update, and a dashed
 * predicted path that is replaced whenever a new prediction arrives. Colours come from a fixed
 * palette, one per id, and then from generated hues once the palette is used up.
 */
using AgroBase.Models.Enums;
using Microsoft.Win32;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Nts;
using Mapsui.Nts.Providers;
using Mapsui.Projections;
using Mapsui.Providers;
using Mapsui.Styles;
using Mapsui.UI.Wpf;
using Mapsui.Widgets;
using NetTopologySuite.Geometries;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Color = System.Windows.Media.Color;

namespace OperationControl.Controls
{
    /// <summary>
    /// Markers live in _features in insertion order, and every lookup is a linear search by Id.
    /// AddMarker is the only method that creates a marker; the update and remove methods return
    /// without effect for an id it has not created.
    /// </summary>
    public class MapMarkerManager
    {
        /// <summary>
        /// The control whose Map receives the shared marker layer and the trail and prediction
        /// layers of each marker, and whose Refresh runs after every change made through
        /// UpdateFeatures.
        /// </summary>
        private readonly MapControl _map;
        private readonly string _layerName;
        private readonly MemoryProvider _provider;
        private readonly Layer _layer;
        /// <summary>
        /// Ids are unique here because AddMarker updates an existing entry instead of adding a
        /// second one with the same id.
        /// </summary>
        private readonly List<MapMarkerDictionaryModel> _features = new();
        /// <summary>
        /// Assignments made by GetColorForMarker survive RemoveMarker, so a removed id that is
        /// added again gets its old colour back.
        /// </summary>
        private readonly Dictionary<string, Color> _markerColors = new();
        /// <summary>
        /// Only grows; a colour is added when it is first handed out and is never released.
        /// </summary>
        private readonly HashSet<Color> _usedColors = new();

        // Paleta inicial de cores (alto contraste)
        private readonly List<Color> _palette = new()
        {
            Colors.DeepSkyBlue, Colors.LimeGreen, Colors.Yellow,
            Colors.Orange, Colors.MediumPurple, Colors.Cyan,
            Colors.Magenta, Colors.Gold, Colors.SpringGreen,
            Colors.Coral, Colors.DodgerBlue, Colors.HotPink
        };

        /// <summary>
        /// Cor da Base
        /// </summary>
        private readonly Color _baseColor = Colors.Red;

        /// <summary>
        /// Throws only for a null map, and registers the layer at once, so each manager instance
        /// adds its own layer to the map.
        /// </summary>
        public MapMarkerManager(MapControl map, string layerName = "Markers")
        {
            _map = map ?? throw new ArgumentNullException(nameof(map));
            _layerName = layerName;

            // _features is empty at this point; UpdateFeatures later gives the layer a new
            // provider, so after the first change _provider is no longer the layer's data source.
            _provider = new MemoryProvider(_features.SelectMany(x => x.Features));
            // With no layer style, drawing is left to the styles set on each feature by SetStyles
            // and SetHeadingStyle.
            _layer = new Layer
            {
                Name = _layerName,
                DataSource = _provider,
                Style = null
            };

            _map.Map.Layers.Add(_layer, 0);
        }

        /// <summary>
        /// Layer
        /// </summary>
        public Layer Layer => _layer;


        /// <summary>
        /// Verifica se id existe em _features
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public bool Added(string id) => _features.Any(x => x.Id == id);

        /// <summary>
        /// Tenta mapear o IFeature -> id do marker
        /// </summary>
        public bool TryGetIdFromFeature(IFeature feature, out string? id)
        {
            // Searches only the point and arrow features held in each marker's Features list, so
            // trail and prediction features give false. Features is rebuilt on every UpdateData,
            // so a feature taken before the last update no longer matches.
            var match = _features.FirstOrDefault(x => x.Features.Contains(feature));
            if (match != null)
            {
                id = match.Id;
                return true;
            }
            id = null;
            return false;
        }

        /// <summary>
        /// Set Marker Focused
        /// </summary>
        public void SetMarkerFocused(string id, bool focused)
        {
            // All markers are cleared first, so at most one marker is focused; an unknown id, or
            // focused set to false, simply leaves every marker unfocused.
            ClearMarkerFocused();
            var marker = _features.FirstOrDefault(x => x.Id == id);
            if (marker is not null) marker.Focused = focused;
        }

        /// <summary>
        /// Remove Focucsed into _features
        /// </summary>
        public void ClearMarkerFocused() => _features.ForEach(f => f.Focused = false);

        /// <summary>
        /// Atualiza features no layer
        /// </summary>
        private void UpdateFeatures()
        {
            // Called after every add, update and remove, so the shared layer always shows the
            // current Features of all markers, in their order in _features.
            _layer.DataSource = new MemoryProvider(_features.SelectMany(x => x.Features));
            _layer.DataHasChanged();
            _map.Refresh();
        }

        /// <summary>
        /// Traz os marcadores (o layer) para o topo da pilha de camadas.
        /// Deve ser chamado sempre que você criar/ajustar bases de mapa (tiles/WMS/relevo)
        /// para garantir que os marcadores não fiquem no fundo.
        /// </summary>
        public void BringMarkersToFront()
        {
            var layers = _map.Map?.Layers;
            if (layers == null) return;

            // Remove followed by Add is the whole reordering step; the layer, its data source and
            // its features are not changed.
            if (layers.Contains(_layer))
            {
                // move o layer para o fim da coleção = topo de renderização
                layers.Remove(_layer);
                layers.Add(_layer, 0);
                _map.Refresh();
            }
        }

        /// <summary>
        /// Cria novo marker
        /// </summary>
        public void AddMarker(string id,
                              bool isBase,
                              double? lat = null,
                              double? lon = null,
                              double? heading = null,
                              Color? color = null,
                              string? label = null,
                              StatusOperacao? status = null,
                              bool? pulv = null,
                              bool center = false)
        {
            // A null, empty or whitespace id is ignored, so no marker, colour or layer is created
            // for it.
            if (string.IsNullOrWhiteSpace(id)) return;

            // The id fallback is used only for new markers; for an existing one the raw label is
            // passed, and null keeps the current label.
            var labelText = label ?? id;
            var marker = _features.FirstOrDefault(x => x.Id == id);

            //Existe? Update : Add
            if (marker != null) marker.UpdateData(lat, lon, heading, label, color, pulv, status);
            else
            {
                // An explicit colour skips GetColorForMarker, so no palette slot is reserved for
                // this id. A missing status becomes the enum value 0, and a missing position
                // becomes 0,0.
                marker = new()
                {
                    Id = id,
                    Features = new(),
                    Color = color ?? GetColorForMarker(id, isBase),
                    Heading = heading ?? 0,
                    Lat = lat ?? 0,
                    Lon = lon ?? 0,
                    Label = labelText,
                    Seta = new(),
                    Status = status ?? 0,
                    Pulverizando = pulv ?? false,
                    Focused = false
                };

                //Criar Trajetória
                marker.CreateTrajectory(_map);

                // CreateTrajectory has to come first because UpdateData may draw on the trail
                // layer. This call passes no lat or lon, so no trail segment is added yet and
                // Position stays null.
                marker.UpdateData();
                _features.Add(marker);
            }

            // Runs for both the new and the updated marker; centering afterwards uses the freshly
            // rebuilt Point.
            UpdateFeatures();

            //Centralizar
            if (center) _map.Map?.Navigator?.CenterOn(marker.Point.Point);
        }

        /// <summary>
        /// Atualiza posição de um marcador existente
        /// </summary>
        public void UpdateMarkerPosition(string id,
                                         double? lat = null,
                                         double? lon = null,
                                         double? heading = null,
                                         List<double[]> predict = null)
        {
            // Unlike AddMarker, an unknown id is not created here; the call just returns.
            if (string.IsNullOrWhiteSpace(id)) return;

            // Localiza marcador existente
            var marker = _features.FirstOrDefault(x => x.Id == id);
            if (marker == null) return;

            // Passing lat or lon adds one trail segment even when the coordinates have not
            // changed. Passing predict replaces the dashed path, and null keeps the old one.
            marker.UpdateData(lat, lon, heading, predict: predict);

            // Atualiza provider e força redesenho
            UpdateFeatures();
        }

        /// <summary>
        /// Atualiza status e se esta pulverizando de um marcador existente
        /// </summary>
        public void UpdateMarkerInfo(string id,
                                     StatusOperacao? status = null,
                                     bool? pulv = null)
        {
            if (string.IsNullOrWhiteSpace(id)) return;

            // Localiza marcador existente
            var marker = _features.FirstOrDefault(x => x.Id == id);
            if (marker == null) return;

            // No lat or lon is passed, so no trail segment is added; a changed spraying flag only
            // affects the style of segments drawn on later position updates.
            marker.UpdateData(status: status, pulverizando: pulv);

            // Atualiza provider e força redesenho
            UpdateFeatures();
        }

        /// <summary>
        /// Remove um marcador pelo id
        /// </summary>
        public void RemoveMarker(string id)
        {
            var marker = _features.FirstOrDefault(x => x.Id == id);
            if (marker == null) return;

            // The marker's point and arrow leave the shared layer and its trail and prediction
            // layers leave the map, so adding the id again creates one new pair; its colour entry
            // in _markerColors is kept.
            _features.Remove(marker);
            marker.RemoveTrajectory(_map);
            UpdateFeatures();
        }

        /// <summary>
        /// Cor para o Marker e mantém as cores dos demais exclusivo de cada um
        /// </summary>
        public Color GetColorForMarker(string markerId, bool isBase = false)
        {
            // The base colour is returned without being recorded, so bases do not use up palette
            // slots and all bases share red.
            if (isBase)
                return _baseColor;

            // Já tem cor atribuída
            if (_markerColors.TryGetValue(markerId, out var existing))
                return existing;

            // Pega a próxima cor disponível
            var color = GetNextAvailableColor();
            // Recording happens only on first request, so later calls for the same id return the
            // same colour even after the palette runs out.
            _markerColors[markerId] = color;
            _usedColors.Add(color);

            return color;
        }

        private Color GetNextAvailableColor()
        {
            // Pega a primeira cor livre na paleta
            var free = _palette.FirstOrDefault(c => !_usedColors.Contains(c));
            // default(Color) is all zero, and no palette entry equals it, so default here means
            // every palette colour is already used. For example, the first marker gets DeepSkyBlue
            // and the second gets LimeGreen.
            if (free != default) return free;

            // Se acabou, gera uma cor variando o matiz em passos de 47°
            int count = _markerColors.Count + 1;
            // The hue depends only on the count of assigned ids. With all 12 palette colours
            // taken, the 13th id gives count 13, 13*47 = 611, and 611 % 360 = 251°. Because 47 and
            // 360 share no factor, hues repeat only after 360 steps.
            double hue = (count * 47) % 360;

            return ColorFromHsv(hue, 0.9, 0.9);
        }

        private Color ColorFromHsv(double hue, double saturation, double value)
        {
            // hi selects the 60° sector and f the position within it. For hue 251, hue/60 = 4.183,
            // so hi = 4 and f = 0.183.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value *= 255;

            // Casts truncate. With value 0.9*255 = 229.5 and saturation 0.9, v = 229, p = 22, q =
            // 191 and t = 60.
            byte v = (byte)value;
            byte p = (byte)(value * (1 - saturation));
            byte q = (byte)(value * (1 - f * saturation));
            byte t = (byte)(value * (1 - (1 - f) * saturation));

            // Each sector orders v, p, q and t as R, G, B. Sector 4 with the numbers above gives
            // (60, 22, 229), a blue-violet.
            return hi switch
            {
                0 => Color.FromArgb(255, v, t, p),
                1 => Color.FromArgb(255, q, v, p),
                2 => Color.FromArgb(255, p, v, t),
                3 => Color.FromArgb(255, p, q, v),
                4 => Color.FromArgb(255, t, p, v),
                _ => Color.FromArgb(255, v, p, q),
            };
        }

        /// <summary>
        /// Modelo de dados no Dictionary
        /// </summary>
        public class MapMarkerDictionaryModel
        {
            /// <summary>
            /// The key shared with _markerColors; it also names this marker's trail and prediction
            /// layers.
            /// </summary>
            public string Id { get; set; }
            public bool Focused { get; set; }
            public bool Pulverizando { get; set; }
            /// <summary>
            /// Replaced by a new PointFeature on every UpdateData; AddMarker centres on its
            /// coordinate.
            /// </summary>
            public PointFeature Point { get; set; }
            /// <summary>
            /// Holds the point followed by the arrow segments. Every UpdateData clears and refills
            /// it, and the manager's layer draws exactly this list.
            /// </summary>
            public List<IFeature> Features { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
            public double Heading { get; set; }
            public string Label { get; set; }
            public Color Color { get; set; }
            public StatusOperacao Status { get; set; }
            /// <summary>
            /// Holds the arrow shaft and, when a head is drawn, its two wings; UpsertHeadingFeature
            /// rebuilds it from Heading and Color.
            /// </summary>
            public List<GeometryFeature> Seta { get; set; }

            //Vars para criação da trajetória
            private MemoryProvider _trajProvider;
            /// <summary>
            /// Null until CreateTrajectory runs; UpdateRoverPosition uses it without a check.
            /// </summary>
            private Layer _trajLayer;
            /// <summary>
            /// Only grows: each position update appends one segment, so n updates leave n segments
            /// in the trail.
            /// </summary>
            private List<IFeature> _trajFeatures = new();
            /// <summary>
            /// The last trail vertex in spherical-mercator coordinates; null until the first
            /// segment is drawn.
            /// </summary>
            public NetTopologySuite.Geometries.Coordinate Position { get; set; }

            //Vars para criação da trajetória do predict(roda imaginario, usado com Percepção Remota)
            private MemoryProvider _predProvider;
            private Layer _predLayer;

            /// <summary>
            /// Holds at most one feature, because UpdatePredictTrajectory clears it before adding
            /// the new line.
            /// </summary>
            private List<IFeature> _predFeatures = new();

            //Criar trajetória deste marker
            public void CreateTrajectory(MapControl map)
            {
                // Must run before any UpdateData that carries lat or lon, because
                // UpdateRoverPosition writes to _trajLayer directly. Running it twice for one
                // marker adds a second pair of layers.
                _trajProvider = new MemoryProvider(_trajFeatures);
                _trajLayer = new Layer
                {
                    Name = "traj_" + Id,
                    DataSource = _trajProvider,
                    Style = null
                };
                map.Map.Layers.Add(_trajLayer, 0);


                _predProvider = new MemoryProvider(_predFeatures);
                _predLayer = new Layer
                {
                    Name = "pred_" + Id,
                    DataSource = _predProvider,
                    Style = null
                };
                map.Map.Layers.Add(_predLayer, 0);
            }

            //Remover do mapa as camadas que CreateTrajectory criou
            public void RemoveTrajectory(MapControl map)
            {
                map.Map.Layers.Remove(_trajLayer);
                map.Map.Layers.Remove(_predLayer);
            }


            /// <summary>
            /// Lista de Coordenadas para exibir Predict no mapa
            /// </summary>
            public List<double[]> Predict { get; set; }

            /// <summary>
            /// Atualiza dados
            /// </summary>
            public void UpdateData(double? lat = null,
                    double? lon = null,
                    double? heading = null,
                    string? label = null,
                    Color? color = null,
                    bool? pulverizando = null,
                    StatusOperacao? status = null,
                    List<double[]> predict = null)
            {
                // Features is emptied first, so the point and arrow always reflect the state after
                // this call. Each argument left null keeps its stored value, which lets the
                // manager update position, info or looks on their own.
                Features.Clear();

                //Valores existem? popula ou mantem o mesmo
                if (lat.HasValue) Lat = lat.Value;
                if (lon.HasValue) Lon = lon.Value;
                if (heading.HasValue) Heading = heading.Value;
                if (label != null) Label = label;
                if (color.HasValue) Color = color.Value;
                if (status.HasValue) Status = status.Value;
                if (pulverizando.HasValue) Pulverizando = pulverizando.Value;
                // Only a non-null list replaces Predict, and only that case redraws the dashed
                // path below.
                if (predict != null) Predict = predict;

                //Converte coord
                var (x, y) = SphericalMercator.FromLonLat(Lon, Lat);

                //Ponto do rover
                var worldCenter = new MPoint(x, y);
                // The arrow is built from the updated Heading and Color before the point, and
                // SetStyles needs the new Point to exist, so this order matters.
                UpsertHeadingFeature(worldCenter, withArrowHead: true);
                Point = new PointFeature(worldCenter);
                SetStyles();
                // After Features is filled, a trail segment is added only when lat or lon was
                // passed as an argument, not when the values changed. None of these steps
                // refreshes the map; the redraw comes from the manager's UpdateFeatures that
                // follows.
                Features.Add(Point);

                //Adiciona o Heading
                Seta.ForEach(f => Features.Add(f));

                //Trajetoria
                if (lat != null || lon != null) UpdateRoverPosition();

                //Predict
                if (predict != null) UpdatePredictTrajectory();
            }

            /// <summary>
            /// Desenha Heading, em formato de Seta, apontando na direção do heading (0 = Norte).
            /// </summary>
            private void UpsertHeadingFeature(MPoint centerWorld, bool withArrowHead = true)
            {
                // Cleared first so that exactly one arrow exists per marker after each update.
                Seta.Clear();

                // Escala visual da seta em "metros" do mundo do mapa
                double worldScale = 1.0; // 1 == escala natural
                // Lengths are in spherical-mercator units, so the arrow has a fixed size on the
                // ground and shrinks on screen as the map zooms out.
                double lengthMetros = 9 * worldScale;
                double headSizeMetros = 6 * worldScale;

                // heading 0 = Norte (para cima)
                double headingRad = Heading * Math.PI / 180.0;

                // vetor da haste
                double dx = lengthMetros * Math.Sin(headingRad);
                // Heading is in degrees clockwise from north. For heading 90, dx = 9 and dy ≈ 0,
                // so the tip sits 9 units east of the centre; for heading 0 it sits 9 units north.
                double dy = lengthMetros * Math.Cos(headingRad);

                // ponta (tip) = centro + vetor
                var tip = new MPoint(centerWorld.X + dx, centerWorld.Y + dy);

                // The shaft runs from the marker centre to the tip, so the arrow starts at the
                // point and extends outward.
                var shaft = new LineString(new[]
                {
                    new NetTopologySuite.Geometries.Coordinate(centerWorld.X, centerWorld.Y),
                    new NetTopologySuite.Geometries.Coordinate(tip.X, tip.Y)
                });
                var shaftFeature = new GeometryFeature { Geometry = shaft };
                SetHeadingStyle(shaftFeature, Color);
                Seta.Add(shaftFeature);

                // ponta de seta (V nas duas laterais da ponta)
                if (withArrowHead)
                {
                    // Each wing points back from the tip, 25° to either side of the reverse
                    // heading. For heading 0, backAngle is 180° and the wings use 155° and 205°.
                    double backAngle = headingRad + Math.PI; // apontando para trás da direção atual
                    double wing = (Math.PI / 180.0) * 25.0;  // 25° cada ala

                    // For heading 0, sin 155° ≈ 0.423 and cos 155° ≈ −0.906, so this wing ends
                    // about (2.54, −5.44) from the tip.
                    double hx1 = headSizeMetros * Math.Sin(backAngle - wing);
                    double hy1 = headSizeMetros * Math.Cos(backAngle - wing);
                    var wingLeftEnd = new MPoint(tip.X + hx1, tip.Y + hy1);
                    var armLeft = new LineString(new[]
                    {
                        new NetTopologySuite.Geometries.Coordinate(tip.X, tip.Y),
                        new NetTopologySuite.Geometries.Coordinate(wingLeftEnd.X, wingLeftEnd.Y)
                    });

                    // The mirror of the first wing: for heading 0 it ends about (−2.54, −5.44)
                    // from the tip, closing the V below the tip.
                    double hx2 = headSizeMetros * Math.Sin(backAngle + wing);
                    double hy2 = headSizeMetros * Math.Cos(backAngle + wing);
                    var wingRightEnd = new MPoint(tip.X + hx2, tip.Y + hy2);
                    var armRight = new LineString(new[]
                    {
                        new NetTopologySuite.Geometries.Coordinate(tip.X, tip.Y),
                        new NetTopologySuite.Geometries.Coordinate(wingRightEnd.X, wingRightEnd.Y)
                    });

                    var armLeftFeature = new GeometryFeature { Geometry = armLeft };
                    var armRightFeature = new GeometryFeature { Geometry = armRight };
                    SetHeadingStyle(armLeftFeature, Color);
                    SetHeadingStyle(armRightFeature, Color);

                    Seta.Add(armLeftFeature);
                    Seta.Add(armRightFeature);
                }
            }

            /// <summary>
            /// Handles both a null and a filled Styles collection, so each segment always ends up
            /// with exactly this one style.
            /// </summary>
            private static void SetHeadingStyle(GeometryFeature f, System.Windows.Media.Color wpfColor)
            {
                if (f.Styles == null) f.Styles = new List<Mapsui.Styles.IStyle>();
                else f.Styles.Clear();

                // The alpha of the WPF colour is ignored; arrows are always drawn with alpha 230.
                var strokeColor = new Mapsui.Styles.Color(
                    wpfColor.R,
                    wpfColor.G,
                    wpfColor.B,
                    230
                );

                f.Styles.Add(new VectorStyle
                {
                    Line = new Mapsui.Styles.Pen(strokeColor, 2), 
                    Outline = null                                // não queremos precisa de borda
                });
            }

            /// <summary>
            /// UpdateData calls this without an argument, so the rings use their base scales of
            /// 0.55, 0.95 and 1.4.
            /// </summary>
            private void SetStyles(double pulseFactor = 1)
            {
                if (Point.Styles == null) Point.Styles = new List<IStyle>();
                else Point.Styles.Clear();

                // Verifica qual marker existe e qual o Status dele
                var statusVisual = GetStatusVisual();
                // For known statuses this is the fixed status colour, not the marker's own Color,
                // so markers with the same status share a point colour and differ only in arrow
                // and trail colour.
                var markerColor = statusVisual.color;
                var emoji = statusVisual.emoji;
                var labelBg = statusVisual.labelBg;

                // CORE do marcador (ponto sólido)
                Point.Styles.Add(new SymbolStyle
                {
                    SymbolScale = 0.22,
                    Fill = new Mapsui.Styles.Brush(markerColor),
                    Outline = null
                });

                // CAMADAS DE ONDA CIRCULAR
                Point.Styles.Add(new SymbolStyle
                {
                    SymbolScale = pulseFactor * 0.55,
                    Fill = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(markerColor.R, markerColor.G, markerColor.B, 120)),
                    Outline = null
                });

                // The rings widen while alpha falls from 120 to 70 to 30, drawn over the solid
                // core at scale 0.22, which gives a fading halo around the point.
                Point.Styles.Add(new SymbolStyle
                {
                    SymbolScale = pulseFactor * 0.95,
                    Fill = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(markerColor.R, markerColor.G, markerColor.B, 70)),
                    Outline = null
                });

                Point.Styles.Add(new SymbolStyle
                {
                    SymbolScale = pulseFactor * 1.4,
                    Fill = new Mapsui.Styles.Brush(new Mapsui.Styles.Color(markerColor.R, markerColor.G, markerColor.B, 30)),
                    Outline = null
                });

                // LABEL com fundo atrás e não por cima do emoji
                if (!string.IsNullOrWhiteSpace(Label))
                {
                    // The emoji follows the label after a space; when the status yields no emoji,
                    // the label is shown alone.
                    var lblText = string.IsNullOrEmpty(emoji) ? Label : $"{Label} {emoji}";

                    // When the status gives no background, a translucent black of alpha 140 is
                    // used. Label and emoji share the one emoji-capable font.
                    Point.Styles.Add(new LabelStyle
                    {
                        Text = lblText,
                        ForeColor = Mapsui.Styles.Color.White,
                        BackColor = new Mapsui.Styles.Brush(labelBg ?? new Mapsui.Styles.Color(0,0,0,140)), // fundo atrás
                        Offset = new Offset(0, -30), 
                        Font = new Mapsui.Styles.Font { FontFamily = "Segoe UI Emoji", Size = 18 }
                    });
                }
            }

            /// <summary>
            /// Retorna o status atual, baseado nele ele do backgroupd ao Icone, fundo e emoji
            /// </summary>
            private (Mapsui.Styles.Color color, string emoji, Mapsui.Styles.Color? labelBg) GetStatusVisual()
            {
                // Starts from the marker's own colour, including its alpha; each listed status
                // below replaces it with a fixed colour, emoji and label background.
                string emoji = "";
                Mapsui.Styles.Color? labelBg = null;
                Mapsui.Styles.Color markerColor = new Mapsui.Styles.Color(Color.R, Color.G, Color.B, Color.A);

                switch (Status)
                {
                    case StatusOperacao.SemInformação:
                        emoji = "⏳";
                        markerColor = new Mapsui.Styles.Color(150, 150, 150, 255);
                        labelBg = new Mapsui.Styles.Color(60, 60, 60, 160);
                        break;

                    case StatusOperacao.ModoDeTeste:
                        emoji = "🔧";
                        markerColor = new Mapsui.Styles.Color(40, 120, 255, 255);
                        labelBg = new Mapsui.Styles.Color(100, 160, 255, 140);
                        break;

                    case StatusOperacao.Operacao:
                        emoji = "🎯";
                        markerColor = new Mapsui.Styles.Color(160, 70, 255, 255);
                        labelBg = new Mapsui.Styles.Color(180, 120, 255, 140);

                        break;

                    case StatusOperacao.Ocioso:
                        emoji = "💤";
                        markerColor = new Mapsui.Styles.Color(0, 110, 140, 255);     
                        labelBg = new Mapsui.Styles.Color(0, 150, 180, 140);
                        break;

                    case StatusOperacao.Iniciado:
                        emoji = "▶";
                        markerColor = new Mapsui.Styles.Color(0, 220, 40, 255);
                        labelBg = new Mapsui.Styles.Color(0, 200, 30, 140);
                        break;

                    case StatusOperacao.Interrompido:
                        emoji = "⏸";
                        markerColor = new Mapsui.Styles.Color(255, 180, 0, 255);
                        labelBg = new Mapsui.Styles.Color(255, 210, 80, 140);
                        break;

                    case StatusOperacao.Finalizado:
                        emoji = "✔";
                        markerColor = new Mapsui.Styles.Color(0, 150, 60, 255);
                        labelBg = new Mapsui.Styles.Color(0, 130, 50, 140);
                        break;

                    case StatusOperacao.Erro:
                        emoji = "⛔";
                        markerColor = new Mapsui.Styles.Color(220, 40, 40, 255);
                        labelBg = new Mapsui.Styles.Color(120, 0, 0, 190);
                        break;

                    // Any other status keeps the marker's own colour, shows no emoji and leaves
                    // labelBg null, so SetStyles falls back to its default background.
                    default:
                        emoji = "";
                        break;
                }

                return (markerColor, emoji, labelBg);
            }


            /// <summary>
            /// Called once for each new segment, so each segment keeps the spraying state it had
            /// when it was drawn, and the trail shows where spraying happened.
            /// </summary>
            private Mapsui.Styles.VectorStyle CreateTrajectoryStyle()
            {
                // Spraying segments are opaque and 4 wide; the others use alpha 180 and width 2,
                // both in the marker's own colour.
                if (Pulverizando) {

                    //Mais forte
                    return new Mapsui.Styles.VectorStyle
                    {
                        Line = new Mapsui.Styles.Pen(
                            Mapsui.Styles.Color.FromArgb(
                                255,
                                Color.R,
                                Color.G,
                                Color.B),
                            4)
                    };

                } else {

                    //Transparente
                    return new Mapsui.Styles.VectorStyle
                    {
                        Line = new Mapsui.Styles.Pen(
                            Mapsui.Styles.Color.FromArgb(
                                180,
                                Color.R,
                                Color.G,
                                Color.B),
                            2)
                    };
                }

            }


            /// <summary>
            /// Atualiza a posição do rover no mapa, adicionando um segmento de trajetória entre a posição anterior e a atual.
            /// </summary>
            public void UpdateRoverPosition()
            {
                // Reads the stored Lat and Lon, which UpdateData has already updated from its
                // arguments.
                var (x, y) = SphericalMercator.FromLonLat(Lon, Lat);

                //Se primeira vez, confunde os pontos
                var current = new NetTopologySuite.Geometries.Coordinate(x, y);
                // On the first call the segment has zero length, from the current point to itself,
                // and it only sets the start point for the next segment.
                if (Position == null) Position = current;

                // Monta segmento da posição anterior até a atual
                var line = new LineString(new[] { Position, current });
                var feature = new GeometryFeature { Geometry = line };

                // Tags each segment with its marker id and a "1" or "0" spraying flag as feature
                // attributes.
                feature["RoverId"] = Id;
                feature["Pulverizando"] = Pulverizando ? "1" : "0"; // opcional
                feature.Styles.Add(CreateTrajectoryStyle());
                _trajFeatures.Add(feature);
                // A new provider over the whole growing list is assigned, so the layer always
                // holds the full trail from the first position.
                _trajLayer.DataSource = new MemoryProvider(_trajFeatures);
                _trajLayer.DataHasChanged();

                // Atualiza a posição "anterior" para a atual
                Position = current;
            }

            public void UpdatePredictTrajectory()
            {
                // With fewer than two points it returns before clearing, so the previously drawn
                // dashed path stays on the map.
                if (_predLayer == null || Predict == null || Predict.Count < 2)
                    return;

                // Limpa segmentos antigos
                _predFeatures.Clear();

                // Monta todos os pontos
                var coords = new List<Coordinate>();

                foreach (var ponto in Predict)
                {
                    // Each entry is read as longitude first, then latitude, and needs at least two
                    // elements; for example [-47.1, -22.5] means longitude -47.1 and latitude
                    // -22.5.
                    double lon = ponto[0];
                    double lat = ponto[1];
                    var (x, y) = SphericalMercator.FromLonLat(lon, lat);
                    coords.Add(new Coordinate(x, y));

                }

                if (coords.Count < 2)
                    return;

                // Monta a geometria única com todos os pontos
                var predLine = new LineString(coords.ToArray());

                // All points form one LineString, so the path is replaced as a whole instead of
                // growing like the trail.
                var feature = new GeometryFeature { Geometry = predLine };
                feature["RoverId"] = Id;
                feature["Tipo"] = "Predict"; // Marca como trajetória preditiva

                feature.Styles.Add(CreatePredictStyle());

                // After this, _predFeatures holds only the new path, and the layer gets a fresh
                // provider over it.
                _predFeatures.Add(feature);

                // Atualiza o layer
                _predLayer.DataSource = new MemoryProvider(_predFeatures);
                _predLayer.DataHasChanged();
            }


            /// <summary>
            /// The same dashed lime line is used for every marker, whatever the marker's colour or
            /// spraying state.
            /// </summary>
            private IStyle CreatePredictStyle()
            {
                return new VectorStyle
                {
                    Line = new Mapsui.Styles.Pen
                    {
                        Color = Mapsui.Styles.Color.Lime, // verde para predict
                        Width = 2,
                        PenStyle = Mapsui.Styles.PenStyle.Dash // tracejado!
                    }
                };
            }

        }

        public enum MarkerStatus
        {
            Normal,
            Warning,
            Error,
            Offline
        }

        /// <summary>
        /// Carries only the marker id, the same key used by _features, _markerColors and
        /// TryGetIdFromFeature.
        /// </summary>
        public class MarkerClickedEventArgs : EventArgs
        {
            public string MarkerId { get; }

            public MarkerClickedEventArgs(string markerId)
            {
                MarkerId = markerId;
            }
        }
    }
}
