using System;

namespace Astrograph
{
    /// <summary>The start of the program.</summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
        }
    }
}
