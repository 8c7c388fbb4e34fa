/*
 * Enumerations shared with the rovers: module and port codes, module and operation states,
 * joystick buttons and the GNSS fix kinds. The numbers travel in the MQTT JSON messages.
 */
namespace AgroBase.Models.Enums
{
    /// <summary>
    /// Device or module a command or health entry refers to.
    /// </summary>
    public enum T_Code
    {
        controleOperacao,
        NavDirecional,
        NavPontual,
        navDefDistanciaLeverArmR,
        Atuador,
        Sensoriamento,
        CAM,
        CAM_FRONT,
        MOV,
        DIR,
        ATU,
        SEN,
        GPS,
        NPC,
        BAT,
        IMU,
        LVX,
        SNR
    }

    /// <summary>
    /// Port profile of a module component.
    /// </summary>
    public enum S_Code
    {
        BAT,
        TMP,
        BCN_CMD,
        PMP_CMD,
        BAR,
        FLX,
        RSV
    }

    public enum StatusModulo
    {
        Inativo,
        Ocioso,
        Conectado,
        Erro,
        Emergencia,
        ok,
        atencao,
        erro
    }

    public enum StatusOperacao
    {
        SemInformação,
        desconectado,
        Ocioso,
        Iniciado,
        Operacao,
        Pausado,
        AguardandoReinicio,
        Interrompido,
        Finalizado,
        ModoDeTeste,
        Erro
    }

    public enum ModoOperacao
    {
        Manual,
        Automatico
    }

    /// <summary>
    /// Zero is no direction: the manual control pad sends default when the stick is centred.
    /// </summary>
    public enum Direcao
    {
        Frente = 1,
        Tras,
        Esquerda,
        Direita
    }

    public enum TipoMovimentoDirecional
    {
        Absoluto,
        Relativo
    }

    public enum TiposControladorDirecional
    {
        Automatico_Visual
    }

    public enum BotoesJoystick
    {
        Desligar,
        Ligar,
        iniciarOperacao,
        pausarOperacao,
        modoSimulador,
        Referenciamento,
        RequisitarParametros,
        ParametrosAlterados,
        IniciarComParametros,
        Direita,
        Esquerda,
        Frente,
        Tras
    }

    public enum Estado
    {
        Desligado,
        Ligado
    }

    public enum FuncoesPinout
    {
        Action
    }

    /// <summary>
    /// The numbers are the GGA fix quality codes, which GpsService casts straight to this enum.
    /// </summary>
    public enum TiposCorrecaoGPS
    {
        NoFix = 0,
        Autonomous = 1,
        DGPS = 2,
        RTK_Fixed = 4,
        RTKFIXADO = RTK_Fixed,
        RTK = RTK_Fixed,
        RTK_Float = 5,
        RTKFlutuante = RTK_Float,
        Estimated = 6,
        Manual = 7
    }

    /// <summary>
    /// The numbers are the GSA fix mode codes.
    /// </summary>
    public enum TiposDimensaoCorrecaoGPS
    {
        SemFix = 1,
        Fix2D = 2,
        Fix3D = 3
    }
}
