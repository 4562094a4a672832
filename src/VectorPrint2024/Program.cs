/*
 * Enables visual styles, then runs Form1 on a single-threaded apartment main thread until the
 * application exits.
 */
using System;
using System.Windows.Forms;

namespace VectorPrint2024
{
    internal class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
