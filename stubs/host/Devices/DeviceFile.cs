// Stand-in for the devices: reads the plain-text device file (format in README.md) and keeps the frame
// clock. The host stand-in advances the frame; the native stand-in (stubs/native) reads the same file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace StandIn {

    public sealed class DeviceLine {
        public int Frame;
        public string Verb;
        public string Id;
        public readonly List<string> Args = new List<string>();
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Get(string key, string fallback = null) {
            string v;
            return Values.TryGetValue(key, out v) ? v : fallback;
        }

        public long GetInt(string key, long fallback = 0) {
            string v = Get(key);
            return v == null ? fallback : DeviceFile.ParseInt(v);
        }

        public override string ToString() { return Frame + " " + Verb + " " + Id; }
    }

    public static class DeviceFile {
        static readonly List<DeviceLine> lines = new List<DeviceLine>();
        static int frame;

        public static IReadOnlyList<DeviceLine> Lines { get { return lines; } }
        public static int Frame { get { return frame; } }

        [DllImport("standin")] static extern void StandIn_Load(string path);
        [DllImport("standin")] static extern void StandIn_SetFrame(int frame);
        [DllImport("standin")] static extern void StandIn_DispatchMessages();
        [DllImport("standin")] static extern void StandIn_DispatchRawInput();
        [DllImport("standin")] static extern void StandIn_Wgi_FrameStarted(int frame);

        public static event Action<int> FrameStarted;

        // loads the file for both stand-ins and sets the clock to frame 0
        public static void Load(string path) {
            lines.Clear();
            foreach (string raw in File.ReadAllLines(path)) {
                DeviceLine line = Parse(raw);
                if (line != null) lines.Add(line);
            }
            StandIn_Load(Path.GetFullPath(path));
            SetFrame(0);
        }

        public static void SetFrame(int value) {
            frame = value;
            StandIn_SetFrame(value);
            StandIn_DispatchMessages(); // the window messages of this frame (device notices), before its update
            // before this frame's raw input, which follows the new state
            foreach (DeviceLine l in lines.FindAll(x => x.Frame == frame && (x.Verb == "focus" || x.Verb == "pause" || x.Verb == "fullscreen"))) ApplicationChange(l);
            StandIn_DispatchRawInput(); // the raw keyboard and mouse input of this frame (WM_INPUT), before its update
            StandIn_Wgi_FrameStarted(value); // the WGI added/removed and key events of this frame, before its update
            if (FrameStarted != null) FrameStarted(value);
        }

        public static void NextFrame() { SetFrame(frame + 1); }

        // focus lost|gained, pause on|off: lost and on stop input (Rewired.ReInput.inputAllowed = false) unless
        // background=1 (the game runs in the background), gained and off allow it again; fullscreen on|off. Then the
        // framework's event is raised with the new state.
        static void ApplicationChange(DeviceLine l) {
            string first = l.Verb == "focus" ? "lost" : "on", second = l.Verb == "focus" ? "gained" : "off";
            string state = l.Args.Count > 0 ? l.Args[0] : null;
            if (state != first && state != second) { Console.Error.WriteLine("[device file] line \"" + l + "\": needs " + first + " or " + second); return; }
            bool isFirst = state == first;
            if (l.Verb != "fullscreen") Rewired.ReInput.inputAllowed = !isFirst || l.Get("background") == "1";
            if (l.Verb == "focus") Rewired.ReInput.RaiseApplicationFocusChanged(!isFirst);
            else if (l.Verb == "pause") Rewired.ReInput.RaiseApplicationPauseChanged(isFirst);
            else Rewired.ReInput.RaiseApplicationIsFullScreenChanged(isFirst);
        }

        internal static DeviceLine Parse(string raw) {
            List<string> tokens = Tokenize(raw);
            int f;
            if (tokens.Count < 3 || !int.TryParse(tokens[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out f)) return null;
            DeviceLine line = new DeviceLine { Frame = f, Verb = tokens[1], Id = tokens[2] };
            for (int i = 3; i < tokens.Count; i++) {
                int eq = tokens[i].IndexOf('=');
                if (eq < 0) line.Args.Add(tokens[i]);
                else line.Values[tokens[i].Substring(0, eq)] = tokens[i].Substring(eq + 1);
            }
            return line;
        }

        static List<string> Tokenize(string raw) {
            List<string> tokens = new List<string>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in raw) {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && c == '#') break;
                if (!quoted && char.IsWhiteSpace(c)) {
                    if (any) tokens.Add(sb.ToString());
                    sb.Clear(); any = false;
                    continue;
                }
                sb.Append(c); any = true;
            }
            if (any) tokens.Add(sb.ToString());
            return tokens;
        }

        public static long ParseInt(string v) {
            bool neg = v.StartsWith("-");
            string s = neg ? v.Substring(1) : v;
            long n = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? long.Parse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                : long.Parse(s, CultureInfo.InvariantCulture);
            return neg ? -n : n;
        }

        // the device lines that have arrived and not been removed by the current frame, in file order
        public static List<DeviceLine> Devices(string type = null) {
            List<DeviceLine> present = new List<DeviceLine>();
            foreach (DeviceLine l in lines) {
                if (l.Frame > frame) continue;
                if (l.Verb == "device") {
                    present.RemoveAll(d => d.Id == l.Id);
                    if (type == null || (l.Args.Count > 0 && l.Args[0] == type)) present.Add(l);
                } else if (l.Verb == "remove") present.RemoveAll(d => d.Id == l.Id);
            }
            return present;
        }
    }
}
