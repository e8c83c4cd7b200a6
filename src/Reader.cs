/*
 * Reads a camera's shutter count and serial number over PTP through Windows Portable Devices.
 * ListCameras enumerates devices, and Run opens one through Wpd. Run parses GetDeviceInfo for the
 * model and serial, switches on remote and event mode, and drains events into a property
 * dictionary. It then requests the counter properties and polls events until their values arrive.
 * For models in ProcFirst, or when no counter arrives, RunService falls back to service
 * procedures, first the Mon reads and then the named procedures. Results are left in static fields
 * that Run resets at the start, so callers read them after Run returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace LicznikMigawki
{
    /// <summary>
    /// One portable device as returned by ListCameras; Id is the identifier later passed to the Wpd
    /// constructor, and the other three strings are empty when their query fails.
    /// </summary>
    internal class CameraInfo
    {
        public string Id, Name, Description, Maker;
    }

    internal static class Reader
    {
        const ushort EOS_SetRemoteMode = 0x9114;
        const ushort EOS_SetEventMode = 0x9115;
        const ushort EOS_GetEvent = 0x9116;
        const ushort EOS_RequestDevicePropValue = 0x9127;
        const ushort GetDeviceInfo = 0x1001;

        /// <summary>
        /// Keys of the dictionary filled by ParseEvents and returned by Run, so callers look up the
        /// values under these codes.
        /// </summary>
        public const uint ShutterCounter = 0xD1AC;
        public const uint ShutterReleaseCounter = 0xD167;
        public const uint SerialNumber = 0xD1AF;

        /// <summary>
        /// Set when RequestDevicePropValue or a polling GetEvent throws; Run then returns
        /// immediately with whatever properties it already has.
        /// </summary>
        public static bool Lost;

        /// <summary>
        /// Null until RunProcs gets a value from GetTotalShootCount or from the TotalShoot element
        /// of the XML.
        /// </summary>
        public static uint? TotalShoot;
        public static string ProcSerial = "";

        /// <summary>
        /// EventProc carries a procedure name, or a name with a parameter block, in its data phase;
        /// GetProcReturn and GetProcData read results back afterwards.
        /// </summary>
        const ushort EventProcInit = 0x9050;
        const ushort EventProcEnd = 0x9051;
        const ushort EventProc = 0x9052;
        const ushort GetProcReturn = 0x9053;
        const ushort GetProcData = 0x905B;

        /// <summary>
        /// Uses the two-call pattern: GetDevices with a null buffer reports the count, then a
        /// buffer of that many pointers is filled. Each id string is copied and then freed with
        /// FreeCoTaskMem, and the pointer array is freed in finally. An empty list comes back when
        /// there are no devices or the second call fails.
        /// </summary>
        public static List<CameraInfo> ListCameras()
        {
            var res = new List<CameraInfo>();
            var mgr = Wpd.Create<IPortableDeviceManager>("0af10cec-2ecd-4b92-9581-34f6ae0637f3");
            mgr.RefreshDeviceList();

            uint count = 0;
            mgr.GetDevices(IntPtr.Zero, ref count);
            if (count == 0) return res;

            IntPtr arr = Marshal.AllocHGlobal(IntPtr.Size * (int)count);
            try
            {
                // count is passed by ref again, so the loop uses the count reported by this second
                // call.
                if (mgr.GetDevices(arr, ref count) < 0) return res;
                for (int i = 0; i < count; i++)
                {
                    IntPtr p = Marshal.ReadIntPtr(arr, i * IntPtr.Size);
                    string id = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    res.Add(new CameraInfo
                    {
                        Id = id,
                        Name = Str(mgr.GetDeviceFriendlyName, id),
                        Description = Str(mgr.GetDeviceDescription, id),
                        Maker = Str(mgr.GetDeviceManufacturer, id)
                    });
                }
            }
            finally { Marshal.FreeHGlobal(arr); }
            return res;
        }

        delegate int StrFn(string id, IntPtr buf, ref uint size);

        /// <summary>
        /// Same two-call pattern for one string property: the first call reports the length n in
        /// characters. The buffer gets n*2+2 bytes, room for UTF-16 text plus a terminator, so n =
        /// 10 allocates 22 bytes. Returns "" when n is 0 or the second call fails.
        /// </summary>
        static string Str(StrFn f, string id)
        {
            uint n = 0;
            f(id, IntPtr.Zero, ref n);
            if (n == 0) return "";
            IntPtr b = Marshal.AllocHGlobal((int)n * 2 + 2);
            try { return f(id, b, ref n) < 0 ? "" : Marshal.PtrToStringUni(b); }
            finally { Marshal.FreeHGlobal(b); }
        }

        /// <summary>
        /// Walks a buffer of event records, each starting with a 32-bit length and a 32-bit type.
        /// For a property change, the next 4 bytes are the property code and the rest is the value,
        /// so a 16-byte record yields a 4-byte value. A later record for the same code overwrites
        /// the earlier one. Returns the number of records walked, not the number of properties; a
        /// null buffer gives 0.
        /// </summary>
        public static int ParseEvents(byte[] d, Dictionary<uint, byte[]> props)
        {
            int pos = 0, count = 0;
            while (d != null && pos + 8 <= d.Length)
            {
                uint len = BitConverter.ToUInt32(d, pos);
                uint type = BitConverter.ToUInt32(d, pos + 4);
                // Stops at a length too short for its own header, at a record running past the
                // buffer, or at the 8-byte record of type 0 that ends the list.
                if (len < 8 || pos + len > d.Length || (len == 8 && type == 0)) break;
                // Zmiana wartości właściwości.
                if (type == 0xC189 && len >= 12)
                {
                    uint prop = BitConverter.ToUInt32(d, pos + 8);
                    var val = new byte[len - 12];
                    Array.Copy(d, pos + 12, val, 0, val.Length);
                    props[prop] = val;
                }
                pos += (int)len;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Filled only by RunMon. RunService reads MonCount to decide whether RunProcs still has to
        /// run.
        /// </summary>
        public static uint[] MonValues;
        public static uint? MonCount;

        /// <summary>
        /// Model suffixes for which Run skips the property requests and goes straight to the
        /// service procedures; each is matched at the end of DeviceModel after a space or a hyphen.
        /// </summary>
        static readonly string[] ProcFirst = { "80D", "5D Mark IV", "1D X Mark II" };

        /// <summary>
        /// Runs three EventProcInit calls, two optional FA_GetProperty calls, MonOpen, and then
        /// MonRead at several addresses. opened turns true only after MonOpen succeeds, so MonClose
        /// is sent only for an opened session, while EventProcEnd is always attempted. Every
        /// exception is logged rather than thrown, and any failure ends the sequence where it
        /// happened.
        /// </summary>
        static void RunMon(Wpd w, Action<string> log)
        {
            bool opened = false;
            try
            {
                for (int i = 0; i < 3; i++) log("EventProcInit: " + H(w.Command(EventProcInit)));

                // Rejections of these two calls are tolerated. The catch covers only PtpError, so
                // any other exception reaches the outer catch and MonOpen is never sent.
                try
                {
                    ProcWithData(w, "FA_GetProperty(CSC 1)", Hex("46415f47657450726f706572747900020000004353430001000002000000000000000000000000435343000000000000000000000000000000000000000000"), log);
                    ProcWithData(w, "FA_GetProperty(CSC 6)", Hex("46415f47657450726f706572747900020000004353430006000001000000000000000000000000435343000000000000000000000000000000000000000000"), log);
                }
                catch (PtpError e) { log(e.Message + ", próbuję dalej"); }

                ProcNoData(w, "MonOpen", 28, log);
                opened = true;

                var a = MonRead(w, 0x1015, 10, log);
                // Only a full 10-byte reply is decoded; a shorter one leaves MonCount null, which
                // makes RunService go on to RunProcs.
                if (a.Length >= 10)
                {
                    uint c = (uint)a[0] << 16 | (uint)a[1] << 8; for (int j = 2; j < 10; j++) c |= a[j];
                    MonCount = c;
                    log("Licznik z 0x1015: " + MonCount);
                }
                MonRead(w, 0x1001, 10, log);
                MonRead(w, 0x100B, 10, log);
                var g = MonRead(w, 0x1188, 48, log);
                // Decodes eight big-endian 32-bit values starting at byte 16: bytes 16..19 give
                // v[0] and bytes 44..47 give v[7], hence the 48-byte minimum. For example, bytes
                // 00 00 01 2C at offset 16 give v[0] = 300.
                if (g.Length >= 48)
                {
                    var v = new uint[8];
                    for (int i = 0; i < 8; i++)
                        v[i] = (uint)g[16 + 4 * i] << 24 | (uint)g[17 + 4 * i] << 16 | (uint)g[18 + 4 * i] << 8 | (uint)g[19 + 4 * i];
                    MonValues = v;
                    log("Liczby z 0x1188 (od bajtu 16): " + string.Join(", ", Array.ConvertAll(v, x => x.ToString())));
                }
            }
            catch (Exception e) { log("Procedury Mon: " + e.Message); }
            finally
            {
                if (opened) { try { ProcNoData(w, "MonClose", 28, log); } catch (Exception e) { log("MonClose: " + e.Message); } }
                try { log("EventProcEnd: " + H(w.Command(EventProcEnd))); } catch (Exception e) { log("EventProcEnd: " + e.Message); }
            }
        }

        /// <summary>
        /// When DeviceModel contains the substring tested here, the Mon procedures are skipped.
        /// Otherwise RunMon runs first, and RunProcs runs only if it left MonCount null.
        /// </summary>
        static void RunService(Wpd w, Action<string> log)
        {
            if (!DeviceModel.Contains("EOS M")) { RunMon(w, log); if (MonCount != null) return; }
            RunProcs(w, log);
        }

        /// <summary>
        /// opened is set right after the init calls, before any procedure, so
        /// TerminateAdjustmentSystem and EventProcEnd are sent even when every procedure fails.
        /// Each rejected procedure is logged and the next one is still tried.
        /// </summary>
        static void RunProcs(Wpd w, Action<string> log)
        {
            bool opened = false;
            try
            {
                for (int i = 0; i < 3; i++) log("EventProcInit: " + H(w.Command(EventProcInit)));
                opened = true;
                try { Proc(w, "FA.Create", log); } catch (PtpError e) { log(e.Message + ", próbuję dalej"); }
                try { Proc(w, "InitializeAdjustmentFunction", log); } catch (PtpError e) { log(e.Message + ", próbuję dalej"); }

                // The procedure's return value is kept as a fallback. The TotalShoot field from
                // the XML, when present, replaces it; a rejected procedure still lets the XML be read.
                try { TotalShoot = Proc(w, "GetTotalShootCount", log); } catch (PtpError e) { log(e.Message + ", próbuję dalej"); }

                try
                {
                    Proc(w, "GetCameraInformationData", log);
                    byte[] d;
                    // The arguments are fixed operation parameters. d holds whatever the data
                    // phase returned, which may be empty.
                    uint ok = w.Read(GetProcData, out d, 0x494D4143, 0x444F464E, 0x415441, 0, 0);
                    // Trailing NUL bytes are dropped. A null buffer becomes an empty string, so
                    // both regexes simply fail and the earlier values stay.
                    string xml = System.Text.Encoding.UTF8.GetString(d ?? new byte[0]).TrimEnd('\0');
                    log("CAMINFODATA: " + H(ok) + ", " + xml.Length + " znaków");
                    log(xml);
                    var m = Regex.Match(xml, "<TotalShoot>(\\d+)</TotalShoot>");
                    // Digits beyond the uint range make uint.Parse throw. The catch below then
                    // keeps the procedure's value and skips the serial.
                    if (m.Success) TotalShoot = uint.Parse(m.Groups[1].Value);
                    m = Regex.Match(xml, "<Serial>([^<]+)</Serial>");
                    if (m.Success) ProcSerial = m.Groups[1].Value.Trim();
                }
                catch (Exception e) { log("CAMINFODATA: " + e.Message); }
            }
            catch (Exception e) { log("Procedury: " + e.Message); }
            finally
            {
                if (opened)
                {
                    try { Proc(w, "TerminateAdjustmentSystem", log); } catch (Exception e) { log("TerminateAdjustmentSystem: " + e.Message); }
                    try { log("EventProcEnd: " + H(w.Command(EventProcEnd))); } catch (Exception e) { log("EventProcEnd: " + e.Message); }
                }
            }
        }

        /// <summary>
        /// Sends the ASCII name followed by 5 zero bytes, so "FA.Create" (9 characters) becomes 14
        /// bytes. Returns the first response parameter, or 0 when there is none. Any response other
        /// than 0x2001 is logged and then thrown as PtpError.
        /// </summary>
        static uint Proc(Wpd w, string name, Action<string> log)
        {
            var p = new byte[name.Length + 5];
            System.Text.Encoding.ASCII.GetBytes(name, 0, name.Length, p, 0);
            uint r = w.Write(EventProc, p, 0, 0);
            uint ret = w.LastParams.Length > 0 ? w.LastParams[0] : 0;
            log("Procedura " + name + ": " + H(r) + ", wynik " + ret);
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
            return ret;
        }

        /// <summary>
        /// Set from GetDeviceInfo in Run. DeviceModel decides both the ProcFirst shortcut and the
        /// branch taken in RunService.
        /// </summary>
        public static string DeviceSerial = "", DeviceModel = "";

        /// <summary>
        /// Turns each pair of hex digits into one byte. An odd trailing digit is ignored because
        /// the length is halved with integer division, and a non-hex pair throws FormatException.
        /// </summary>
        static byte[] Hex(string h)
        {
            var b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(2 * i, 2), 16);
            return b;
        }

        /// <summary>
        /// Sends the payload with operation parameters 0 and 1, and logs the second response
        /// parameter as the data size. After an accepted call, GetProcReturn reads the result.
        /// Returns an empty array instead of null.
        /// </summary>
        static byte[] ProcWithData(Wpd w, string name, byte[] payload, Action<string> log)
        {
            uint r = w.Write(EventProc, payload, 0, 1);
            uint d = w.LastParams.Length > 1 ? w.LastParams[1] : 0;
            log("Procedura " + name + ": " + H(r) + ", danych " + d);
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
            byte[] resp; r = w.Read(GetProcReturn, out resp, 0, 0, 1);
            log("  dane " + H(r) + ": " + BitConverter.ToString(resp ?? new byte[0]));
            return resp ?? new byte[0];
        }

        /// <summary>
        /// Zero bytes follow the name: 1 plus pad, so "MonOpen" with pad 28 sends 7+1+28 = 36
        /// bytes.
        /// </summary>
        static void ProcNoData(Wpd w, string name, int pad, Action<string> log)
        {
            var p = new byte[name.Length + 1 + pad]; // zera końcowe
            System.Text.Encoding.ASCII.GetBytes(name, 0, name.Length, p, 0);
            uint r = w.Write(EventProc, p, 0, 0);
            log("Procedura " + name + ": " + H(r));
            if (r != 0x2001) throw new PtpError("procedura " + name + " odrzucona (" + H(r) + ")");
        }

        /// <summary>
        /// Copies a fixed template and writes addr at offset 46 and len at offset 66 as 4-byte
        /// values in BitConverter byte order, overwriting the template bytes there.
        /// </summary>
        static byte[] MonRead(Wpd w, uint addr, uint len, Action<string> log)
        {
            var pay = Hex("4d6f6e52656164416e6447657444617461" +
                          "000300000002000000020000000000000000000000000000000200000000000000000000000000000000000000020000000000000000000000000000000000000000000000");
            BitConverter.GetBytes(addr).CopyTo(pay, 46);
            BitConverter.GetBytes(len).CopyTo(pay, 66);
            return ProcWithData(w, "MonReadAndGetData(0x" + addr.ToString("X4") + ", " + len + ")", pay, log);
        }

        /// <summary>
        /// Formats at least four uppercase hex digits: 5 gives "0x0005", 0x2001 gives "0x2001", and
        /// larger values keep all their digits.
        /// </summary>
        static string H(uint v) { return "0x" + v.ToString("X4"); }

        /// <summary>
        /// Accepts a trimmed string of at least 16 characters whose hex digits, after leading zeros
        /// are stripped, number 1 to 8, and returns that value in decimal. For example,
        /// "0000000012AB34CD" gives "313210061". All zeros or a non-hex digit give "".
        /// </summary>
        static string SerialFromDeviceInfo(string s)
        {
            s = s.Trim();
            string h = s.TrimStart('0');
            if (s.Length < 16 || h.Length == 0 || h.Length > 8) return "";
            try { return Convert.ToUInt32(h, 16).ToString(); } catch { return ""; }
        }

        /// <summary>
        /// Reads a PTP DeviceInfo dataset, first at offset 0 and then at 12 in case a container
        /// header precedes it. The dataset's 8-byte fixed header is skipped, then the vendor
        /// description, the functional mode and five uint16 arrays, before the four strings. A
        /// wrong offset fails through an index exception or an oversized array and falls through to
        /// the next start. Returns null unless the manufacturer contains the expected name,
        /// compared case-insensitively.
        /// </summary>
        static string[] ParseDeviceInfo(byte[] d)
        {
            if (d == null) return null;
            foreach (int start in new[] { 0, 12 })
            try
            {
                int i = start + 8;
                // A PTP string is a count byte followed by that many UTF-16 units, terminator
                // included; zero units are dropped from the result.
                Func<string> s = () => {
                    int n = d[i]; var sb = new System.Text.StringBuilder();
                    for (int k = 0; k < n; k++) { var c = (char)BitConverter.ToUInt16(d, i + 1 + 2 * k); if (c != 0) sb.Append(c); }
                    i += 1 + 2 * n; return sb.ToString(); };
                // Skips a uint16 array: a 4-byte count and 2 bytes per element. A count above 2000
                // is treated as a misaligned parse.
                Action arr = () => { uint n = BitConverter.ToUInt32(d, i); if (n > 2000) throw new Exception(); i += 4 + 2 * (int)n; };
                s(); i += 2;
                arr(); arr(); arr(); arr(); arr();  // 5 tablic
                var r = new[] { s(), s(), s(), s() }; // ManufacturerId, Model, Version, SerialNumber
                if (r[0].IndexOf("Canon", StringComparison.OrdinalIgnoreCase) >= 0 && i <= d.Length)
                    return r;
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Opens the device for the duration of the call, so Dispose closes it on every return
        /// path. The three initial GetEvent reads are outside any try, so a failure there leaves
        /// Run by exception.
        /// </summary>
        public static Dictionary<uint, byte[]> Run(CameraInfo cam, Action<string> log)
        {
            var props = new Dictionary<uint, byte[]>();
            using (var w = new Wpd(cam.Id))
            {
                byte[] dat;
                uint r;
                // The static results are reset before GetDeviceInfo, so that none of a previous
                // camera's values remain if that read throws.
                DeviceSerial = ""; DeviceModel = ""; Lost = false;
                TotalShoot = null; ProcSerial = ""; MonValues = null; MonCount = null;
                try
                {
                    r = w.Read(GetDeviceInfo, out dat);
                    log("GetDeviceInfo: " + H(r) + ", " + (dat != null ? dat.Length : 0) + " B");

                    var info = ParseDeviceInfo(dat);
                    if (info != null)
                    {
                        DeviceSerial = SerialFromDeviceInfo(info[3]);
                        DeviceModel = (info[1] ?? "").Trim();
                        log("Dane urządzenia: " + info[0] + " | " + info[1] + " | firmware " + info[2] + " | SN " + info[3]);
                    }
                }
                catch (Exception e) { log("GetDeviceInfo: " + e.Message); }

                try
                {
                    r = w.Command(EOS_SetRemoteMode, 0x01);
                    log("SetRemoteMode(1): " + H(r));
                    // When mode 1 is not answered with 0x2001, the value 0x15 is tried once; that
                    // result is only logged.
                    if (r != 0x2001) { r = w.Command(EOS_SetRemoteMode, 0x15); log("SetRemoteMode(0x15): " + H(r)); }
                }
                catch (Exception e) { log("SetRemoteMode: " + e.Message); }

                try { r = w.Command(EOS_SetEventMode, 0x01); log("SetEventMode(1): " + H(r)); }
                catch (Exception e) { log("SetEventMode: " + e.Message); }

                for (int i = 0; i < 3; i++)
                {
                    r = w.Read(EOS_GetEvent, out dat);
                    log("GetEvent: " + H(r) + ", zdarzeń " + ParseEvents(dat, props));
                }

                // Część modeli zrywa połączenie przy pytaniu o 0xD1AC.
                if (Array.Exists(ProcFirst, x => DeviceModel.EndsWith(" " + x) || DeviceModel.EndsWith("-" + x))
                    && !props.ContainsKey(ShutterCounter) && !props.ContainsKey(ShutterReleaseCounter))
                {
                    log("Ten model zrywa połączenie przy pytaniu o 0xD1AC: czytam procedurami serwisowymi.");
                    RunService(w, log);
                    try { w.Command(EOS_SetEventMode, 0); w.Command(EOS_SetRemoteMode, 0); } catch { }
                    return props;
                }

                uint[] want = { ShutterCounter, ShutterReleaseCounter, SerialNumber };
                // Stops at the first request that throws, marking the connection as Lost so the
                // polling below is skipped.
                foreach (uint p in want)
                {
                    try { r = w.Command(EOS_RequestDevicePropValue, p); log("RequestDevicePropValue(" + H(p) + "): " + H(r)); }
                    catch (Exception e) { log("RequestDevicePropValue(" + H(p) + "): " + e.Message); Lost = true; break; }
                }

                // Polls up to 4 times, 300 ms apart, until both ShutterCounter and SerialNumber
                // are present; ShutterReleaseCounter alone does not end the loop. If the serial
                // never arrives, this takes about 1.2 s.
                for (int i = 0; i < 4 && !Lost && (!props.ContainsKey(ShutterCounter) || !props.ContainsKey(SerialNumber)); i++)
                {
                    System.Threading.Thread.Sleep(300);
                    try { r = w.Read(EOS_GetEvent, out dat); }
                    catch (Exception e) { log("GetEvent: " + e.Message); Lost = true; break; }
                    log("GetEvent: " + H(r) + ", zdarzeń " + ParseEvents(dat, props));
                }

                if (Lost) return props;

                // The fallback runs only when neither counter code arrived.
                if (!props.ContainsKey(ShutterCounter) && !props.ContainsKey(ShutterReleaseCounter))
                    RunService(w, log);

                // Event and remote mode are switched back to 0, and errors are ignored because the
                // result is already gathered.
                try { w.Command(EOS_SetEventMode, 0); w.Command(EOS_SetRemoteMode, 0); } catch { }
            }
            return props;
        }
    }
}
