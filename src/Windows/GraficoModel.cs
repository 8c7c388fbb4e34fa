/*
 * Keeps rolling, time-stamped samples for several readings and redraws them as coloured lines on a
 * WPF ScottPlot control. The first Atualizar call must pass inicial true, because the reading
 * list, the axis lists and the time origin are set only there. Each later call copies the new
 * values in by position, adds one point per reading, trims old points and redraws. Limpar blanks
 * the plot.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.WPF;

namespace OperationControl.Windows
{
    public class GraficoModel
    {
        public class GraficoParametrosModel
        {
            public string Label { get; set; }
            public string Unidade { get; set; }
            public double? Valor { get; set; }
            public Color Cor { get; set; }
            /// <summary>
            /// Cor is not copied, so the colour assigned at initialisation is kept.
            /// </summary>
            public void Atualizar(GraficoParametrosModel p)
            {
                Label = p.Label;
                Unidade = p.Unidade;
                Valor = p.Valor;
            }
        }
        public GraficoModel(WpfPlot grafico)
        {
            Grafico = grafico;
        }
        private WpfPlot Grafico { get; set; }
        private bool EmUso { get; set; }
        private DateTime Tempo_Atual { get; set; }
        private DateTime? Tempo_Inicial { get; set; }
        private List<double> Eixo_X { get; set; }
        private List<List<double>> Eixo_Y { get; set; }
        private double Limite { get; set; }
        private List<GraficoParametrosModel> Parametros { get; set; }
        /// <summary>
        /// Reset to 0 after colours are assigned, so every new session starts at the first palette
        /// colour.
        /// </summary>
        private int _colorIndex = 0;

        private void InicializarGrafico(List<GraficoParametrosModel> parametros)
        {
            Parametros = parametros;

            Grafico.Plot.ShowLegend(Alignment.UpperLeft);
            Eixo_X = new List<double>();
            Eixo_Y = new List<List<double>>();
            Parametros.ForEach(p =>
            {
                Eixo_Y.Add(new List<double>());
                p.Cor = GetNextColor();

            });

            // The origin is this call's own time, so the first point sits at X = 0.
            Tempo_Inicial = Tempo_Atual;
            _colorIndex = 0;
            EmUso = true;
        }
        public void Atualizar(bool inicial, DateTime? t_atual, List<GraficoParametrosModel> parametros, double limite = 60)
        {
            Tempo_Atual = t_atual ?? DateTime.Now;
            Limite = limite;

            if (inicial)
                InicializarGrafico(parametros);

            // The incoming list is matched to the stored one by index and must be at least as
            // long.
            Parametros.ForEach(p => p.Atualizar(parametros[Parametros.IndexOf(p)]));

            AtualizaDadosGrafico();
        }



        private void AtualizaDadosGrafico()
        {
            // Eixo X em segundos desde o início
            double novoSegundo = (Tempo_Atual - Tempo_Inicial!.Value).TotalSeconds;

            // Limpa o gráfico antes de redesenhar
            Grafico.Plot.Clear();

            Eixo_X.Add(novoSegundo);

            // Redesenha cada curva
            for (int i = 0; i < Parametros.Count; i++)
            {
                // A missing value is plotted as 0.
                Eixo_Y[i].Add(Parametros[i].Valor.GetValueOrDefault());

                var scatter = Grafico.Plot.Add.Scatter(Eixo_X.ToArray(), Eixo_Y[i].ToArray());
                scatter.Label =
                    $"{Parametros[i].Label} {Parametros[i].Valor.GetValueOrDefault():0.00} {Parametros[i].Unidade}";

                scatter.Color = Parametros[i].Cor;
                scatter.LineWidth = 2;
            }

            // Limite is both the point count and the window width in seconds. The arrays for this
            // frame were copied before trimming, so the frame can hold Limite+1 points.
            while (Eixo_X.Count > Limite)
            {
                Eixo_X.RemoveAt(0);
                Eixo_Y.ForEach(x => x.RemoveAt(0));
            }

            double lastX = Eixo_X[^1];
            // With lastX 75 and Limite 60, the window is 15 to 75. Before 60 s it clamps to start
            // at 0.
            double xMin = Math.Max(0, lastX - Limite);

            // Aplica limites X sem usar Y
            Grafico.Plot.Axes.SetLimitsX(xMin, lastX);

            // Re-escala o eixo Y
            Grafico.Plot.Axes.AutoScaleY();

            Grafico.Refresh();
        }

        public void Limpar(DateTime? t_atual)
        {
            // Only the plot is cleared and the samples remain, so a later non-initial Atualizar
            // draws the curves again.
            if ((t_atual ?? DateTime.Now) > Tempo_Atual && EmUso)
            {
                Grafico.Plot.Clear();
                Grafico.Refresh();
                EmUso = false;
            }
        }

        private Color GetNextColor()
        {
            // Colours repeat when there are more readings than the palette holds.
            var palette = Palette.GetPalettes()[3];
            var color = palette.Colors[_colorIndex % palette.Colors.Length];
            _colorIndex++;
            return color;
        }
    }
}
