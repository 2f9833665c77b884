// The start program standing in for the Unity player: boots the engine stand-in with the game, runs frames at Application.targetFrameRate until Application.Quit, and carries out typed commands from standard input.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

static class Program
{
    // Commands, one a line; each is answered with its output and then "#ok" or "#err <reason>":
    //   screen               the controls of the last frame, one a line: Kind "text" x y w h [off] [focus]
    //   click TEXT           clicks the control whose text contains TEXT (any case); answers with that control
    //   type TEXT            types TEXT into the focused text field
    //   key KEYCODE [SECS]   presses a key (a KeyCode name: Return, Escape, A, Mouse0, ...), or holds it SECS seconds;
    //                        KEY+KEY presses keys together (LeftShift+W)
    //   mouse X Y            moves the mouse (screen pixels, origin top-left as the GUI)
    //   drag X Y SECS        presses Mouse0 where the mouse is, moves it to X Y while held, releases after SECS seconds
    //   scroll X Y LINES     turns the mouse wheel over X Y (LINES > 0 scrolls down)
    //   wait SECS            lets SECS seconds of frames run
    //   quit                 Application.Quit(0)
    static readonly ConcurrentQueue<string> input = new ConcurrentQueue<string>();
    static readonly Stopwatch clock = Stopwatch.StartNew();

    sealed class Command { public IEnumerator Steps; public readonly StringBuilder Out = new StringBuilder(); public string Err; }

    static int Main(string[] args)
    {
        // The game's arguments reach it through Environment.GetCommandLineArgs(), as in a Unity player.
        new Thread(ReadInput) { IsBackground = true, Name = "stdin" }.Start();
        Host.Boot(typeof(Tides.Game).Assembly);

        Command cmd = null;
        bool drawn = false;   // commands wait for the first frame's screen
        double next = clock.Elapsed.TotalSeconds;
        while (!Host.QuitRequested)
        {
            if (cmd == null && drawn && input.TryDequeue(out var line))
            {
                if (line.Trim().Length == 0) continue;
                cmd = new Command();
                cmd.Steps = Run(line, cmd);
            }
            // a command runs until it needs a frame, then again after it
            if (cmd != null && !cmd.Steps.MoveNext()) { Answer(cmd); cmd = null; continue; }

            Host.Frame();
            drawn = true;

            int fps = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            next += 1.0 / fps;
            double now = clock.Elapsed.TotalSeconds;
            if (next > now) Thread.Sleep(TimeSpan.FromSeconds(next - now));
            else if (now - next > 0.25) next = now;   // far behind: don't rush to catch up
        }
        if (cmd != null) { cmd.Out.AppendLine("quit"); Answer(cmd); }   // the game quit while the command ran
        return Host.ExitCode;
    }

    // stdin on its own thread; end of input does not quit (a test may keep it open)
    static void ReadInput()
    {
        try
        {
            string line;
            while ((line = Console.ReadLine()) != null) input.Enqueue(line.TrimEnd('\r'));
        }
        catch (Exception) { }
    }

    static void Answer(Command c)
    {
        var o = Console.Out;
        if (c.Out.Length > 0) o.Write(c.Out.ToString());
        o.WriteLine(c.Err == null ? "#ok" : "#err " + c.Err);
        o.Flush();
    }

