// Stand-in for the SIPSorcery package (namespace SIPSorcery.Net): the small SDP reader the stand-in
// peer connection uses to check and answer remote descriptions.
using System.Collections.Generic;
using System.Linq;

namespace SIPSorcery.Net
{
    internal class SdpMedia
    {
        public string Kind;
        public int Port;
        public string Proto;
        public List<string> Fmts;
        public List<string> Attrs = new List<string>();

        public string Attr(string name) => Value(name + ":");

        /// <summary>The formats of the m-line that carry an rtpmap, with their fmtp.</summary>
        public List<SDPAudioVideoMediaFormat> Formats =>
            Fmts.Where(f => int.TryParse(f, out _) && Value($"rtpmap:{f} ") != null)
                .Select(f => new SDPAudioVideoMediaFormat(int.Parse(f), Value($"rtpmap:{f} "), Value($"fmtp:{f} ")))
                .ToList();

        private string Value(string prefix) =>
            Attrs.Where(a => a.StartsWith(prefix)).Select(a => a.Substring(prefix.Length).Trim()).FirstOrDefault();
    }

    internal class Sdp
    {
        private static readonly string[] Directions = { "sendrecv", "sendonly", "recvonly", "inactive" };

        public List<string> Attrs = new List<string>();
        public List<SdpMedia> Media = new List<SdpMedia>();

        /// <summary>Reads an SDP; null when the text is not one (no "v=0" first, a line not "x=...",
        /// no o= or s= line, or an m-line without kind, port, protocol and a format).</summary>
        public static Sdp Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
            if (lines[0] != "v=0" || lines.Any(l => l.Length < 2 || l[1] != '=' || l[0] < 'a' || l[0] > 'z')) return null;
            if (!lines.Any(l => l.StartsWith("o=")) || !lines.Any(l => l.StartsWith("s="))) return null;

            var sdp = new Sdp();
            foreach (var line in lines)
            {
                if (line.StartsWith("m="))
                {
                    var parts = line.Substring(2).Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 4 || !int.TryParse(parts[1], out int port)) return null;
                    sdp.Media.Add(new SdpMedia { Kind = parts[0], Port = port, Proto = parts[2], Fmts = parts.Skip(3).ToList() });
                }
                else if (line.StartsWith("a="))
                {
                    (sdp.Media.Count > 0 ? sdp.Media[^1].Attrs : sdp.Attrs).Add(line.Substring(2));
                }
            }
            return sdp;
        }

        /// <summary>A media attribute, or the session-level one when the m-line has none.</summary>
        public string Attr(string name, SdpMedia media) =>
            media.Attr(name) ?? Attrs.Where(a => a.StartsWith(name + ":")).Select(a => a.Substring(name.Length + 1).Trim()).FirstOrDefault();

        public string Direction(SdpMedia media) =>
            media.Attrs.FirstOrDefault(Directions.Contains) ?? Attrs.FirstOrDefault(Directions.Contains) ?? "sendrecv";
    }
}
