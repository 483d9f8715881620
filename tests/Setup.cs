using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh application data folder (XDG_CONFIG_HOME under Mono) for one test, optionally holding a
/// copy of the stand-in terminals, and one copy of the stand-in registry for the whole run.
/// </summary>
sealed class AppData : IDisposable
{
    public static readonly string Repo = FindRepo();
    public readonly string Root = Path.Combine(Path.GetTempPath(), "fq_test_" + Guid.NewGuid().ToString("N"));
    public const string Alpha = "3A9F0C2B7D5E4A1C8B6F2E9D0C7A5B31", Beta = "C4E81B7F2A6D9035E1B4C7A8F2D6E093";

    static AppData()
    {
        string registry = Path.Combine(Path.GetTempPath(), "fq_registry_" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(Repo, "stubs", "registry"), registry);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
    }

    public AppData(bool terminals = true)
    {
        Directory.CreateDirectory(Root);
        if (terminals) Copy(Path.Combine(Repo, "stubs", "terminal"), Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }

    public string Terminal { get { return Path.Combine(Root, "MetaQuotes", "Terminal"); } }
    public string Mql(string id) { return Path.Combine(Terminal, id, "MQL5"); }

    static string FindRepo()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
        return d;
    }

    static void Copy(string from, string to)
    {
        foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            string dest = Path.Combine(to, f.Substring(from.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(f, dest);
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}

/// <summary>
/// Answers every modal window that opens while it lives: message boxes get the next answer in line
/// (OK once none is left), and what each said is kept as "caption|text"; the completion dialog is
/// closed with its FINALIZAR button; any other dialog is accepted with OK.
/// </summary>
sealed class Dialogs : IDisposable
{
    public readonly List<string> Seen = new List<string>();
    public bool CompletionShown;
    readonly Queue<DialogResult> answers;
    readonly HashSet<Form> answered = new HashSet<Form>();
    readonly Timer timer = new Timer();

    public Dialogs(params DialogResult[] answers)
    {
        this.answers = new Queue<DialogResult>(answers);
        timer.Interval = 100;
        timer.Tick += delegate { Answer(); };
        timer.Start();
    }

    void Answer()
    {
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!f.Visible || !f.Modal || !answered.Add(f)) continue;
            if (f is FQCompletion)
            {
                CompletionShown = true;
                f.Controls.OfType<Button>().Single(b => b.Text == "FINALIZAR").PerformClick();
                continue;
            }
            FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            if (text == null) { f.DialogResult = DialogResult.OK; continue; }
            Seen.Add(f.Text + "|" + text.GetValue(f));
            f.DialogResult = answers.Count > 0 ? answers.Dequeue() : DialogResult.OK;
        }
    }

    public void Dispose()
    {
        timer.Stop();
        timer.Dispose();
    }
}

static class FormExtensions
{
    public static T Find<T>(this Form form, string text = null) where T : Control
    {
        return form.Controls.OfType<T>().Single(c => text == null || c.Text == text);
    }

    /// <summary>The status line is the last label the form adds.</summary>
    public static Label Status(this Form form)
    {
        return form.Controls.OfType<Label>().Last();
    }
}
