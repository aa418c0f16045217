using System;
using System.Runtime.CompilerServices;
using System.Windows;
using Astrograph.Core;

namespace Astrograph
{
    /// <summary>The start of the program: the self-check switch, or the main window.</summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // Main itself names no WPF type, so the self-check also runs where WPF does not
            // (under Mono, for one).
            if (args.Length == 2 && args[0] == "--selfcheck")
            {
                SelfCheck.Run(args[1]);
                return;
            }
            ShowWindow();
        }

        // Kept out of Main and never inlined into it: compiling Main must not load WPF.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowWindow()
        {
            new Application().Run(new MainWindow());
        }
    }
}