    // each "yield return null" lets one frame run
    static IEnumerator Run(string line, Command c)
    {
        int sp = line.IndexOf(' ');
        string verb = (sp < 0 ? line : line.Substring(0, sp)).Trim().ToLowerInvariant();
        string rest = sp < 0 ? "" : line.Substring(sp + 1);
        string[] a = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var inv = CultureInfo.InvariantCulture;
        switch (verb)
        {
            case "screen":
                foreach (var ctl in GuiHost.Controls) c.Out.AppendLine(ctl.ToString());
                yield break;

            case "click":
                {
                    var ctl = Find(rest.Trim());
                    if (ctl == null) { c.Err = "no control with text \"" + rest.Trim() + "\""; yield break; }
                    c.Out.AppendLine(ctl.ToString());
                    GuiHost.Click(ctl.Rect.x + ctl.Rect.width / 2f, ctl.Rect.y + ctl.Rect.height / 2f);
                    while (GuiHost.Busy) yield return null;
                    yield return null;
                    yield break;
                }

            case "type":
                if (GuiHost.FocusedField == null) { c.Err = "no focused text field"; yield break; }
                GuiHost.Type(rest);
                while (GuiHost.Busy) yield return null;
                yield return null;
                yield break;

            case "key":
                {
                    float secs = 0f;
                    var keys = new List<KeyCode>();
                    foreach (var name in (a.Length > 0 ? a[0] : "").Split('+'))
                    {
                        if (name == "" || !Enum.TryParse(name, true, out KeyCode k) || !Enum.IsDefined(typeof(KeyCode), k) || char.IsDigit(name[0]))
                        { c.Err = "unknown key \"" + name + "\""; yield break; }
                        keys.Add(k);
                    }
                    if (a.Length > 1 && !float.TryParse(a[1], NumberStyles.Float, inv, out secs)) { c.Err = "bad seconds \"" + a[1] + "\""; yield break; }
                    GuiHost.PressKeys(keys.ToArray(), secs);
                    while (GuiHost.Busy) yield return null;
                    yield return null;
                    yield break;
                }

            case "mouse":
                {
                    if (a.Length < 2 || !float.TryParse(a[0], NumberStyles.Float, inv, out float x) || !float.TryParse(a[1], NumberStyles.Float, inv, out float y))
                    { c.Err = "usage: mouse X Y"; yield break; }
                    GuiHost.MouseMove(x, y);
                    while (GuiHost.Busy) yield return null;
                    yield break;
                }

            case "drag":
                {
                    if (a.Length < 3 || !float.TryParse(a[0], NumberStyles.Float, inv, out float x) || !float.TryParse(a[1], NumberStyles.Float, inv, out float y)
                        || !float.TryParse(a[2], NumberStyles.Float, inv, out float secs))
                    { c.Err = "usage: drag X Y SECONDS"; yield break; }
                    GuiHost.PressKey(KeyCode.Mouse0, secs);
                    GuiHost.MouseMove(x, y);
                    while (GuiHost.Busy) yield return null;
                    yield return null;
                    yield break;
                }

            case "scroll":
                {
                    if (a.Length < 3 || !float.TryParse(a[0], NumberStyles.Float, inv, out float x) || !float.TryParse(a[1], NumberStyles.Float, inv, out float y)
                        || !float.TryParse(a[2], NumberStyles.Float, inv, out float lines))
                    { c.Err = "usage: scroll X Y LINES"; yield break; }
                    GuiHost.Scroll(x, y, lines);
                    while (GuiHost.Busy) yield return null;
                    yield return null;
                    yield break;
                }

            case "wait":
                {
                    if (a.Length < 1 || !float.TryParse(a[0], NumberStyles.Float, inv, out float secs)) { c.Err = "usage: wait SECONDS"; yield break; }
                    double until = clock.Elapsed.TotalSeconds + secs;
                    do yield return null; while (clock.Elapsed.TotalSeconds < until);
                    yield break;
                }

            case "quit":
                Application.Quit(0);
                yield break;

            default:
                c.Err = "unknown command \"" + verb + "\"";
                yield break;
        }
    }

    static bool Interactive(GuiHost.Control c)
        => c.Kind == "Button" || c.Kind == "TextField" || c.Kind == "PasswordField" || c.Kind == "TextArea" || c.Kind == "Slider";

    // The control whose text contains the text: an enabled control that takes input first, then a label drawn
    // over an enabled one (art buttons draw their text as a label under an empty button), then a disabled
    // control, then a label over one, then anything else (a label, a named texture).
    static GuiHost.Control Find(string text)
    {
        var all = GuiHost.Controls;
        GuiHost.Control overOn = null, off = null, overOff = null, any = null;
        foreach (var c in all)
        {
            if (c.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
            if (Interactive(c)) { if (c.Enabled) return c; off ??= c; continue; }
            any ??= c;
            var mid = new Vector2(c.Rect.x + c.Rect.width / 2f, c.Rect.y + c.Rect.height / 2f);
            foreach (var b in all)
                if (Interactive(b) && b.Rect.Contains(mid))
                {
                    if (b.Enabled) overOn ??= c; else overOff ??= c;
                }
        }
        return overOn ?? off ?? overOff ?? any;
    }
}
