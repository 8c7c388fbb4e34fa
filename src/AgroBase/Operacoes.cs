/*
 * Operation messages exchanged with each rover as JSON: its parameters (the rover entry kept by
 * the base), the telemetry reading it sends, and the commands the base sends it.
 */
using AgroBase.Models.Enums;
using AgroBase.Models.Modules;
using OperationControl.Controls;

namespace AgroBase.Models.Operacoes
{
    /// <summary>
    /// A rover in the network: its id, its operation parameters and its last reading.
    /// </summary>
    public class OperacaoParametrosModel
    {
        public string RoverId { get; set; }
        public bool Configurado { get; set; }
        public bool Alive { get; set; }
        public string? Descricao { get; set; }
        /// <summary>
        /// Nullable, so an entry can exist before a mode is chosen; check HasValue before use.
        /// </summary>
        public ModoOperacao? Modo { get; set; }
        public int QtdCamerasSolo { get; set; }
        public int QtdBicos { get; set; }
        public double CapacidadeReservatorio { get; set; }
        public OperacaoParametrosControleModel? Controle { get; set; }
        /// <summary>
        /// Starts as an empty list but stays nullable. A JSON message that carries null here
        /// replaces the empty list with null, so guard before iterating.
        /// </summary>
        public List<OperacaoModulosMandatoriosModel>? ModulosMandatorios { get; set; } = new();
        public List<string>? ParametrosMandatorios { get; set; }
        public List<string>? RuasPercorrer { get; set; }
        public MapaFeatureCollectionModel? Mapa { get; set; }
        /// <summary>
        /// Starts as an empty reading, so a new rover entry has a reading to show or update before
        /// its first telemetry arrives.
        /// </summary>
        public OperacaoSensoriamentoLogModel DadosLeitura { get; set; } = new();
    }

    public class OperacaoParametrosControleModel
    {
        public bool MovimentoAutomatico { get; set; }
        public bool SonarAtivado { get; set; }
        public bool FrenagemAutomatica { get; set; }
        public bool PulverizadorAutomatico { get; set; }
        public int MovVelocidadeCErvasPercent { get; set; }
        public int MovVelocidadeSErvasPercent { get; set; }
        public int DirAnguloMaximo { get; set; }
        /// <summary>
        /// TiposControladorDirecional has a single member, Automatico_Visual, which is also its
        /// default 0. An unset or omitted value therefore still reads as that controller.
        /// </summary>
        public TiposControladorDirecional DirTipoMovimento { get; set; }
        public int DirVelocidadeMovimento { get; set; }
        public double AtuPercentualErvasBicoOn { get; set; }
        public double AtuPercentualErvasBicoOff { get; set; }
        public int AtuDuracaoAtuacao { get; set; }
        public double AtuAlturaAreaPulverizacao { get; set; }
        public double AtuPercentualInicioPulverizacao { get; set; }
        public double AtuPressaoLinha { get; set; }
    }

