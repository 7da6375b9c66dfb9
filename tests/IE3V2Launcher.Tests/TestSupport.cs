using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Builds the launcher as Program.Main does and reaches its private members by reflection.
/// Every form runs on its own STA thread; its files go to a temporary folder of the test.
/// </summary>
internal static class T
{
    const BindingFlags All = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>A free port on 127.0.0.2; nothing listens there unless the test starts it.</summary>
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Parse("127.0.0.2"), 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string TempDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "ie3t_" + Guid.NewGuid().ToString("N").Substring(0, 10));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>
    /// Writes the config beside the test assembly (never the fixed relay), builds the form, then
    /// points its folder at a fresh temporary folder holding the same config.
    /// </summary>
    public static IE3V2Launcher NewLauncher(int relayPort = 0, string extraConfig = "")
    {
        string cfg = "RELAY=127.0.0.2:" + (relayPort > 0 ? relayPort : FreePort()) + "\nSKIP_INTRO=1\nDISCORD_RPC=0\n" + extraConfig;
        File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_v2_config.txt"), cfg);
        var f = new IE3V2Launcher();
        string dir = TempDir();
        File.WriteAllText(Path.Combine(dir, "launcher_v2_config.txt"), cfg);
        Set(f, "baseDir", dir + Path.DirectorySeparatorChar);
        Set(f, "configPath", Path.Combine(dir, "launcher_v2_config.txt"));
        return f;
    }

    /// <summary>
    /// A launcher object without its window, for the rules that only read files under baseDir.
    /// </summary>
    public static IE3V2Launcher Bare(string dir = null)
    {
        var f = (IE3V2Launcher)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(IE3V2Launcher));
        GC.SuppressFinalize(f);
        Set(f, "baseDir", dir ?? TempDir());
        Set(f, "activeSaveId", "");
        Set(f, "activeCsSaveId", "");
        return f;
    }

    /// <summary>A .3ds (NCSD) image holding one NCCH partition with the given title id.</summary>
    public static string Ncsd(string dir, ulong titleId, bool decrypted, string name = "game.3ds")
    {
        byte[] b = new byte[0x600];
        System.Text.Encoding.ASCII.GetBytes("NCSD").CopyTo(b, 0x100);
        BitConverter.GetBytes(1u).CopyTo(b, 0x120);
        WriteNcch(b, 0x200, titleId, decrypted);
        string p = Path.Combine(dir, name);
        File.WriteAllBytes(p, b);
        return p;
    }

    /// <summary>A .cia archive whose TMD names titleId and whose content 0 is an NCCH.</summary>
    public static string Cia(string dir, ulong titleId, bool encrypted, string name = "game.cia")
    {
        const int tmdOff = 0x2040, tmdSize = 0xB00, hdr = 0x80, contents = 0x2B40;
        byte[] b = new byte[contents + 0x400];
        BitConverter.GetBytes(0x2020u).CopyTo(b, 0);
        BitConverter.GetBytes((uint)tmdSize).CopyTo(b, 0x10);
        b[0x20] = 0x80; // content index 0 present
        b[tmdOff + 3] = 2; // signature type 2: header at 0x80
        for (int i = 0; i < 8; i++) b[tmdOff + hdr + 0x4C + i] = (byte)(titleId >> (56 - 8 * i));
        b[tmdOff + hdr + 0x9F] = 1; // one content
        int chunk = tmdOff + hdr + 0xC4 + 0x900;
        b[chunk + 7] = (byte)(encrypted ? 1 : 0);
        b[chunk + 14] = 0x04; // size 0x400
        WriteNcch(b, contents, titleId, true);
        string p = Path.Combine(dir, name);
        File.WriteAllBytes(p, b);
        return p;
    }

    static void WriteNcch(byte[] b, int at, ulong titleId, bool decrypted)
    {
        System.Text.Encoding.ASCII.GetBytes("NCCH").CopyTo(b, at + 0x100);
        BitConverter.GetBytes(titleId).CopyTo(b, at + 0x118);
        System.Text.Encoding.ASCII.GetBytes("CTR-P-TEST").CopyTo(b, at + 0x150);
        b[at + 0x18B] = 1;
        if (decrypted) b[at + 0x18F] = 0x04;
    }

    public static object Call(object o, string name, params object[] args)
    {
        Type t = o as Type ?? o.GetType();
        foreach (MethodInfo m in t.GetMethods(All))
        {
            if (m.Name == name && m.GetParameters().Length == args.Length)
            {
                try { return m.Invoke(o is Type ? null : o, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
            }
        }
        throw new MissingMethodException(t.Name, name);
    }

    public static object Get(object o, string name)
    {
        Type t = o as Type ?? o.GetType();
        FieldInfo fi = t.GetField(name, All);
        if (fi != null) return fi.GetValue(o is Type ? null : o);
        return t.GetProperty(name, All).GetValue(o is Type ? null : o, null);
    }

    public static T2 Get<T2>(object o, string name) { return (T2)Get(o, name); }

    public static void Set(object o, string name, object value)
    {
        Type t = o as Type ?? o.GetType();
        FieldInfo fi = t.GetField(name, All);
        if (fi != null) fi.SetValue(o is Type ? null : o, value);
        else t.GetProperty(name, All).SetValue(o is Type ? null : o, value, null);
    }

    /// <summary>Runs the message loop until the condition holds or the time runs out.</summary>
    public static bool Pump(int ms, Func<bool> until = null)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            Application.DoEvents();
            if (until != null && until()) return true;
            Thread.Sleep(10);
        }
        return until != null && until();
    }

    /// <summary>Runs the body on a fresh STA thread and rethrows what it threw.</summary>
    public static void Ui(Action body)
    {
        Exception err = null;
        var th = new Thread(() => { try { body(); } catch (Exception e) { err = e; } });
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        if (!th.Join(120000)) throw new TimeoutException("UI body did not finish");
        if (err != null) throw new Exception("UI thread: " + err.Message, err);
    }

    /// <summary>
    /// While the returned timer lives, every modal dialog that opens is recorded (the text of its
    /// labels and buttons) and answered: the button whose text is in answers is clicked, else the
    /// dialog is closed.
    /// </summary>
    public static System.Windows.Forms.Timer AutoAnswer(System.Collections.Generic.List<string> seen, params string[] answers)
    {
        var t = new System.Windows.Forms.Timer { Interval = 150 };
        t.Tick += delegate
        {
            foreach (Form f in new System.Collections.Generic.List<Form>(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
            {
                if (!f.Modal || !f.Visible) continue;
                var texts = new System.Collections.Generic.List<Control>();
                Collect(f, texts);
                seen.Add(string.Join(" | ", texts.ConvertAll(c => c.Text)));
                Control btn = texts.Find(c => Array.IndexOf(answers, c.Text) >= 0);
                if (btn != null) Call(btn, "OnClick", EventArgs.Empty);
                else f.Close();
            }
        };
        t.Start();
        return t;
    }

    static void Collect(Control parent, System.Collections.Generic.List<Control> into)
    {
        foreach (Control c in parent.Controls)
        {
            if (!string.IsNullOrEmpty(c.Text) && !(c is TextBox)) into.Add(c);
            Collect(c, into);
        }
    }

    static readonly string CrashLog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher_crash.log");

    /// <summary>
    /// Runs the body on a shown launcher, with the program's UI-thread crash handler in place: a
    /// fault inside an event writes launcher_crash.log (as it would for the user), which fails the test.
    /// </summary>
    public static void WithLauncher(Action<IE3V2Launcher> body, int relayPort = 0, string extraConfig = "")
    {
        File.Delete(CrashLog);
        Ui(() =>
        {
            ThreadExceptionEventHandler h = (s, e) => Call(typeof(IE3V2Launcher), "LogFatalCrash", "UIThread", e.Exception);
            Application.ThreadException += h;
            var f = NewLauncher(relayPort, extraConfig);
            try { f.Show(); Pump(300); body(f); }
            finally { if (!f.IsDisposed) f.Close(); f.Dispose(); Application.ThreadException -= h; }
        });
        Xunit.Assert.False(File.Exists(CrashLog), File.Exists(CrashLog) ? File.ReadAllText(CrashLog) : "");
    }

    /// <summary>The checkout's root: the folder holding stubs/.</summary>
    public static string Repo()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
        return d;
    }

    /// <summary>Starts a python stand-in of stubs/, each line it prints handed to onLine.</summary>
    public static System.Diagnostics.Process Stub(string script, string args, Action<string> onLine = null, string xdg = null)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("python3", "\"" + Path.Combine(Repo(), "stubs", script) + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        if (xdg != null) psi.EnvironmentVariables["XDG_RUNTIME_DIR"] = xdg;
        var p = System.Diagnostics.Process.Start(psi);
        p.OutputDataReceived += (s, e) => { if (e.Data != null && onLine != null) onLine(e.Data); };
        p.BeginOutputReadLine();
        return p;
    }

    public static void Stop(System.Diagnostics.Process p)
    {
        try { p.Kill(); p.WaitForExit(2000); } catch { }
        p.Dispose();
    }
}
