/*
 * Sends raw PTP operations to a portable device through Windows Portable Devices. Every call goes
 * through Send, which sets the command category and id, lets the caller fill in the rest, and
 * turns a failed HRESULT or embedded error into PtpError. Command is a single exchange with no
 * data phase. Read and Write run begin, data and end steps that share the context string returned
 * by the begin step. Resp stores the response parameters in LastParams, so each call overwrites
 * them and callers must read them right after.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LicznikMigawki
{
    /// <summary>
    /// Sequential layout matches the native PROPERTYKEY, a GUID followed by a 32-bit id, so
    /// instances can be passed by ref to the COM interfaces.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PropertyKey
    {
        public Guid fmtid;
        public uint pid;
        public PropertyKey(Guid g, uint p) { fmtid = g; pid = p; }
    }

    /// <summary>
    /// Thrown for failing HRESULTs and rejected procedures; Reader catches this type separately so
    /// that a sequence can carry on.
    /// </summary>
    internal class PtpError : Exception
    {
        public PtpError(string m) : base(m) { }
    }

    /// Odpowiedź PTP w postaci, którą rozumie WPD: wszystko opakowane
    /// w IPortableDeviceValues.
    internal class Wpd : IDisposable
    {
        // Kategoria odpowiedzi standardowych poleceń PTP.
        static readonly Guid CAT = new Guid("4d545058-1a2e-4106-a357-771e0819fc56");
        static readonly Guid COMMON = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        static readonly Guid CLIENT = new Guid("204d9f0c-2292-4080-9f42-40664e70f859");
        static PropertyKey KCATEGORY = new PropertyKey(COMMON, 1001);
        static PropertyKey KCOMMAND = new PropertyKey(COMMON, 1002);
        static PropertyKey KHRESULT = new PropertyKey(COMMON, 1003);
        /// <summary>
        /// K pairs each id with the CAT category, while the keys above pair theirs with COMMON.
        /// </summary>
        static PropertyKey KOPCODE = K(1001), KPARAMS = K(1002), KRESP = K(1003), KRESPPARAMS = K(1004);
        static PropertyKey KCONTEXT = K(1006), KTOTAL = K(1007), KTOREAD = K(1008), KREAD = K(1009), KTOWRITE = K(1010), KDATA = K(1012), KOPTIMAL = K(1013);
        const uint CMD_NO_DATA = 12, CMD_READ = 13, CMD_WRITE = 14, CMD_READ_DATA = 15, CMD_WRITE_DATA = 16, CMD_END = 17;

        IPortableDevice dev;
        /// <summary>
        /// Starts empty and is replaced by every Resp call, including the final step of Read and
        /// Write.
        /// </summary>
        public uint[] LastParams = { };

        /// <summary>
        /// Fills a client-information value set and opens the device with it; a failing Open throws
        /// PtpError from the constructor.
        /// </summary>
        public Wpd(string id)
        {
            dev = Create<IPortableDevice>("728a21c5-3d9e-48d7-9810-864848f0f404");
            var c = NewValues();
            var k = new PropertyKey(CLIENT, 2);
            c.SetStringValue(ref k, "Licznik migawki Canon");
            k = new PropertyKey(CLIENT, 3); c.SetUnsignedIntegerValue(ref k, 1);
            k = new PropertyKey(CLIENT, 4); c.SetUnsignedIntegerValue(ref k, 0);
            k = new PropertyKey(CLIENT, 5); c.SetUnsignedIntegerValue(ref k, 0);
            k = new PropertyKey(CLIENT, 8); c.SetUnsignedIntegerValue(ref k, 0x00020000);
            Check(dev.Open(id, c), "Otwarcie aparatu");
        }

        static PropertyKey K(uint pid) { return new PropertyKey(CAT, pid); }

        /// <summary>
        /// When neither lookup finds a type, t is null and Activator.CreateInstance throws.
        /// </summary>
        public static T Create<T>(string clsid)
        {
            // Poza Windows nie ma rejestru COM: bierze klasę tego programu o tym GUID.
            Type t = Type.GetTypeFromCLSID(new Guid(clsid)) ?? Array.Find(typeof(Wpd).Assembly.GetTypes(), x => x.GUID == new Guid(clsid));
            return (T)Activator.CreateInstance(t);
        }
        static IPortableDeviceValues NewValues()
        {
            return Create<IPortableDeviceValues>("0c15d503-d017-47ce-9016-7b3f978721cc");
        }
        /// <summary>
        /// A negative HRESULT means failure; the message shows it as 8 hex digits.
        /// </summary>
        static void Check(int hr, string what)
        {
            if (hr < 0) throw new PtpError(what + ": błąd 0x" + hr.ToString("X8"));
        }

        /// <summary>
        /// The embedded error value is checked only when the response carries one, that is, when
        /// GetErrorValue succeeds.
        /// </summary>
        IPortableDeviceValues Send(uint cmd, Action<IPortableDeviceValues> fill)
        {
            var p = NewValues();
            var g = CAT;
            p.SetGuidValue(ref KCATEGORY, ref g);
            p.SetUnsignedIntegerValue(ref KCOMMAND, cmd);
            fill(p);
            IPortableDeviceValues r;
            Check(dev.SendCommand(0, p, out r), "Polecenie WPD " + cmd);
            // Błąd pośredni odpowiedzi WPD.
            int h;
            if (r.GetErrorValue(ref KHRESULT, out h) >= 0) Check(h, "Polecenie WPD " + cmd);
            return r;
        }

        /// <summary>
        /// Each argument is stored as a VT_UI4 in the pointer-sized field of PropVariant; with no
        /// arguments the collection stays empty.
        /// </summary>
        static void SetOp(IPortableDeviceValues p, ushort op, uint[] args)
        {
            p.SetUnsignedIntegerValue(ref KOPCODE, op);
            var col = Create<IPortableDevicePropVariantCollection>("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9");
            // VT_UI4 = 19
            foreach (uint a in args)
            {
                var v = new PropVariant();
                v.vt = 19;
                v.p = (IntPtr)(long)a;
                col.Add(ref v);
            }
            p.SetIPortableDevicePropVariantCollectionValue(ref KPARAMS, col);
        }

        /// <summary>
        /// A missing parameter collection leaves LastParams empty. A missing response code returns
        /// 0, which Reader's 0x2001 checks treat as a rejection.
        /// </summary>
        uint Resp(IPortableDeviceValues r)
        {
            var ps = new List<uint>();
            IPortableDevicePropVariantCollection col;
            if (r.GetIPortableDevicePropVariantCollectionValue(ref KRESPPARAMS, out col) >= 0 && col != null)
            {
                uint n = 0; col.GetCount(ref n);
                for (uint i = 0; i < n; i++)
                {
                    var v = new PropVariant();
                    if (col.GetAt(i, ref v) >= 0) ps.Add((uint)(long)v.p);
                }
            }
            LastParams = ps.ToArray();
            uint resp; return r.GetUnsignedIntegerValue(ref KRESP, out resp) < 0 ? 0u : resp;
        }

        public uint Command(ushort op, params uint[] args)
        {
            return Resp(Send(CMD_NO_DATA, p => SetOp(p, op, args)));
        }

        /// <summary>
        /// Reads in chunks of the device's optimal size, or 256 KiB when none is reported. With
        /// total = 600000, the chunks are 262144, 262144 and 75712. The loop also ends early on a
        /// zero-length chunk or a failed buffer read. The end step is always sent and supplies the
        /// return value.
        /// </summary>
        public uint Read(ushort op, out byte[] data, params uint[] args)
        {
            var begin = Send(CMD_READ, p => SetOp(p, op, args));
            // Kontekst transferu odebrany przez BEGIN.
            IntPtr pcx;
            Check(begin.GetStringValue(ref KCONTEXT, out pcx), "Kontekst transferu");
            string ctx = Marshal.PtrToStringUni(pcx); Marshal.FreeCoTaskMem(pcx);
            ulong total; begin.GetUnsignedLargeIntegerValue(ref KTOTAL, out total);
            uint step;
            if (begin.GetUnsignedIntegerValue(ref KOPTIMAL, out step) < 0 || step == 0) step = 262144;
            var buf = new List<byte>();
            while ((ulong)buf.Count < total)
            {
                uint want = (uint)Math.Min(step, total - (ulong)buf.Count);
                var rd = Send(CMD_READ_DATA, p =>
                {
                    // Kontekst, ilość, bufor tej samej wielkości - jak w COM-ie.
                    p.SetStringValue(ref KCONTEXT, ctx);
                    p.SetUnsignedIntegerValue(ref KTOREAD, want);
                    p.SetBufferValue(ref KDATA, new byte[want], want);
                });
                uint got;
                rd.GetUnsignedIntegerValue(ref KREAD, out got);
                if (got == 0) break;
                IntPtr pb; uint n;
                if (rd.GetBufferValue(ref KDATA, out pb, out n) < 0) break;
                // Copies the smaller of the reported count and the buffer size, so a mismatch
                // between the two never reads past the returned buffer.
                var chunk = new byte[Math.Min(got, n)];
                Marshal.Copy(pb, chunk, 0, chunk.Length);
                Marshal.FreeCoTaskMem(pb);
                buf.AddRange(chunk);
            }
            var end = Send(CMD_END, p => p.SetStringValue(ref KCONTEXT, ctx));
            data = buf.ToArray();
            return Resp(end);
        }

        /// <summary>
        /// The whole buffer goes in one data step, with its length announced in the begin step; the
        /// response of the end step is returned.
        /// </summary>
        public uint Write(ushort op, byte[] data, params uint[] args)
        {
            var b = Send(CMD_WRITE, p => { SetOp(p, op, args); p.SetUnsignedLargeIntegerValue(ref KTOTAL, (ulong)data.Length); });
            IntPtr pcx; Check(b.GetStringValue(ref KCONTEXT, out pcx), "Kontekst transferu");
            string ctx = Marshal.PtrToStringUni(pcx); Marshal.FreeCoTaskMem(pcx);
            Send(CMD_WRITE_DATA, p =>
            {
                p.SetStringValue(ref KCONTEXT, ctx);
                p.SetUnsignedIntegerValue(ref KTOWRITE, (uint)data.Length);
                p.SetBufferValue(ref KDATA, data, (uint)data.Length);
            });
            return Resp(Send(CMD_END, p => p.SetStringValue(ref KCONTEXT, ctx)));
        }

        /// <summary>
        /// Close errors are swallowed so that disposal never throws.
        /// </summary>
        public void Dispose() { try { if (dev != null) dev.Close(); } catch { } }
    }
}
