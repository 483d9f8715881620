/*
 * Checks the machine for the Visual C++ x64 runtime. With the user's consent it downloads the
 * installer to a temp file, checks its Authenticode signature through PowerShell, runs it elevated
 * and checks the registry again. Shows a fixed-size completion dialog whose stage panel redraws an
 * animated ring and check mark from a frame counter that a timer advances. Keeps a device signing
 * key in the CNG software key store and finds its name through a public identity text file. It
 * falls back to a recovery-named key only after a consent callback agrees, and every path that
 * yields a key returns that key's identity record text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Microsoft.Win32;

public static class FQVisualCRuntime
{
    /// <summary>
    /// Returns true only when the registry value Installed converts to 1. A missing key, a missing
    /// value (the default 0) or any exception gives false.
    /// </summary>
    public static bool Installed()
    {
        try
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\x64"))
            {
                if (key == null) return false;
                return Convert.ToInt32(key.GetValue("Installed", 0)) == 1;
            }
        }
        catch { return false; }
    }

    /// <summary>
    /// Success is signalled only by returning without an exception. It throws on refusal, on a bad
    /// signature, on an installer exit code outside the accepted set, or when Installed still
    /// reports false.
    /// </summary>
    public static void Require()
    {
        DialogResult question = MessageBox.Show(
            "O FQ_ADAM V2 precisa do Microsoft Visual C++ x64.\n\nDeseja baixar e instalar agora pelo site oficial da Microsoft?",
            "TordeNia - Dependencia",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);

        if (question != DialogResult.Yes)
        {
            throw new InvalidOperationException("Instalacao cancelada: Microsoft Visual C++ x64 necessario.");
        }

        // A fresh GUID in the name keeps repeated runs from colliding on one temp file, and the
        // finally block always tries to delete it.
        string installer = Path.Combine(Path.GetTempPath(), "FQ_vc_redist_x64_" + Guid.NewGuid().ToString("N") + ".exe");

        try
        {
            // ORs TLS 1.2 into the enabled protocols so the HTTPS download can negotiate it, and
            // keeps the flags already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (WebClient client = new WebClient())
            {
                client.DownloadFile("https://aka.ms/vs/17/release/vc_redist.x64.exe", installer);
            }

            // Single quotes in the path are doubled so the PowerShell single-quoted literal stays
            // intact. The script turns any status other than Valid into exit code 1.
            ProcessStartInfo verify = new ProcessStartInfo(
                "powershell.exe",
                "-NoProfile -NonInteractive -Command \"if((Get-AuthenticodeSignature -LiteralPath '" + installer.Replace("'", "''") + "').Status -ne 'Valid'){exit 1}else{exit 0}\"");
            verify.UseShellExecute = false;
            verify.CreateNoWindow = true;

            using (Process p = Process.Start(verify))
            {
                p.WaitForExit();
                // Any nonzero exit is treated as an invalid signature, including PowerShell
                // failing to run the check.
                if (p.ExitCode != 0)
                {
                    throw new InvalidDataException("Assinatura digital do instalador Microsoft invalida.");
                }
            }

            // The runas verb needs UseShellExecute set to true and asks for elevation. If the
            // prompt is declined, Process.Start throws and the finally block still deletes the
            // file.
            ProcessStartInfo install = new ProcessStartInfo(installer, "/install /quiet /norestart");
            install.UseShellExecute = true;
            install.Verb = "runas";

            using (Process p = Process.Start(install))
            {
                p.WaitForExit();
                // Exit codes 0, 3010 and 1638 are accepted, and only 3010 also shows the restart
                // message.
                if (p.ExitCode != 0 && p.ExitCode != 3010 && p.ExitCode != 1638)
                {
                    throw new InvalidOperationException("Visual C++ nao instalado. Codigo: " + p.ExitCode);
                }

                if (p.ExitCode == 3010)
                {
                    MessageBox.Show("O Visual C++ foi instalado. Reinicie o Windows antes de usar o FQ_ADAM V2.");
                }
            }

            // The registry decides the outcome, not the exit code, so an accepted code without the
            // Installed flag still throws.
            if (!Installed())
            {
                throw new InvalidOperationException("Visual C++ x64 ainda nao detectado. Reinicie o Windows e tente novamente.");
            }
        }
        finally
        {
            try { File.Delete(installer); } catch { }
        }
    }
}

/// <summary>
/// Completion window with a 574x240 stage panel that is repainted on each timer tick, two labels,
/// and a button that closes it.
/// </summary>
public sealed class FQCompletion : Form
{
    private readonly System.Windows.Forms.Timer timer;
    private readonly Panel stage;
    private readonly Label title;
    private readonly Label sub;
    private readonly Button done;
    /// <summary>
    /// Counts timer ticks from 0, and PaintStage derives every animated size, angle and alpha from
    /// it.
    /// </summary>
    private int frame;

    public FQCompletion()
    {
        Text = "TordeNia | Instalação concluída";
        DoubleBuffered = true;
        Width = 590;
        Height = 465;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(8,9,12);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        stage = new Panel();
        stage.SetBounds(0,0,574,240);
        stage.BackColor = Color.FromArgb(8,9,12);
        stage.Paint += PaintStage;
        Controls.Add(stage);

        title = new Label();
        title.SetBounds(32,252,514,40);
        title.Text = "INSTALAÇÃO CONCLUÍDA";
        title.TextAlign = ContentAlignment.MiddleCenter;
        title.Font = new Font("Segoe UI", 18F, FontStyle.Bold);
        title.ForeColor = Color.FromArgb(224,188,91);
        Controls.Add(title);

        sub = new Label();
        sub.SetBounds(40,298,495,62);
        sub.TextAlign = ContentAlignment.TopCenter;
        sub.ForeColor = Color.FromArgb(190,196,204);
        sub.Text = "FQ_ADAM V2 instalado com integridade verificada.\nA licença será verificada automaticamente ao abrir o MT5.";
        Controls.Add(sub);

        done = new Button();
        done.Text = "FINALIZAR";
        done.SetBounds(177,363,220,45);
        done.BackColor = Color.FromArgb(213,179,93);
        done.ForeColor = Color.FromArgb(18,18,18);
        done.FlatStyle = FlatStyle.Flat;
        done.FlatAppearance.BorderSize = 0;
        done.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        done.Click += delegate { this.Close(); };
        Controls.Add(done);

        timer = new System.Windows.Forms.Timer();
        // Roughly 30 ticks a second. The tick that brings frame to 86 stops the timer, about 2.8 s
        // in, and the last drawn frame stays on screen.
        timer.Interval = 33;
        timer.Tick += delegate
        {
            frame++;
            stage.Invalidate();
            if (frame > 85) timer.Stop();
        };
        // Starting on Shown means the animation begins only once the window is visible.
        Shown += delegate { timer.Start(); };
    }

    private void PaintStage(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Color.FromArgb(12,15,20));

        // zoom reaches 1 at frame 32, and ease maps it through a quarter sine from 0.5 to 1, so
        // everything starts at half size. For example, frame 16 gives zoom 0.5, sin(π/4)≈0.707 and
        // ease≈0.854.
        float zoom = Math.Min(1f, frame / 32f);
        float ease = 0.5f + 0.5f * (float)Math.Sin(zoom * Math.PI / 2.0);
        float cx = 287f;
        float cy = 122f;

        // Rings are drawn from the outermost inward. Ring i has radius (56+11i)·ease and alpha
        // 16+10i, so at full size the radii run from 67 to 111 and alpha from 26 to 66, and the
        // cap of 100 is never reached.
        for (int i = 5; i >= 1; i--)
        {
            float radius = (56 + i * 11) * ease;
            using (Pen pen = new Pen(Color.FromArgb(Math.Min(100, 16 + i * 10), 213, 179, 93), 1.7f))
            {
                pen.DashStyle = DashStyle.Solid;
                g.DrawEllipse(pen, cx - radius, cy - radius, radius * 2f, radius * 2f);
            }
        }

        // The progress arc starts at the top (-90°) and sweeps clockwise to a full circle by frame
        // 45. Max keeps a 2° sweep at frame 0 so something is visible.
        float arc = Math.Min(1f, frame / 45f);
        using (Pen pen = new Pen(Color.FromArgb(243,214,168,81), 4.5f))
        {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            g.DrawArc(pen, cx - 55f * ease, cy - 55f * ease, 110f * ease, 110f * ease, -90f, Math.Max(2f, 360f * arc));
        }

        using (SolidBrush fill = new SolidBrush(Color.FromArgb(31,48,40,22)))
        {
            g.FillEllipse(fill, cx - 46f * ease, cy - 46f * ease, 92f * ease, 92f * ease);
        }

        // The check mark starts after frame 16 and is complete at frame 38. draw gives its first
        // 40% to the short stroke a→b and the remaining 60% to the long stroke b→c.
        if (frame > 16)
        {
            float draw = Math.Min(1f, (frame - 16) / 22f);
            using (Pen pen = new Pen(Color.FromArgb(244,225,185,101), 6f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                PointF a = new PointF(cx - 21f * ease, cy + 0f * ease);
                PointF b = new PointF(cx - 5f * ease, cy + 17f * ease);
                PointF c = new PointF(cx + 26f * ease, cy - 22f * ease);
                if (draw <= 0.4f)
                {
                    // For example, frame 20 gives draw≈0.18 and t≈0.45, so the short stroke is
                    // drawn to 45% of its length.
                    float t = draw / 0.4f;
                    g.DrawLine(pen, a, new PointF(a.X + (b.X-a.X) * t, a.Y + (b.Y-a.Y) * t));
                }
                else
                {
                    g.DrawLine(pen, a, b);
                    float t2 = (draw - 0.4f) / 0.6f;
                    g.DrawLine(pen, b, new PointF(b.X + (c.X-b.X) * t2, b.Y + (c.Y-b.Y) * t2));
                }
            }
        }

        // Twelve dots spaced 30° apart rotate 0.015 rad per frame on three alternating radii (85,
        // 96, 107). Alpha is 25 plus half the frame, reaching 68 at frame 86, so the 140 cap is
        // never hit.
        for (int i = 0; i < 12; i++)
        {
            double angle = i * Math.PI / 6.0 + frame * 0.015;
            double radius = 85 + (i % 3) * 11;
            int x = (int)(cx + radius * Math.Cos(angle));
            int y = (int)(cy + radius * Math.Sin(angle));
            int alpha = Math.Min(140, Math.Max(25, 25 + frame / 2));
            using (SolidBrush dot = new SolidBrush(Color.FromArgb(alpha,213,179,93)))
            {
                g.FillEllipse(dot, x, y, 3, 3);
            }
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Stopping and disposing the timer ensures no Tick invalidates the panel after the form
        // closes.
        timer.Stop();
        timer.Dispose();
        base.OnFormClosed(e);
    }
}

public static class FQAutoDeviceIdentity
{
    public const string KeyName = "FQ_ADAM_V2_DEVICE";
    public const string RecoveryPrefix = "FQ_ADAM_V2_DEVICE_R_";

    /// <summary>
    /// Produces lowercase hex with no separators, two characters per byte.
    /// </summary>
    private static string AsHex(byte[] raw)
    {
        return BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Accepts the fixed KeyName, or RecoveryPrefix followed by exactly 32 lowercase hex digits,
    /// the shape Guid.ToString("N") produces in PrepareCore.
    /// </summary>
    public static bool AllowedName(string name)
    {
        if (name == KeyName) return true;
        // Null, a wrong prefix or any length other than prefix plus 32 is rejected before the
        // character scan.
        if (name == null || !name.StartsWith(RecoveryPrefix, StringComparison.Ordinal) || name.Length != RecoveryPrefix.Length + 32) return false;
        for (int i = RecoveryPrefix.Length; i < name.Length; i++)
        {
            // Uppercase hex is rejected as well as any non-hex character.
            if ((name[i] < '0' || name[i] > '9') && (name[i] < 'a' || name[i] > 'f')) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when the file is missing, has fewer than two lines, has a first line other than
    /// the header, has more than one cng_key_name line, or names something AllowedName rejects. The
    /// name line may appear anywhere after the header.
    /// </summary>
    public static string ReadName(string path)
    {
        if (!File.Exists(path)) return null;
        string[] lines = File.ReadAllLines(path);
        if (lines.Length < 2 || lines[0] != "FQ_V2_PUBLIC_ID_V1") return null;
        string name = null;
        foreach (string line in lines)
        {
            if (line.StartsWith("cng_key_name=", StringComparison.Ordinal))
            {
                if (name != null) return null;
                // 13 is the length of "cng_key_name=".
                name = line.Substring(13);
            }
        }
        return AllowedName(name) ? name : null;
    }

    private static System.Security.Cryptography.CngProvider Provider
    {
        // Keys are opened and created without a machine-key option, so they are per-user keys in
        // the software key storage provider.
        get { return System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider; }
    }

    private static System.Security.Cryptography.CngKey Open(string name)
    {
        return System.Security.Cryptography.CngKey.Open(name, Provider);
    }

    private static System.Security.Cryptography.CngKey Create(string name)
    {
        System.Security.Cryptography.CngKeyCreationParameters parameters = new System.Security.Cryptography.CngKeyCreationParameters();
        parameters.Provider = Provider;
        // ExportPolicy None keeps the private key non-exportable, so only the public blob is ever
        // exported.
        parameters.ExportPolicy = System.Security.Cryptography.CngExportPolicies.None;
        parameters.KeyUsage = System.Security.Cryptography.CngKeyUsages.Signing;
        parameters.KeyCreationOptions = System.Security.Cryptography.CngKeyCreationOptions.None;
        return System.Security.Cryptography.CngKey.Create(System.Security.Cryptography.CngAlgorithm.ECDsaP256, name, parameters);
    }

    private static uint Code(System.Security.Cryptography.CryptographicException e)
    {
        // Reinterprets HResult as unsigned so it can be compared with the hex constants used by
        // callers.
        return (uint)e.HResult;
    }

    private static bool Missing(System.Security.Cryptography.CryptographicException e)
    {
        // These two codes are the ones treated as "key does not exist", and callers rethrow every
        // other code.
        return Code(e) == 0x80090016u || Code(e) == 0x80090011u;
    }

    /// <summary>
    /// Rejects keys that are not ECDSA P-256, proves the key can sign, and formats the record:
    /// header, key name, a device id from the SHA-256 of the public blob, and the blob in hex.
    /// </summary>
    private static string PublicData(System.Security.Cryptography.CngKey key, string name)
    {
        if (key == null || key.Algorithm == null || key.Algorithm.Algorithm != "ECDSA_P256")
            throw new System.Security.Cryptography.CryptographicException("Identidade Windows incompativel com ECDSA P-256.");
        byte[] blob = key.Export(System.Security.Cryptography.CngKeyBlobFormat.EccPublicBlob);
        // The expected blob is an 8-byte header (a fixed magic value, then key length 32) followed
        // by the 32-byte X and Y coordinates, 72 bytes in all.
        if (blob.Length != 72 || BitConverter.ToUInt32(blob, 0) != 0x31534345u || BitConverter.ToUInt32(blob, 4) != 32u)
            throw new System.Security.Cryptography.CryptographicException("Chave publica P-256 invalida.");
        using (System.Security.Cryptography.ECDsaCng ecdsa = new System.Security.Cryptography.ECDsaCng(key))
        {
            // Signing and verifying 32 random bytes makes a key that opens but cannot sign fail
            // here.
            byte[] probe = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator rng = System.Security.Cryptography.RandomNumberGenerator.Create()) rng.GetBytes(probe);
            byte[] sig = ecdsa.SignData(probe);
            if (!ecdsa.VerifyData(probe, sig))
                throw new System.Security.Cryptography.CryptographicException("Assinatura local do dispositivo falhou.");
        }

        byte[] digest;
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            digest = sha.ComputeHash(blob);
        // The record is newline-separated, and PrepareCore compares it with the local file after
        // trimming both.
        return "FQ_V2_PUBLIC_ID_V1\ncng_key_name=" + name + "\ndevice_id=ELLADEX-" + AsHex(digest) + "\np256_public_blob_hex=" + AsHex(blob) + "\n";
    }

    /// <summary>
    /// Looks up only the key the file names and never creates one. A bad file, an unusable name or
    /// any CryptographicException gives null.
    /// </summary>
    public static string TryExisting(string path)
    {
        string name = ReadName(path);
        if (name == null) return null;
        try
        {
            using (System.Security.Cryptography.CngKey key = Open(name)) return PublicData(key, name);
        }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    public static string PreparePublicData(string localPath, string commonPath, Func<bool> allowRecovery)
    {
        // Passes the real CNG open and create into PrepareCore, which takes them as delegates so
        // they can be substituted.
        return PrepareCore(localPath, commonPath, allowRecovery, Open, Create);
    }

    /// <summary>
    /// Tries, in order: the key named by the local file (or KeyName if none), creating KeyName when
    /// no file named a key, and then, after consent, a recovery key named by the common file or a
    /// brand-new recovery key.
    /// </summary>
    internal static string PrepareCore(string localPath, string commonPath, Func<bool> allowRecovery, Func<string, System.Security.Cryptography.CngKey> open, Func<string, System.Security.Cryptography.CngKey> create)
    {
        string current = ReadName(localPath);
        string target = current ?? KeyName;
        try
        {
            using (System.Security.Cryptography.CngKey key = open(target))
            {
                string data = PublicData(key, target);
                // A key that opens but whose record differs from the local file still needs
                // consent, and refusal throws instead of returning.
                if (current != null && File.ReadAllText(localPath).Trim() != data.Trim() && !allowRecovery())
                    throw new InvalidOperationException("Identidade local divergente. Recuperacao cancelada.");
                return data;
            }
        }
        catch (System.Security.Cryptography.CryptographicException first)
        {
            // Only a missing key falls through to creation or recovery, and other cryptographic
            // errors propagate.
            if (!Missing(first)) throw;
        }

        // Creation is tried only for the default name. A key named by the local file that no
        // longer exists goes straight to recovery.
        if (current == null)
        {
            try
            {
                using (System.Security.Cryptography.CngKey created = create(target)) return PublicData(created, target);
            }
            catch (System.Security.Cryptography.CryptographicException second)
            {
                // Only this code leads to a second open of the same name. Any other creation error
                // propagates, and a missing result on that open falls through to recovery.
                if (Code(second) != 0x8009000Fu) throw;
                try
                {
                    using (System.Security.Cryptography.CngKey key = open(target)) return PublicData(key, target);
                }
                catch (System.Security.Cryptography.CryptographicException third)
                {
                    if (!Missing(third)) throw;
                }
            }
        }

        // Consent is requested here before any recovery key is opened or created. The common
        // file's key is used only if it is a recovery name different from target.
        if (!allowRecovery()) throw new InvalidOperationException("Recuperacao cancelada. Nenhuma chave foi excluida.");
        string common = ReadName(commonPath);
        if (common != null && common != target && common.StartsWith(RecoveryPrefix, StringComparison.Ordinal))
        {
            try
            {
                using (System.Security.Cryptography.CngKey key = open(common)) return PublicData(key, common);
            }
            catch (System.Security.Cryptography.CryptographicException fourth)
            {
                if (!Missing(fourth)) throw;
            }
        }
        // A fresh GUID in "N" form yields a name that AllowedName accepts, so a later ReadName can
        // return it.
        string recovery = RecoveryPrefix + Guid.NewGuid().ToString("N");
        using (System.Security.Cryptography.CngKey key = create(recovery)) return PublicData(key, recovery);
    }
}
