/*
 * Installs or updates a per-user copy of the program carried inside this executable as a manifest
 * resource, in a folder under local application data. Given "/update" and a process id, it waits
 * for that process to exit and skips the prompts; otherwise it asks the user first. The embedded
 * program is written to a ".novo" file and swapped in, keeping the previous copy as ".anterior".
 * Then the update channel file and the shortcuts are written and the program is launched. Any
 * failure after the swap copies the backup back over the program before the error is shown.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;

internal static class InstaladorCydatix {
    [STAThread]
    private static void Main(string[] argumentos) {
        Application.EnableVisualStyles();
        string pasta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydatixSistema");
        string programa = Path.Combine(pasta, "FinanceiroCydatix.exe");
        string backup = programa + ".anterior";
        bool programaAlterado = false;
        try {
            // Exactly two arguments are required; any other count takes the interactive path.
            bool atualizar = argumentos.Length == 2 && argumentos[0] == "/update";
            if (atualizar) {
                int pid;
                if (!int.TryParse(argumentos[1], out pid)) throw new Exception("Pedido de atualização inválido.");
                // Waits up to 120000 ms, two minutes, for the caller to exit. GetProcessById
                // throws ArgumentException when no process has that id, and catching it lets the
                // update go on when the caller has already closed.
                try { using (Process processo = Process.GetProcessById(pid)) { if (!processo.WaitForExit(120000)) throw new Exception("Feche o programa e execute o instalador novamente."); } }
                catch (ArgumentException) { }
            } else if (MessageBox.Show("Instalar Centralpha para este usuário do Windows?\n\nCada empresa utilizará seus próprios dados e sua conta de backup. Pedidos e configurações existentes serão preservados.", "Instalar Centralpha", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            Directory.CreateDirectory(pasta);
            string novo = programa + ".novo";
            using (Stream origem = Assembly.GetExecutingAssembly().GetManifestResourceStream("FinanceiroCydatix.exe")) {
                using (FileStream destino = File.Create(novo)) {
                    if (origem == null) throw new Exception("Programa não encontrado no instalador.");
                    origem.CopyTo(destino);
                }
            }
            // Writing to ".novo" first means a failed extraction leaves the installed program
            // untouched. File.Replace moves the old program to the backup path during the swap; on
            // a first install there is nothing to keep, so a plain move is used.
            if (File.Exists(programa)) File.Replace(novo, programa, backup); else File.Move(novo, programa);
            // Set only after the swap, so the catch block restores the backup only when the
            // installed program was actually changed.
            programaAlterado = true;
            string arquivoCanal = Path.Combine(pasta, "canal-atualizacoes.txt");
            using (Stream origemCanal = Assembly.GetExecutingAssembly().GetManifestResourceStream("canal-atualizacoes.txt")) {
                if (origemCanal != null) {
                    using (StreamReader leitor = new StreamReader(origemCanal)) {
                        string urlCanal = leitor.ReadToEnd().Trim();
                        // An empty embedded channel creates the file only when it is absent, so a
                        // channel already on disk is not overwritten with an empty value.
                        if (urlCanal.Length > 0 || !File.Exists(arquivoCanal)) File.WriteAllText(arquivoCanal, urlCanal);
                    }
                }
            }
            // A shortcut failure is reported but does not stop the install or trigger the restore.
            try {
                Type tipoShell = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(tipoShell);
                foreach (string pastaAtalho in new string[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Centralpha") }) {
                    Directory.CreateDirectory(pastaAtalho);
                    dynamic atalho = shell.CreateShortcut(Path.Combine(pastaAtalho, "Centralpha.lnk"));
                    atalho.TargetPath = programa;
                    atalho.WorkingDirectory = pasta;
                    atalho.Description = "Centralpha";
                    // ",0" selects the first icon stored in the program file.
                    atalho.IconLocation = programa + ",0";
                    atalho.Save();
                }
            } catch { MessageBox.Show("Instalação concluída. Não foi possível criar os atalhos. O programa está em:\n" + programa); }
            // Updates show no message, so the relaunch follows directly.
            if (!atualizar) MessageBox.Show("Instalação concluída. O programa será aberto.\n\nSeus dados ficam separados dos arquivos do programa.", "Centralpha");
            ProcessStartInfo inicio = new ProcessStartInfo(programa);
            inicio.WorkingDirectory = pasta;
            inicio.UseShellExecute = true;
            Process.Start(inicio);
        } catch (Exception erro) {
            if (programaAlterado && File.Exists(backup)) {
                // Errors while restoring are ignored so the error message below is still shown.
                try { File.Copy(backup, programa, true); } catch { }
            }
            MessageBox.Show("Não foi possível concluir a instalação.\n" + erro.Message + "\n\nNenhum arquivo de dados foi apagado.", "Centralpha", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
