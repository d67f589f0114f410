/*
 * Runs the installer's Main in-process and checks what it leaves on disk. The installer assembly
 * is loaded by reflection, and its embedded program bytes are read once; both are shared by every
 * test. Each test instance gets its own folder path under a new GUID, so tests never see each
 * other's files. Executar answers every dialog with one fixed result and records it. The
 * assertions then compare the installed program, the channel file and the backup copy with what
 * each case expects.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// Runs the installer's own Main, answering each dialog from a timer that ticks inside its modal
// loop; Mono reads LocalApplicationData from XDG_DATA_HOME.
public class InstaladorTestes {
    private static readonly Assembly instalador = Assembly.Load("InstaladorCydatix");
    /// <summary>
    /// Reads at most 1 &lt;&lt; 24 = 16,777,216 bytes. ReadBytes stops early at the end of the
    /// stream, so a smaller resource comes back whole.
    /// </summary>
    private static readonly byte[] embutido = new BinaryReader(instalador.GetManifestResourceStream("FinanceiroCydatix.exe")).ReadBytes(1 << 24);
    private readonly string pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "CydatixSistema");
    private string programa { get { return Path.Combine(pasta, "FinanceiroCydatix.exe"); } }
    private string canal { get { return Path.Combine(pasta, "canal-atualizacoes.txt"); } }

    // Returns each dialog shown as "caption|text".
    private List<string> Executar(DialogResult resposta, params string[] argumentos) {
        // The parent is the GUID folder, so the installer's CydatixSistema folder is expected to
        // appear exactly at pasta.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetDirectoryName(pasta));
        List<string> dialogos = new List<string>();
        using (Timer relogio = new Timer { Interval = 50 }) {
            relogio.Tick += (origem, e) => {
                // ToList copies the open forms first, so answering a form does not change the
                // collection being looped over.
                foreach (Form janela in Application.OpenForms.Cast<Form>().ToList()) {
                    // The message text comes from the dialog's non-public msgbox_text field, so
                    // each entry pairs the caption with the body.
                    dialogos.Add(janela.Text + "|" + janela.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(janela));
                    janela.DialogResult = resposta;
                }
            };
            relogio.Start();
            // Main runs the modal loops that pump the timer, so every dialog is answered before
            // this call returns.
            instalador.GetType("InstaladorCydatix").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { argumentos });
        }
        return dialogos;
    }

    private void InstalarAnterior() {
        Directory.CreateDirectory(pasta);
        File.WriteAllText(programa, "anterior");
    }

    [Fact]
    public void InstalaComSimEEscreveCanalVazio() {
        List<string> dialogos = Executar(DialogResult.Yes);
        Assert.StartsWith("Instalar Centralpha|", dialogos[0]);
        Assert.Equal(embutido, File.ReadAllBytes(programa));
        Assert.Equal("", File.ReadAllText(canal));
        Assert.StartsWith("Centralpha|Instalação concluída. O programa será aberto.", dialogos.Last());
    }

    [Fact]
    public void NaoInstalaComNao() {
        Executar(DialogResult.No);
        Assert.False(Directory.Exists(pasta));
    }

    [Fact]
    public void GuardaCopiaAnteriorAoReinstalar() {
        InstalarAnterior();
        Executar(DialogResult.Yes);
        Assert.Equal("anterior", File.ReadAllText(programa + ".anterior"));
        Assert.Equal(embutido, File.ReadAllBytes(programa));
    }

    [Fact]
    public void AtualizaSemPerguntarEMantemCanalExistente() {
        // Waiting for the process to exit leaves a pid that is no longer running for /update to
        // wait on.
        Process encerrado = Process.Start("true");
        encerrado.WaitForExit();
        Directory.CreateDirectory(pasta);
        File.WriteAllText(canal, "canal");
        List<string> dialogos = Executar(DialogResult.Yes, "/update", encerrado.Id.ToString());
        Assert.DoesNotContain(dialogos, dialogo => dialogo.StartsWith("Instalar"));
        Assert.Equal(embutido, File.ReadAllBytes(programa));
        Assert.Equal("canal", File.ReadAllText(canal));
    }

    [Fact]
    public void RecusaPidInvalido() {
        // "x" is not a number, so only the error dialog appears and no folder is created.
        List<string> dialogos = Executar(DialogResult.OK, "/update", "x");
        Assert.StartsWith("Centralpha|Não foi possível concluir a instalação.\nPedido de atualização inválido.", Assert.Single(dialogos));
        Assert.False(Directory.Exists(pasta));
    }

    [Fact]
    public void RestauraCopiaAnteriorQuandoUmPassoFalha() {
        InstalarAnterior();
        // A directory at the channel path makes writing that file fail, so the test can check that
        // the earlier program is put back.
        Directory.CreateDirectory(canal);
        List<string> dialogos = Executar(DialogResult.Yes);
        Assert.StartsWith("Centralpha|Não foi possível concluir a instalação.", dialogos.Last());
        Assert.Equal("anterior", File.ReadAllText(programa));
    }
}
