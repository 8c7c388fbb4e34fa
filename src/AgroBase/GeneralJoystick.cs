/*
 * Keyboard-to-joystick table: the button each key stands for when a command is sent as a
 * joystick press. The arrow keys drive the rover.
 */
using System.Windows.Forms;
using AgroBase.Models.Enums;

namespace AgroBase
{
    public static class GeneralJoystick
    {
        public class DeParaComando
        {
            public Keys key { get; set; }
            public BotoesJoystick botaoJoy { get; set; }
        }

        public static List<DeParaComando> DeParaComandos { get; } = new()
        {
            new DeParaComando { key = Keys.Up, botaoJoy = BotoesJoystick.Frente },
            new DeParaComando { key = Keys.Down, botaoJoy = BotoesJoystick.Tras },
            new DeParaComando { key = Keys.Left, botaoJoy = BotoesJoystick.Esquerda },
            new DeParaComando { key = Keys.Right, botaoJoy = BotoesJoystick.Direita }
        };
    }
}
