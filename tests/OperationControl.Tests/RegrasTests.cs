/*
 * Checks program rules that need no broker or device: how GeoLeverArm moves a position by heading,
 * how telemetry and rover parameter JSON bind to the models with Newtonsoft.Json and survive a
 * round trip, and how GPSUtils converts NMEA coordinates and wraps angles.
 */
using AgroBase.Models;
using AgroBase.Models.Enums;
using AgroBase.Models.Operacoes;
using Newtonsoft.Json;
using Xunit;

namespace OperationControl.Tests;

public class RegrasTests
{
    /// <summary>
    /// Degrees of arc per metre on a sphere of radius 6378137 m: 180 / π / 6378137 ≈ 8.983e-6.
    /// </summary>
    private const double MetroEmGraus = 180.0 / Math.PI / 6378137.0;

    [Fact]
    public void LeverArmLevaAAntenaAoPontoDeReferenciaPeloRumo()
    {
        // Antenna 1 m ahead and 2 m to the right, heading north: the point is 1 m south, 2 m west.
        var (lat, lon) = new GeoLeverArm(1, 2, false, false).FixLeverArmLatLon_Fast(0, 0, 0);
        // Checked to 12 decimal places of a degree, about a tenth of a micrometre on the ground.
        Assert.Equal(-1 * MetroEmGraus, lat, 12);
        Assert.Equal(-2 * MetroEmGraus, lon, 12);

        // Heading east turns ahead into east and right into south.
        (lat, lon) = new GeoLeverArm(1, 2, false, false).FixLeverArmLatLon_Fast(0, 0, 90);
        Assert.Equal(2 * MetroEmGraus, lat, 12);
        Assert.Equal(-1 * MetroEmGraus, lon, 12);

        // Facing backwards and projecting out to the remote point both flip the step.
        (lat, _) = new GeoLeverArm(1, 0, false, true).FixLeverArmLatLon_Fast(0, 0, 0);
        Assert.Equal(MetroEmGraus, lat, 12);
        (lat, _) = new GeoLeverArm(1, 0, true, false).FixLeverArmLatLon_Fast(0, 0, 0);
        Assert.Equal(MetroEmGraus, lat, 12);

        // A metre east spans more longitude away from the equator.
        (_, lon) = new GeoLeverArm(0, 1, true, false).FixLeverArmLatLon_Fast(60, 0, 0);
        // At latitude 60° the cosine is 0.5, so 1 m east spans 1 / 0.5 = 2 metres' worth of
        // equatorial longitude, about 1.797e-5 degrees.
        Assert.Equal(2 * MetroEmGraus, lon, 9);
    }

    [Fact]
    public void TelemetriaDoRoverEhLidaComoOHandlerFaz()
    {
        var json = """
        {"Momento":"2026-01-01T10:00:00","OperacaoIniciada":true,"StatusOperacao":4,"Status":2,"Modo":1,
         "Gps":{"Latitude":-23.79,"Longitude":-46.63,"QualidadeFix":4,"AnguloCarroDefinido":87.5},
         "Trajetoria":{"PercentualOperacao":40,"CorredorAtual":{"Idx":2,"Dentro":true}},
         "Controle":{"Angulo":3.5,"SimulacaoMPC":[{"latitude":-23.79,"longitude":-46.63}]},
         "Atuador":{"PressaoLinha":30,"Iniciados":{"B01":true}},
         "LivoxLidar":{"bboxes":[{"cx":1,"cy":2,"cz":0,"d":1,"w":1,"h":1}]},
         "ModulosSaude":[{"modulo":"ATU","status":1,"saude_individual":[{"label":"B01","status":3}]}]}
        """;
        // Small integers bind to enums (StatusOperacao 4 to Operacao, Modo 1 to Automatico,
        // QualidadeFix 4 to RTK_Fixed, status 3 to Erro), and lower-case keys such as latitude,
        // bboxes and cy bind to members of those names.
        var leitura = JsonConvert.DeserializeObject<OperacaoSensoriamentoLogModel>(json)!;

        Assert.True(leitura.OperacaoIniciada);
        Assert.Equal(StatusOperacao.Operacao, leitura.StatusOperacao);
        Assert.Equal(ModoOperacao.Automatico, leitura.Modo);
        Assert.Equal(TiposCorrecaoGPS.RTK_Fixed, leitura.Gps!.QualidadeFix);
        Assert.Equal(87.5, leitura.Gps.AnguloCarroDefinido);
        Assert.Equal(2, leitura.Trajetoria!.CorredorAtual.Idx);
        Assert.Equal(-46.63, leitura.Controle!.SimulacaoMPC![0].longitude);
        Assert.True(leitura.Atuador!.Iniciados["B01"]);
        Assert.Equal(2, leitura.LivoxLidar!.bboxes[0].cy);
        Assert.Equal(StatusModulo.Erro, leitura.ModulosSaude[0].saude_individual![0].status);

        // Serializing, reading back and serializing again must give the same text, so nothing the
        // model writes is lost or changed when read.
        var ida_e_volta = JsonConvert.DeserializeObject<OperacaoSensoriamentoLogModel>(JsonConvert.SerializeObject(leitura))!;
        Assert.Equal(JsonConvert.SerializeObject(leitura), JsonConvert.SerializeObject(ida_e_volta));
    }

