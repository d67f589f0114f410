// Stand-in for FinanceiroCydatix.exe, the program that the installer embeds and installs: that
// program is not in this repository. It opens one window that says so and does nothing else.
using System;
using System.Windows.Forms;

internal static class FinanceiroCydatix {
    [STAThread]
    private static void Main() {
        Application.Run(new Form { Text = "Substituto de FinanceiroCydatix.exe (programa instalado)" });
    }
}
