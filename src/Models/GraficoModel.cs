/*
 * Each GraficoParametrosModel holds one chart parameter's label, unit, optional value and
 * ScottPlot colour.
 */
using System;
using System.Collections.Generic;
using ScottPlot;
using ScottPlot.WPF;
using System.Drawing;

namespace OperationControl.Models {
    public class GraficoModel {

        public class GraficoParametrosModel {
            public string? Label { get; set; }
            public string? Unidade { get; set; }
            public double? Valor { get; set; }
            public ScottPlot.Color Cor { get; set; }

            /// <summary>
            /// Copies all four fields from p, so p must not be null. Valor becomes null when p has
            /// no value.
            /// </summary>
            public void Atualizar(GraficoParametrosModel p) {
                Label = p.Label;
                Unidade = p.Unidade;
                Valor = p.Valor;
                Cor = p.Cor;
            }
        }

        public void Atualizar(bool inicial, DateTime? t_atual, List<GraficoParametrosModel> parametros, double limite = 60) {
            
        }

        public void Limpar(DateTime? t_atual) {
            
        }
    }
}