    /// <summary>
    /// One telemetry reading of a rover.
    /// </summary>
    public class OperacaoSensoriamentoLogModel
    {
        public DateTime Momento { get; set; }
        public DateTime TempoDecorrido { get; set; }
        public bool OperacaoIniciada { get; set; }
        public bool OperacaoLiberada { get; set; }
        public string? ErroOperacaoLiberada { get; set; }
        public bool Emergencia { get; set; }
        public ModoOperacao? Modo { get; set; }
        /// <summary>
        /// When a reading omits it, it defaults to member 0, SemInformação.
        /// </summary>
        public StatusOperacao StatusOperacao { get; set; }
        /// <summary>
        /// When omitted, it defaults to member 0 of StatusModulo, which is Inativo.
        /// </summary>
        public StatusModulo Status { get; set; }
        public double TempoAguardandoSeg { get; set; }
        /// <summary>
        /// Null when the reading carries no GNSS block. When set, it is the same GPSModel that
        /// GpsService fills.
        /// </summary>
        public GPSModel? Gps { get; set; }
        public OperacaoSensoriamentoLogTrajetoriaModel? Trajetoria { get; set; }
        public OperacaoControleModel? Controle { get; set; }
        public OperacaoBateriaModel? Bateria { get; set; }
        public OperacaoAtuadorModel? Atuador { get; set; }
        /// <summary>
        /// Movimentacao and Direcional share OperacaoDriversModel: one holds the drive axis and the
        /// other the steering axis. Each gives a mean reading plus per-driver data.
        /// </summary>
        public OperacaoDriversModel? Movimentacao { get; set; }
        public OperacaoDriversModel? Direcional { get; set; }
        public OperacaoImuModel? IMU { get; set; }
        public OperacaoLivoxLidarModel? LivoxLidar { get; set; }
        public OperacaoPerformanceModel? DadosPerformance { get; set; }
        /// <summary>
        /// Both dictionaries start empty. A reading that omits them still leaves them non-null,
        /// unless JSON sets them to null.
        /// </summary>
        public Dictionary<string, bool> Iniciados { get; set; } = new();
        public Dictionary<string, double> Temperaturas { get; set; } = new();
        /// <summary>
        /// Non-null by default, unlike the two nullable lists below. A reading without health
        /// entries still yields an empty list.
        /// </summary>
        public List<ModuloSaudeModel> ModulosSaude { get; set; } = new();
        public List<OperacaoModulosMandatoriosModel>? ModulosMandatorios { get; set; }
        public List<DispositivoMapeadoModel>? DispositivosMapeados { get; set; }
    }

    public class OperacaoSensoriamentoLogTrajetoriaModel
    {
        public string? StatusCarro { get; set; }
        public double PercentualRuaAtual { get; set; }
        public double PercentualOperacao { get; set; }
        public double DistanciaPercorrida { get; set; }
        public double DistanciaTotal { get; set; }
        public string? TempoEstimadoOperacao { get; set; }
        public double AnguloCaminho { get; set; }
        public bool NaMargemDoCorredor { get; set; }
        public double DistanciaEsquerda { get; set; }
        public double DistanciaDireita { get; set; }
        /// <summary>
        /// These three nested objects start as empty instances. Their fields read as zero or false
        /// rather than throwing when the reading omits them.
        /// </summary>
        public OperacaoCorredorModel CorredorAtual { get; set; } = new();
        public OperacaoPontoModel ProximoPonto { get; set; } = new();
        public OperacaoPontoModel PontoAtual { get; set; } = new();
    }

    public class OperacaoCorredorModel
    {
        public int Idx { get; set; }
        public bool Dentro { get; set; }
        public double DistanciaPercorridaCorredor { get; set; }
        public double DistanciaTotal { get; set; }
    }

    public class OperacaoPontoModel
    {
        public int idxPonto { get; set; }
        public bool Aproximando { get; set; }
        public double DistanciaAtual { get; set; }
    }

    /// <summary>
    /// The rover controller's state: steering angle, movement type, speed set point, the path it
    /// predicts and its spray nozzles.
    /// </summary>
    public class OperacaoControleModel
    {
        public double Angulo { get; set; }
        /// <summary>
        /// Defaults to Absoluto, member 0 of TipoMovimentoDirecional, when omitted.
        /// </summary>
        public TipoMovimentoDirecional TipoMovimento { get; set; }
        public double PercentualVelocidadeSPKmh { get; set; }
        /// <summary>
        /// Ordered list of latitude/longitude points. Null when the controller sends no predicted
        /// path.
        /// </summary>
        public List<OperacaoPontoGeograficoModel>? SimulacaoMPC { get; set; }
        public List<OperacaoBicoModel>? BicosAtuados { get; set; }
    }

