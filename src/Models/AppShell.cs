/*
 * Starts the application: it shows the main window, starts API routines and local MQTT, then runs
 * a one-second timer that sends heartbeats, refreshes the rover list and periodically publishes
 * the GPS position.
 */
using OperationControl.Windows;
using System.Timers;

namespace OperationControl.Models
{
    public class AppShell
    {
        private readonly System.Timers.Timer tmrComunicacao = new System.Timers.Timer(1000) { AutoReset = true };
        private int tmrComunicacaoTicks = 0;
        private bool tmrComunicacaoTicking = false;
        public MainWindow Main { get; private set; }

        public void Inicializar()
        {
            Show();

            AgroBase.Services.APIService.IniciarRotinas();

            Variaveis.IniciarMQTT();

            tmrComunicacao.Elapsed += (_, __) => tmrComunicacao_Elapsed();
            tmrComunicacao.Start();
        }

        private void Show()
        {
            Main = new MainWindow();
            Main.Show();
        }

        private void tmrComunicacao_Elapsed()
        {
            // A System.Timers timer fires on pool threads, so a tick that is still running causes
            // the next one to be skipped.
            if (tmrComunicacaoTicking) return;
            tmrComunicacaoTicking = true;
            try
            {
                // Position is sent every TempoEntrePingsConexao/1000 ticks, e.g. 5000 ms gives
                // ticks 0, 5 and 10; heartbeat and rover list run on every tick.
                if (tmrComunicacaoTicks % (AgroBase.Models.VariaveisEquipamento.TempoEntrePingsConexao / 1000) == 0)
                {
                    // GpsService is assigned only after the async MQTT setup finishes, so early
                    // ticks can find it null.
                    if (Variaveis.GpsService != null)
                    {
                        VariaveisControleOperacao.EnviarDadosPosicao(Variaveis.GpsService.UltimaLeitura);
                    }
                }
                VariaveisControleOperacao.EnviarDadosHeartbeat();
                VariaveisControleOperacao.AtualizarListaRoversNaRede();
            }
            finally
            {
                // Counting in finally keeps the position schedule moving even when a send throws.
                tmrComunicacaoTicks += 1;
                tmrComunicacaoTicking = false;

            }
        }
    }
}
