using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallTests
{
    static readonly string[] Payload = { "Indicators/FQ_ADAM V2.ex5", "Experts/FQ_ADAM_EA_V2.ex5", "Libraries/libcrypto-1_1-x64.dll" };

    /// <summary>
    /// Dashed hex digest, used only to compare two files for equality.
    /// </summary>
    static string Sha(string file)
    {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file)));
    }

    /// <summary>
    /// Shows the form as Main does, picks a terminal from the list or a folder through ESCOLHER (its
    /// dialog accepted, then the folder put in its place), and presses INSTALAR.
    /// </summary>
    static Dialogs Install(FQPremiumSetup form, string terminal, string folder, params DialogResult[] answers)
    {
        form.Show();
        ComboBox select = form.Find<ComboBox>();
        if (terminal != null) select.SelectedItem = select.Items.Cast<string>().Single(s => s.StartsWith(terminal));
        if (folder != null)
        {
            // The folder dialog is not a message box, so Dialogs accepts it with OK; the given
            // folder then replaces whatever it returned.
            using (new Dialogs()) form.Find<Button>("ESCOLHER").PerformClick();
            form.Find<TextBox>().Text = folder;
        }
        // The boxes this answers open inside the click, so it must be running before it; answers
        // go to message boxes in order.
        Dialogs dialogs = new Dialogs(answers);
        using (dialogs) form.Find<Button>("INSTALAR FQ_ADAM V2").PerformClick();
        return dialogs;
    }

    static string[] Files(string dir)
    {
        // Relative paths, sorted, so that two listings compare as arrays.
        return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Select(f => f.Substring(dir.Length + 1)).OrderBy(f => f).ToArray();
    }

    [Fact]
    public void FreshInstallWritesThePayloadAndTheIdentity()
    {
        using (AppData app = new AppData())
        using (FQPremiumSetup form = new FQPremiumSetup())
        {
            // Yes answers the single confirmation box; Dialogs closes the completion dialog by
            // itself.
            Dialogs dialogs = Install(form, "Alpha", null, DialogResult.Yes);
            string mql = app.Mql(AppData.Alpha);
            foreach (string file in Payload)
                Assert.Equal(Sha(Path.Combine(AppData.Repo, "stubs", "payload", Path.GetFileName(file))), Sha(Path.Combine(mql, file)));
            string record = File.ReadAllText(Path.Combine(mql, "Files", "FQ_V2_PUBLIC_ID.txt"));
            Assert.StartsWith("FQ_V2_PUBLIC_ID_V1\ncng_key_name=FQ_ADAM_V2_DEVICE\n", record);
            // The same record is also written under Terminal/Common/Files.
            Assert.Equal(record, File.ReadAllText(Path.Combine(app.Terminal, "Common", "Files", "FQ_V2_PUBLIC_ID.txt")));
            // Only the record remains in Files, so no backup or working folder is left after a
            // fresh install.
            Assert.Equal(new[] { "FQ_V2_PUBLIC_ID.txt" }, Files(Path.Combine(mql, "Files")));
            Assert.StartsWith("TordeNia | Confirmar instalação|Confirmar instalação oficial", dialogs.Seen.Single());
            Assert.True(dialogs.CompletionShown);
            // Finishing closes and disposes the form.
            Assert.True(form.IsDisposed);
        }
    }

    [Fact]
    public void UpdateBacksUpWhatItReplacesAndKeepsTheDeviceKey()
    {
        using (AppData app = new AppData())
        using (FQPremiumSetup form = new FQPremiumSetup())
        {
            string mql = app.Mql(AppData.Alpha), files = Path.Combine(mql, "Files");
            Directory.CreateDirectory(files);
            // Creates the device key and an existing record, which the update must keep.
            string record = FQAutoDeviceIdentity.PreparePublicData(Path.Combine(files, "FQ_V2_PUBLIC_ID.txt"), Path.Combine(files, "none"), null);
            File.WriteAllText(Path.Combine(files, "FQ_V2_PUBLIC_ID.txt"), record);
            File.WriteAllText(Path.Combine(files, "FQ_V2_LICENSE_BOOTSTRAP.txt"), "bootstrap");
            File.WriteAllText(Path.Combine(mql, "Indicators", "FQ_ADAM V2.ex5"), "old indicator");

            Dialogs dialogs = Install(form, "Alpha", null, DialogResult.Yes);
            Assert.Contains("Deseja atualizar e criar backup?", dialogs.Seen.First());
            // Exactly one backup folder, holding the replaced indicator, the bootstrap file and
            // the record side by side under their file names.
            string backup = Directory.GetDirectories(files, "FQ_V2_premium_backup_*").Single();
            Assert.Equal(new[] { "FQ_ADAM V2.ex5", "FQ_V2_LICENSE_BOOTSTRAP.txt", "FQ_V2_PUBLIC_ID.txt" }, Files(backup));
            Assert.Equal("old indicator", File.ReadAllText(Path.Combine(backup, "FQ_ADAM V2.ex5")));
            Assert.Equal("bootstrap", File.ReadAllText(Path.Combine(backup, "FQ_V2_LICENSE_BOOTSTRAP.txt")));
            // The bootstrap is moved out, while the record stays identical, so the device key was
            // reused.
            Assert.False(File.Exists(Path.Combine(files, "FQ_V2_LICENSE_BOOTSTRAP.txt")));
            Assert.Equal(record, File.ReadAllText(Path.Combine(files, "FQ_V2_PUBLIC_ID.txt")));
            Assert.True(dialogs.CompletionShown);
        }
    }

    [Fact]
    public void WrongFoldersAndNoAtConfirmationWriteNothing()
    {
        using (AppData app = new AppData())
        {
            // bare has Indicators but no Experts; elsewhere has both but lies outside the Terminal
            // folder of this application data.
            string bare = Path.Combine(app.Terminal, "BARE", "MQL5"), elsewhere = Path.Combine(app.Root, "Portable", "X", "MQL5");
            Directory.CreateDirectory(Path.Combine(bare, "Indicators"));
            Directory.CreateDirectory(Path.Combine(elsewhere, "Indicators"));
            Directory.CreateDirectory(Path.Combine(elsewhere, "Experts"));
            // Lists files only, so folders created by a refused run would not show up in the
            // comparison.
            string[] before = Files(app.Root);
            using (FQPremiumSetup form = new FQPremiumSetup())
                Assert.StartsWith("Pasta de dados inválida|", Install(form, null, app.Root).Seen.Single());
            using (FQPremiumSetup form = new FQPremiumSetup())
                Assert.StartsWith("Pasta de dados inválida|", Install(form, null, bare).Seen.Single());
            using (FQPremiumSetup form = new FQPremiumSetup())
                Assert.StartsWith("Perfil Windows diferente|", Install(form, null, elsewhere).Seen.Single());
            using (FQPremiumSetup form = new FQPremiumSetup())
            {
                Dialogs dialogs = Install(form, "Alpha", null, DialogResult.No);
                Assert.StartsWith("TordeNia | Confirmar instalação|", dialogs.Seen.Single());
                // No at the confirmation leaves the form open.
                Assert.False(form.IsDisposed);
            }
            Assert.Equal(before, Files(app.Root));
        }
    }

    [Fact]
    public void FailurePartWayRestoresTheOriginals()
    {
        using (AppData app = new AppData())
        using (FQPremiumSetup form = new FQPremiumSetup())
        {
            string mql = app.Mql(AppData.Alpha);
            File.WriteAllText(Path.Combine(mql, "Indicators", "FQ_ADAM V2.ex5"), "old indicator");
            // A folder stands at the path where the library file goes.
            Directory.CreateDirectory(Path.Combine(mql, "Libraries", "libcrypto-1_1-x64.dll"));

            Dialogs dialogs = Install(form, "Alpha", null, DialogResult.Yes);
            // The last box reports the error and names the step that was running.
            Assert.StartsWith("TordeNia|Erro na instalacao: ", dialogs.Seen.Last());
            Assert.Contains("Etapa: Instalando FQ_ADAM_EA_V2.ex5", dialogs.Seen.Last());
            // The old indicator is back, the new EA is gone and no FQ_V2_install_* working folder
            // remains in Files.
            Assert.Equal("old indicator", File.ReadAllText(Path.Combine(mql, "Indicators", "FQ_ADAM V2.ex5")));
            Assert.False(File.Exists(Path.Combine(mql, "Experts", "FQ_ADAM_EA_V2.ex5")));
            Assert.Empty(Directory.GetDirectories(Path.Combine(mql, "Files"), "FQ_V2_install_*"));
            Assert.False(dialogs.CompletionShown);
            // INSTALAR is enabled again, so the install can be retried.
            Assert.True(form.Find<Button>("INSTALAR FQ_ADAM V2").Enabled);
        }
    }

    [Fact]
    public void MissingVisualCRuntimeRefusedStopsBeforeWriting()
    {
        const string runtime = "SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64";
        // Removing this key makes the runtime look absent; the finally block restores it with
        // Installed set to 1 for the tests that follow.
        Registry.LocalMachine.DeleteSubKey(runtime);
        try
        {
            using (AppData app = new AppData())
            using (FQPremiumSetup form = new FQPremiumSetup())
            {
                string[] before = Files(app.Root);
                // Yes confirms, No refuses the runtime prompt, and the third box, the cancellation
                // notice, gets OK.
                Dialogs dialogs = Install(form, "Alpha", null, DialogResult.Yes, DialogResult.No);
                Assert.Equal(3, dialogs.Seen.Count);
                Assert.StartsWith("TordeNia - Dependencia|", dialogs.Seen[1]);
                Assert.Equal("Dependencia Visual C++|Instalacao cancelada: Microsoft Visual C++ x64 necessario.", dialogs.Seen[2]);
                // Nothing was written before the dependency check stopped the install.
                Assert.Equal(before, Files(app.Root));
            }
        }
        finally
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(runtime)) key.SetValue("Installed", 1);
        }
    }
}
