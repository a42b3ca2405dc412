using System;
using System.Windows.Forms;

namespace OblaNia
{
    /// <summary>
    /// 程序入口
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Application.Run(new PELMEFEN_GamepadForm());
        }
    }
}
