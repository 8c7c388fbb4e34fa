/*
 * Describes one alert by its identifiers, severity, module code, message and timestamp, and
 * derives display text and a symbol from the severity.
 */
using System;
using AgroBase.Models.Enums;

namespace OperationControl.Models {
    public enum SeveridadeAlerta {
        Info,
        Warning,
        Error,
        Critical
    }

    public class AlertaModel {
        public string Rover_ID { get; set; }
        public SeveridadeAlerta Severidade { get; set; }
        public T_Code Modulo { get; set; }
        public string Mod_ID { get; set; }
        public string Mensagem { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Titulo and ResumoSeveridade both give the enum member name, such as "Warning". A value
        /// outside the four members gives its number.
        /// </summary>
        public string Titulo => $"{Severidade}";

        public string Icone {
            get {
                // The discard arm covers integer values cast to SeveridadeAlerta that match none
                // of the four members.
                return Severidade switch {
                    SeveridadeAlerta.Info => "ℹ️",
                    SeveridadeAlerta.Warning => "⚠️",
                    SeveridadeAlerta.Error => "❗",
                    SeveridadeAlerta.Critical => "🛑",
                    _ => "•"
                };
            }
        }

        public string ResumoSeveridade => $"{Severidade}";
    }
}
