using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Realtime;
using Quantum;
using UnityEngine;
using Input = UnityEngine.Input;
using KeyCode = UnityEngine.KeyCode;

/// <summary>
/// The start: builds the scene and runs the host's frame loop at 60 frames a second of simulated
/// time, pressing and releasing keys as a script says, and prints the host's log, each line after
/// its frame number. See README, "Start".
/// </summary>
static class Program
{
    const string SecondUser = "second player";

    static int Main(string[] args)
    {
        string keys = "-", second = null;
        int status = 0, frames = -1;
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--prefs": PlayerPrefs.FilePath = args[++i]; break;
                case "--p2": second = args[++i]; break;
                case "--status": status = int.Parse(args[++i]); break;
                case "--frames": frames = int.Parse(args[++i]); break;
                default: keys = args[i]; break;
            }
        }
        var script = Read(keys == "-" ? Console.In : File.OpenText(keys), "down", "up", "wait");
        var script2 = second == null ? new List<string[]>() : Read(File.OpenText(second), "down", "up", "wait", "join", "leave", "drop");
        if (frames < 0) frames = script.Concat(script2).Select(l => int.Parse(l[0])).DefaultIfEmpty(0).Max() + 60;

        var log = new FrameWriter(Console.Out);
        Console.SetOut(log);
        SceneBuilder.Start();
        var input = new Quantum.Input();
        Room room = null;
        var join = false;
        for (log.Frame = 1; log.Frame <= frames; log.Frame++)
        {
            foreach (var l in script.Where(l => int.Parse(l[0]) == log.Frame && l[1] != "wait"))
            {
                Input.SetKey(Enum.Parse<KeyCode>(l[2]), l[1] == "down");
            }
            var changed = false;
            foreach (var l in script2.Where(l => int.Parse(l[0]) == log.Frame))
            {
                switch (l[1])
                {
                    case "wait": break;
                    case "join": join = true; break;
                    case "leave": room?.Leave(SecondUser); break;
                    case "drop": (room ?? Room.Current)?.Drop(); break;
                    default: changed |= Press(ref input, l[2], l[1] == "down"); break;
                }
            }
            // A join takes the room of the search now running, or of the next one.
            if (join && Room.Current != null && QuantumRunner.Default?.Id == nameof(GameSystem) && Room.Current.Join(SecondUser))
            {
                join = false;
                room = Room.Current;
                changed = true;
            }
            if (changed && room != null) room.RemoteInput.Enqueue(input);
            Host.Step();
            if (status > 0 && log.Frame % status == 0) Status();
        }
        return 0;
    }

    /// <summary>
    /// Lines "FRAME WORD [KEY]" ("wait" only makes the script that long); blank lines and lines
    /// starting with # are skipped.
    /// </summary>
    static List<string[]> Read(TextReader reader, params string[] known)
    {
        var lines = new List<string[]>();
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) continue;
            if (!int.TryParse(words[0], out _) || words.Length < 2 || !known.Contains(words[1]) ||
                words.Length < (words[1] == "down" || words[1] == "up" ? 3 : 2))
            {
                throw new FormatException("bad script line: " + line);
            }
            lines.Add(words);
        }
        return lines;
    }

    /// <summary>
    /// The second player's buttons: left, right, jump, action, confirm.
    /// </summary>
    static bool Press(ref Quantum.Input input, string button, bool down)
    {
        switch (button)
        {
            case "left": input.left = down; break;
            case "right": input.right = down; break;
            case "jump": input.jump = down; break;
            case "action": input.action = down; break;
            case "confirm": input.confirm = down; break;
            default: throw new FormatException("unknown button: " + button);
        }
        return true;
    }

    /// <summary>
    /// The session's players in its latest tick: position, facing, state and status; what the lobby's
    /// player stands at; slow motion.
    /// </summary>
    static void Status()
    {
        var f = QuantumRunner.DefaultGame?.Frames?.Verified;
        if (f == null)
        {
            Console.WriteLine("status: no session");
            return;
        }
        var line = new StringBuilder($"status: {QuantumRunner.Default.Id} tick {f.Number}");
        foreach (var pair in f.GetComponentIterator<PlayerComponent>())
        {
            var p = pair.Component;
            var position = f.Get<Transform2D>(pair.Entity).Position;
            line.Append($" | {p.index} {p.controlMode} ({position.X.AsFloat:0.00}, {position.Y.AsFloat:0.00})")
                .Append(p.isFlip ? " facing left" : " facing right").Append(p.isGrounded ? "" : " airborne")
                .Append(p.hasSword ? " armed" : "").Append(p.isBlock ? " blocking" : "").Append(" " + p.status);
        }
        if (f.TryGetSingleton<LobbyComponent>(out var lobby) && lobby.interactableEntity != EntityRef.None)
        {
            line.Append(" | at interactable " + lobby.interactableEntity);
        }
        if (Time.timeScale != 1f)
        {
            line.Append($" | time scale {Time.timeScale:0.##}");
        }
        Console.WriteLine(line);
    }

    /// <summary>
    /// Writes each line after the number of the frame being run.
    /// </summary>
    sealed class FrameWriter : TextWriter
    {
        readonly TextWriter _out;
        public int Frame;

        public FrameWriter(TextWriter output) => _out = output;

        public override Encoding Encoding => _out.Encoding;

        public override void WriteLine(string value) => _out.WriteLine($"{Frame,6}  {value}");
    }
}
