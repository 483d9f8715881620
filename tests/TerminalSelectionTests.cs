/*
 * Checks how FQPremiumSetup finds terminals under the application data folder and labels each one.
 * It also checks how choosing a terminal or a folder updates the path box, the INSTALAR button and
 * the status line, and that CANCELAR closes the form.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class TerminalSelectionTests
{
    [Fact]
    public void StartListsEachTerminalWithItsBrokerAndState()
    {
        using (AppData app = new AppData())
        {
            // A bootstrap file in Beta's Files folder marks it as already installed.
            Directory.CreateDirectory(Path.Combine(app.Mql(AppData.Beta), "Files"));
            File.WriteAllText(Path.Combine(app.Mql(AppData.Beta), "Files", "FQ_V2_LICENSE_BOOTSTRAP.txt"), "x");
            // Not a terminal without Experts; "MetaTrader 5" where origin.txt is missing.
            Directory.CreateDirectory(Path.Combine(app.Terminal, "0000000000000000", "MQL5", "Indicators"));
            // Twelve F digits show as their first eight in brackets, just as Alpha's id shows as
            // 3A9F0C2B.
            Directory.CreateDirectory(Path.Combine(app.Terminal, "FFFFFFFFFFFF", "MQL5", "Indicators"));
            Directory.CreateDirectory(Path.Combine(app.Terminal, "FFFFFFFFFFFF", "MQL5", "Experts"));
            using (FQPremiumSetup form = new FQPremiumSetup())
            {
                ComboBox select = form.Find<ComboBox>();
                // The placeholder is item 0 and starts selected; the other items are sorted here
                // so their list order does not matter.
                Assert.Equal("Selecione o MetaTrader 5 de DESTINO...", select.SelectedItem);
                Assert.Equal(new[] {
                    "Alpha Markets MT5 Terminal [3A9F0C2B]  -  DISPONÍVEL",
                    "Beta Trade MT5 Terminal [C4E81B7F]  -  JÁ INSTALADO / ATUALIZÁVEL",
                    "MetaTrader 5 [FFFFFFFF]  -  DISPONÍVEL" }, select.Items.Cast<string>().Skip(1).OrderBy(s => s));
                // Three are found because the folder with Indicators alone is skipped.
                Assert.StartsWith("3 MetaTrader(s) encontrado(s).", form.Status().Text);
                // INSTALAR stays disabled until a target is chosen.
                Assert.False(form.Find<Button>("INSTALAR FQ_ADAM V2").Enabled);
            }
        }
    }

    [Fact]
    public void StartWithoutTerminalsSaysNoneFound()
    {
        using (new AppData(terminals: false))
        using (FQPremiumSetup form = new FQPremiumSetup())
        {
            // Only the placeholder item is present.
            Assert.Single(form.Find<ComboBox>().Items);
            Assert.StartsWith("Nenhum MetaTrader 5 encontrado.", form.Status().Text);
        }
    }

    [Fact]
    public void ChoosingATerminalFillsItsPathAndThePlaceholderClearsIt()
    {
        using (AppData app = new AppData())
        using (FQPremiumSetup form = new FQPremiumSetup())
        {
            ComboBox select = form.Find<ComboBox>();
            TextBox path = form.Find<TextBox>();
            Button install = form.Find<Button>("INSTALAR FQ_ADAM V2");
            select.SelectedItem = select.Items.Cast<string>().Single(s => s.StartsWith("Alpha"));
            // Choosing a terminal fills the path with its MQL5 folder.
            Assert.Equal(app.Mql(AppData.Alpha), path.Text);
            Assert.True(install.Enabled);
            Assert.StartsWith("INSTALAÇÃO DISPONÍVEL", form.Status().Text);

            // An existing indicator alone also makes Beta count as an update.
            File.WriteAllText(Path.Combine(app.Mql(AppData.Beta), "Indicators", "FQ_ADAM V2.ex5"), "x");
            select.SelectedItem = select.Items.Cast<string>().Single(s => s.StartsWith("Beta"));
            Assert.StartsWith("ATUALIZAÇÃO DISPONÍVEL", form.Status().Text);

            // Going back to the placeholder clears the path and disables INSTALAR.
            select.SelectedIndex = 0;
            Assert.Equal("", path.Text);
            Assert.False(install.Enabled);
        }
    }

    [Fact]
    public void ChooseFolderFillsThePathFromTheDialog()
    {
        using (AppData app = new AppData())
        using (FQPremiumSetup form = new FQPremiumSetup())
        using (new Dialogs())
        {
            // Dialogs accepts the folder dialog with OK, which here yields the application data
            // root.
            form.Show();
            form.Find<Button>("ESCOLHER").PerformClick();
            Assert.Equal(app.Root, form.Find<TextBox>().Text);
            // The folder is not validated until INSTALAR; InstallTests shows the root being
            // rejected at that point.
            Assert.True(form.Find<Button>("INSTALAR FQ_ADAM V2").Enabled);
        }
    }

    [Fact]
    public void CancelClosesTheProgram()
    {
        using (new AppData())
        using (FQPremiumSetup form = new FQPremiumSetup())
        {
            form.Show();
            form.Find<Button>("CANCELAR").PerformClick();
            // Either a disposed form or a hidden one counts as closed.
            Assert.True(form.IsDisposed || !form.Visible);
        }
    }
}
