/*
 * Internet check: IniciarRotinas starts a routine that fetches a connectivity-test page every few
 * seconds, and HasInternet is true only while the last fetch succeeded.
 */
using System.Net.Http;

namespace AgroBase.Services
{
    public static class APIService
    {
        /// <summary>
        /// 10000 ms = 10 s, counted after each check ends. With the 5 s HTTP timeout, a check that
        /// times out repeats about 15 s after it began.
        /// </summary>
        private const int IntervaloVerificacaoMs = 10000;
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Set on the first call, so later calls return without starting a second loop.
        /// </summary>
        private static bool _iniciado;

        public static string EnderecoVerificacao { get; set; } = "http://www.msftconnecttest.com/connecttest.txt";

        /// <summary>
        /// Starts false, so it reads false until the first check completes.
        /// </summary>
        public static bool HasInternet { get; internal set; }

        public static void IniciarRotinas()
        {
            if (_iniciado) return;
            _iniciado = true;
            // Fire-and-forget loop that runs for the life of the process; nothing stops it.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    // A non-success status or any exception gives false. The flag stays false
                    // until a later check succeeds.
                    HasInternet = await VerificarConexao();
                    await Task.Delay(IntervaloVerificacaoMs);
                }
            });
        }

        private static async Task<bool> VerificarConexao()
        {
            try
            {
                using var resposta = await _http.GetAsync(EnderecoVerificacao);
                return resposta.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }
    }
}