    [Fact]
    public void ParametrosDoRoverSubstituemAEntradaInteira()
    {
        var json = """
        {"RoverId":"R1","Configurado":true,"Modo":null,
         "Controle":{"DirAnguloMaximo":30,"DirTipoMovimento":0,"PulverizadorAutomatico":true,"AtuPressaoLinha":42.5},
         "ModulosMandatorios":[{"Dispositivo":"MOV","Mandatorio":true,"ComponentesEmUso":{"DF":true}}]}
        """;
        // A null Modo stays null, DirTipoMovimento 0 reads as Automatico_Visual, and Dispositivo
        // binds from the name MOV rather than a number.
        var parametros = JsonConvert.DeserializeObject<OperacaoParametrosModel>(json)!;

        Assert.Equal(("R1", true), (parametros.RoverId, parametros.Configurado));
        Assert.Null(parametros.Modo);
        Assert.Equal(TiposControladorDirecional.Automatico_Visual, parametros.Controle!.DirTipoMovimento);
        Assert.Equal(42.5, parametros.Controle.AtuPressaoLinha);
        Assert.True(parametros.ModulosMandatorios![0].ComponentesEmUso["DF"]);
        Assert.Equal(T_Code.MOV, parametros.ModulosMandatorios[0].Dispositivo);

        var ida_e_volta = JsonConvert.DeserializeObject<OperacaoParametrosModel>(JsonConvert.SerializeObject(parametros))!;
        Assert.Equal(JsonConvert.SerializeObject(parametros), JsonConvert.SerializeObject(ida_e_volta));
    }

    [Fact]
    public void CoordenadasNmeaEmGrausDecimais()
    {
        // For 2347.66704552 S with 2 degree digits: 23 + 47.66704552 / 60 = 23.79445076, negated
        // for south. The W longitude takes 3 degree digits: 46 + 38.29711708 / 60.
        Assert.Equal(-23.7944507587, GPSUtils.ConvertToDecimalDegrees("2347.66704552", "S", 2), 9);
        Assert.Equal(-46.638285285, GPSUtils.ConvertToDecimalDegrees("04638.29711708", "W", 3), 9);
        Assert.Equal(23.7944507587, GPSUtils.DmmToDecimal("2347.66704552", 2), 9);
        // A value too short to hold minutes, an empty string and unparseable text give NaN, NaN
        // and 0 rather than throwing.
        Assert.True(double.IsNaN(GPSUtils.DmmToDecimal("23", 2)));
        Assert.True(double.IsNaN(GPSUtils.ParseDouble("")));
        Assert.Equal(0, GPSUtils.ParseInt("x"));
        // Angles wrap by 360: -150 + 360 = 210 and 370 - 360 = 10.
        Assert.Equal(210, GPSUtils.NormalizarAngulo(30 - 180));
        Assert.Equal(10, GPSUtils.NormalizarAngulo(370));
    }
}
