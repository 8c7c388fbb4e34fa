/*
 * Rover modules as the telemetry reports them: health, mandatory and in-use flags, the mapped
 * devices on the bus, drivers, battery buses and pin readings.
 */
using AgroBase.Models.Enums;

namespace AgroBase.Models.Modules
{
    public class OperacaoModulosMandatoriosModel
    {
        public T_Code Dispositivo { get; set; }
        public bool Mandatorio { get; set; }
        public bool Utilizar { get; set; }
        /// <summary>
        /// Starts empty, so it can be read without a null check. Each value says whether the
        /// component under that key is in use.
        /// </summary>
        public Dictionary<string, bool> ComponentesEmUso { get; set; } = new();
    }

    /// <summary>
    /// Health of a module, with one entry per component in saude_individual.
    /// </summary>
    public class ModuloSaudeModel
    {
        /// <summary>
        /// Uses the same T_Code enum as commands and mandatory-module entries, so entries can be
        /// matched by module code.
        /// </summary>
        public T_Code modulo { get; set; }
        public StatusModulo status { get; set; }
        public double saude { get; set; }
        /// <summary>
        /// Nullable, unlike the dictionary above: a reading may leave reasons, components or
        /// conditions out, so check for null before iterating.
        /// </summary>
        public List<string>? motivos { get; set; }
        public List<ComponenteSaudeModel>? saude_individual { get; set; }
        public List<CondicaoOperacionalModel>? condicoes_operacionais { get; set; }
    }

    public class ComponenteSaudeModel
    {
        public string label { get; set; }
        /// <summary>
        /// Same StatusModulo scale as the module entry, so a component's status can be compared
        /// directly with its module's.
        /// </summary>
        public StatusModulo status { get; set; }
        public double saude { get; set; }
        public List<string>? motivos { get; set; }
    }

    public class CondicaoOperacionalModel
    {
        public string descricao { get; set; }
        /// <summary>
        /// Typed as object, so a condition can carry a number, text or nested value. After JSON
        /// deserialization its runtime type depends on the serializer, so check it before casting.
        /// </summary>
        public object? valor { get; set; }
        public double severidade { get; set; }
    }

    public class DispositivoMapeadoModel
    {
        public T_Code Dispositivo { get; set; }
        public string Mod_ID { get; set; }
        public double VelocidadeBarramento { get; set; }
        public double Latencia { get; set; }
    }

    public class DriverModel
    {
        public string ID { get; set; }
        public bool Iniciado { get; set; }
        public double Tensao { get; set; }
        public double Corrente_Motor { get; set; }
        public double Corrente_Barramento { get; set; }
        public double CicloTrabalho { get; set; }
        public double TemperaturaDriver { get; set; }
        public double RPM_Roda { get; set; }
    }

    public class BarramentoModel
    {
        public string ID { get; set; }
        public double Corrente { get; set; }
        public double Tensao { get; set; }
        public double Potencia { get; set; }
        public double Energia { get; set; }
        public double Temperatura { get; set; }
    }

    public class ValorLeituraModel
    {
        public FuncoesPinout funcao { get; set; }
        /// <summary>
        /// May be null, so read the value as atual?.valor.
        /// </summary>
        public LeituraModel? atual { get; set; }
    }

    public class LeituraModel
    {
        /// <summary>
        /// Untyped for the same reason as CondicaoOperacionalModel.valor: inspect the runtime type
        /// before use.
        /// </summary>
        public object? valor { get; set; }
    }
}
