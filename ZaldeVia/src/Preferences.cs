using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ZaldeVia
{
    /// <summary>
    /// The window's settings as XmlSerializer stores them: public with public fields, because
    /// XmlSerializer only sees public members of public types. Lists start non-null so that callers
    /// can add to them before anything was loaded.
    /// </summary>
    public sealed class Preferences
    {
        /// <summary>Window bounds; a Width of 0 means none saved yet. Left may be negative on a
        /// monitor left of the primary one.</summary>
        public double Width, Height, Left, Top;
        /// <summary>"dark" or "light".</summary>
        public string Theme = "dark";
        /// <summary>Keeps the window above others.</summary>
        public bool Pinned;
        /// <summary>Name of the selected line.</summary>
        public string Selected;
        /// <summary>"programs" is game mode; anything else is global mode.</summary>
        public string ConnectionMode = "global";
        /// <summary>Rule sets of game mode, passed to the routing service as they stand. Both default
        /// to on, as RoutingSessionRequest does for requests that do not name them.</summary>
        public bool Korea = true, SeoulCloud = true;
        /// <summary>Programs routed in game mode (launchers or game executables).</summary>
        public List<string> Applications = new List<string>();
        /// <summary>Per-line label and note.</summary>
        public List<LineInfo> Lines = new List<LineInfo>();

        /// <summary>
        /// The entry of one line, created on first use. Names match exactly, as DeleteLineAsync removes
        /// them.
        /// </summary>
        public LineInfo Line(string name)
        {
            foreach (LineInfo line in Lines)
                if (line != null && line.Name == name) return line;
            var created = new LineInfo { Name = name };
            Lines.Add(created);
            return created;
        }

        /// <summary>
        /// The saved settings, or the defaults when there are none or they cannot be used: damaged
        /// settings must not keep the window from opening, and the next save replaces them.
        /// </summary>
        internal static Preferences Load(string path)
        {
            if (!File.Exists(path)) return new Preferences();
            try
            {
                EmbeddedWireGuard.RejectReparsePath(path);
                // Settings are small; anything larger is not ours and is ignored.
                if (new FileInfo(path).Length > 1024 * 1024) return new Preferences();
                Preferences loaded;
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                    loaded = (Preferences)new XmlSerializer(typeof(Preferences)).Deserialize(reader);
                if (loaded == null) return new Preferences();
                if (loaded.Applications == null) loaded.Applications = new List<string>();
                if (loaded.Lines == null) loaded.Lines = new List<LineInfo>();
                return loaded;
            }
            catch (InvalidOperationException) { return new Preferences(); }
            catch (IOException) { return new Preferences(); }
            catch (UnauthorizedAccessException) { return new Preferences(); }
            catch (XmlException) { return new Preferences(); }
        }

        /// <summary>Writes the settings atomically: a temporary file beside the target replaces it.</summary>
        internal void Save(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            EmbeddedWireGuard.RejectReparsePath(path);
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    new XmlSerializer(typeof(Preferences)).Serialize(stream, this);
                    stream.Flush(true);
                }
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
