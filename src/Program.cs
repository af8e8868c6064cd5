using System;
using System.Windows;

namespace GamingSession
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            new Application().Run(new MainWindow());
        }
    }
}
