// Stands in for the engine's player: registers the scenes, loads the first, and runs the player loop at 60 fps; the -host-* flags stand in for a person.
namespace RaccoonHeist.Host
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using UnityEngine;
    using UnityEngine.InputSystem;

    public static class Program
    {
        const float FrameTime = 1f / 60f;

        public static int Main(string[] args) => Run(args, Console.Out);

        /// <summary>
        /// Runs the player with these arguments as its command line until Application.Quit or -host-seconds,
        /// and returns the exit code. Real time paces the frames like a player; without it frames run back to back.
        /// </summary>
        public static int Run(string[] args, TextWriter output, bool realTime = true)
        {
            var seconds = float.PositiveInfinity;
            var clicks = new List<(string Label, float At)>();
            var typing = new List<(string Field, string Text, float At)>();
            var keys = new List<(Key Key, float From, float To)>();
            var screen = false;
            var scene = "game";
            var environment = true;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-host-seconds":
                        seconds = Number(args[++i]);
                        break;
                    case "-host-click":
                        var click = args[++i];
                        var at = click.LastIndexOf('@');
                        clicks.Add((click[..at], Number(click[(at + 1)..])));
                        break;
                    case "-host-type":
                        var typed = args[++i];
                        var when = typed.LastIndexOf('@');
                        var field = typed.IndexOf('=');
                        typing.Add((typed[..field], typed[(field + 1)..when], Number(typed[(when + 1)..])));
                        break;
                    case "-host-keys":
                        var spec = args[++i].Split('@', '-');
                        keys.Add((Enum.Parse<Key>(spec[0], true), Number(spec[1]), spec.Length > 2 ? Number(spec[2]) : float.PositiveInfinity));
                        break;
                    case "-host-screen":
                        screen = true;
                        break;
                    case "--scene":
                        scene = args[++i];
                        break;
                    case "-host-no-environment":
                        environment = false;
                        break;
                }
            }

            var processArgs = UseCommandLine(args);
            EngineHost.Reset();
            EngineHost.Output = output;
            try
            {
                if (scene == "playground")
                {
                    PlaygroundScene.Register(environment);
                }
                else
                {
                    GameScene.Register();
                }

                EngineHost.LoadFirstScene();
                var clock = Stopwatch.StartNew();
                var shown = new List<string>();
                for (var frame = 0; frame * FrameTime < seconds; frame++)
                {
                    var time = frame * FrameTime;
                    foreach (var click in clicks.Where(c => c.At <= time && c.At > time - FrameTime))
                    {
                        EngineHost.ClickButton(click.Label);
                    }

                    foreach (var type in typing.Where(t => t.At <= time && t.At > time - FrameTime))
                    {
                        EngineHost.TypeText(type.Field, type.Text);
                    }

                    foreach (var key in keys)
                    {
                        if (key.From <= time && key.From > time - FrameTime)
                        {
                            EngineHost.PressKey(key.Key);
                        }
                        else if (key.To <= time && key.To > time - FrameTime)
                        {
                            EngineHost.ReleaseKey(key.Key);
                        }
                    }

                    var running = EngineHost.RunFrame(FrameTime);
                    if (screen && (!running || (frame + 1) % 60 == 0))
                    {
                        Show(output, time + FrameTime, shown);
                    }

                    if (!running)
                    {
                        break;
                    }

                    if (realTime && clock.Elapsed.TotalSeconds < time + FrameTime)
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(time + FrameTime - clock.Elapsed.TotalSeconds));
                    }
                }

                // -host-seconds ran out: the player is closed like a window, with the code quitting left (0 if none).
                EngineHost.Shutdown();
                if (screen)
                {
                    Show(output, seconds, shown);
                }

                return EngineHost.ExitCode;
            }
            finally
            {
                output.Flush();
                EngineHost.Output = null;
                if (processArgs != null)
                {
                    SetCommandLine(processArgs);
                }
            }
        }

        static float Number(string text) => float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>Prints what IMGUI drew in the last frame when it differs from what was printed last.</summary>
        static void Show(TextWriter output, float time, List<string> shown)
        {
            var lines = EngineHost.ScreenLines;
            if (lines.SequenceEqual(shown))
            {
                return;
            }

            shown.Clear();
            shown.AddRange(lines);
            output.WriteLine(string.Format(CultureInfo.InvariantCulture, "HOST_SCREEN t={0:0.0}", time));
            foreach (var line in lines)
            {
                output.WriteLine("  " + line);
            }
        }

        /// <summary>
        /// The game reads its flags from the process's command line. When the host runs in another process's
        /// place (a test), its arguments are put there for the run; returns what to restore, or null.
        /// </summary>
        static string[] UseCommandLine(string[] args)
        {
            var current = Environment.GetCommandLineArgs();
            if (current.Skip(1).SequenceEqual(args))
            {
                return null;
            }

            SetCommandLine(current.Take(1).Concat(args).ToArray());
            return current;
        }

        static void SetCommandLine(string[] commandLine) =>
            (typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic)
                ?? throw new PlatformNotSupportedException("The command line cannot be set in this runtime.")).SetValue(null, commandLine);
    }
}