    public class OperacaoPontoGeograficoModel
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
    }

    public class OperacaoBicoModel
    {
        public string ID { get; set; }
        public bool ComandoAtuar { get; set; }
        public double MediaNivelFluxo { get; set; }
        public double TempoAtuado { get; set; }
        public int Atuacoes { get; set; }
        public List<ValorLeituraModel>? ValoresLeituras { get; set; }
    }

    public class OperacaoBateriaModel
    {
        public double PorcentagemBateria { get; set; }
        public double TensaoInstantanea { get; set; }
        public double TempoEstimadoRestanteMinutos { get; set; }
        public List<BarramentoModel>? Barramentos { get; set; }
    }

    public class OperacaoAtuadorModel
    {
        public double PercentualReservatorio { get; set; }
        public double VolumeReservatorio { get; set; }
        public double PercentualErvasTerreno { get; set; }
        public double VazaoMedia { get; set; }
        public double VazaoInstantanea { get; set; }
        public double PressaoLinha { get; set; }
        /// <summary>
        /// Holds the pump command. LeituraComandoBomba below is a separate reading, so the two can
        /// disagree.
        /// </summary>
        public bool ComandoBomba { get; set; }
        public bool LeituraComandoBomba { get; set; }
        public double LeituraPotenciaBomba { get; set; }
        public Dictionary<string, bool> Iniciados { get; set; } = new();
    }

    /// <summary>
    /// The wheel drivers of one axis (movement or steering) and their mean reading.
    /// </summary>
    public class OperacaoDriversModel
    {
        public double VelocidadeMedia { get; set; }
        public double AnguloMedio { get; set; }
        public List<DriverModel>? Dados { get; set; }
    }

    public class OperacaoImuModel
    {
        public double InclinacaoLateral { get; set; }
        public double InclinacaoFrontal { get; set; }
    }

    public class OperacaoLivoxLidarModel
    {
        /// <summary>
        /// Starts empty, so a reading without detections still has a list to iterate.
        /// </summary>
        public List<LivoxBboxModel> bboxes { get; set; } = new();
    }

    public class OperacaoPerformanceModel
    {
        /// <summary>
        /// Nullable, so a metric that was not reported stays null instead of reading as 0.
        /// </summary>
        public double? CPU_load { get; set; }
        public double? CPU_temp { get; set; }
        public double? GPU_load { get; set; }
        public double? GPU_temp { get; set; }
        public double? RAM_usage { get; set; }
    }

    /// <summary>
    /// A command to a rover: a joystick button pressed on a device, or a stop, lever-arm,
    /// steering, movement or component command.
    /// </summary>
    public class OperacaoComandoBaseModel
    {
        public DateTime Momento { get; set; }
        /// <summary>
        /// An unset Dispositivo reads as controleOperacao, member 0 of T_Code.
        /// </summary>
        public T_Code Dispositivo { get; set; }
        /// <summary>
        /// An unset Tecla reads as Desligar, member 0 of BotoesJoystick. A command built without
        /// choosing a button therefore carries Desligar.
        /// </summary>
        public BotoesJoystick Tecla { get; set; }
        public bool Emergencia { get; set; }
        public bool Pausa { get; set; }
        public double LeverArmLateral { get; set; }
        /// <summary>
        /// When set, the whole rover entry travels with the command. That includes its DadosLeitura
        /// reading, which is a public property initialized to a reading.
        /// </summary>
        public OperacaoParametrosModel? Parametros { get; set; }
        public OperacaoComandoBaseControleModel? Controle { get; set; }
        public string? _comp_id { get; set; }
        /// <summary>
        /// Untyped, so the component value can be a bool, number or text. The receiver must check
        /// its type.
        /// </summary>
        public object? _comp_value { get; set; }
    }

    public class OperacaoComandoBaseControleModel
    {
        /// <summary>
        /// Set points for steering and speed. TipoMovimentoDirecional decides whether AnguloSP is
        /// absolute or relative, and defaults to Absoluto (0).
        /// </summary>
        public double AnguloSP { get; set; }
        public TipoMovimentoDirecional TipoMovimentoDirecional { get; set; }
        public double PercentualVelocidadeSP { get; set; }
    }
}
