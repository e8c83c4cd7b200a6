// Stand-in for a Canon EOS camera on USB, built in on every OS but Windows: it answers the PTP
// operations that Reader sends as a body would, from its block of the description file named by
// WPD_STUB_CAMERAS (stubs/cameras.txt is an example). Not the real device.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace LicznikMigawki
{
    internal class Camera
    {
        static readonly string[] MonProcs = { "FA_GetProperty", "MonOpen", "MonClose", "MonReadAndGetData" };
        static readonly string[] AdjustmentProcs = { "FA.Create", "InitializeAdjustmentFunction", "GetTotalShootCount", "GetCameraInformationData", "TerminateAdjustmentSystem" };

        readonly Dictionary<string, string> keys = new Dictionary<string, string>();
        readonly List<byte> events = new List<byte>();
        byte[] kept = new byte[0];
        public bool Lost;

        public string Get(string key) { string v; return keys.TryGetValue(key, out v) ? v : null; }

        /// Bloki key=value rozdzielone pustą linią, komentarze od '#'. Bez WPD_STUB_CAMERAS nie ma aparatu.
        public static List<Camera> Load()
        {
            var res = new List<Camera>();
            string path = Environment.GetEnvironmentVariable("WPD_STUB_CAMERAS");
            if (string.IsNullOrEmpty(path)) return res;
            Camera c = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line == "") c = null;
                if (line == "" || line.StartsWith("#")) continue;
                if (c == null) res.Add(c = new Camera());
                var kv = line.Split(new[] { '=' }, 2);
                c.keys[kv[0].Trim()] = kv[1].Trim();
            }
            return res;
        }

        /// Wykonuje operację PTP z danymi data; zwraca kod odpowiedzi, dane zwrotne i parametry odpowiedzi.
        public uint Operation(ushort op, uint[] args, byte[] data, out byte[] back, out uint[] resp)
        {
            back = new byte[0];
            resp = new uint[0];
            switch (op)
            {
                case 0x1001: back = DeviceInfo(); return 0x2001;
                case 0x9114: case 0x9115: case 0x9050: case 0x9051: return 0x2001;
                case 0x9127:
                    string v = Get(args[0].ToString("X4"));
                    if (args[0].ToString("X4") == Get("drops")) Lost = true;
                    else if (v != null) Event(args[0], args[0] == Reader.SerialNumber ? Encoding.ASCII.GetBytes(v + "\0") : BitConverter.GetBytes(uint.Parse(v)));
                    return 0x2001;
                case 0x9116:
                    back = events.Concat(new byte[] { 8, 0, 0, 0, 0, 0, 0, 0 }).ToArray();
                    events.Clear();
                    return 0x2001;
                case 0x9052: return Proc(data, args, out resp);
                case 0x9053: back = kept; return 0x2001;
                case 0x905B:
                    if (Encoding.ASCII.GetString(args.SelectMany(BitConverter.GetBytes).ToArray()).TrimEnd('\0') != "CAMINFODATA") return 0x2005;
                    back = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><CameraInformation><TotalShoot>" + Get("total")
                        + "</TotalShoot><Serial>" + Get("procserial") + "</Serial></CameraInformation>");
                    return 0x2001;
                default: return 0x2005;
            }
        }

        void Event(uint prop, byte[] value)
        {
            events.AddRange(BitConverter.GetBytes(12 + value.Length));
            events.AddRange(BitConverter.GetBytes(0xC189u));
            events.AddRange(BitConverter.GetBytes(prop));
            events.AddRange(value);
        }

        /// EventProc: nazwa procedury to ASCII do pierwszego zera danych. Procedury Mon ma tylko
        /// aparat z pamięcią mon.*, procedury regulacji tylko ten z total; refuses odrzuca jedną.
        uint Proc(byte[] d, uint[] args, out uint[] resp)
        {
            int z = Array.IndexOf(d, (byte)0);
            string name = Encoding.ASCII.GetString(d, 0, z < 0 ? d.Length : z);
            resp = new uint[0];
            if (!(MonProcs.Contains(name) && keys.Keys.Any(k => k.StartsWith("mon.")))
                && !(AdjustmentProcs.Contains(name) && Get("total") != null) || name == Get("refuses")) return 0x2002;
            uint result = name == "GetTotalShootCount" ? uint.Parse(Get("total")) : 0;
            byte[] back = name == "MonReadAndGetData" ? Mon(BitConverter.ToUInt32(d, 46), BitConverter.ToUInt32(d, 66)) : new byte[0];
            if (args[args.Length - 1] == 1) { kept = back; resp = new[] { result, (uint)back.Length }; }
            else resp = new[] { result };
            return 0x2001;
        }

        /// Pamięć Mon: mon.ADRES=bajty hex; bajty spoza opisu są zerami.
        byte[] Mon(uint addr, uint len)
        {
            var b = new byte[len];
            foreach (var kv in keys.Where(x => x.Key.StartsWith("mon.")))
            {
                long at = Convert.ToUInt32(kv.Key.Substring(4), 16) - (long)addr;
                byte[] m = Convert.FromHexString(kv.Value.Replace(" ", ""));
                for (int i = 0; i < m.Length; i++) if (at + i >= 0 && at + i < len) b[at + i] = m[i];
            }
            return b;
        }

        /// PTP DeviceInfo: wersja 1.00, rozszerzenie producenta 11 w wersji 1.00 bez opisu, tryb 0,
        /// pięć pustych tablic, potem producent, model, wersja i numer seryjny.
        byte[] DeviceInfo()
        {
            var b = new List<byte> { 100, 0, 11, 0, 0, 0, 100, 0, 0, 0, 0 };
            for (int i = 0; i < 5; i++) b.AddRange(BitConverter.GetBytes(0u));
            foreach (string k in new[] { "maker", "model", "version", "serial" })
            {
                string s = Get(k) ?? "";
                b.Add((byte)(s == "" ? 0 : s.Length + 1));
                if (s != "") b.AddRange(Encoding.Unicode.GetBytes(s + "\0"));
            }
            return b.ToArray();
        }
    }
}
