// Stand-in for Windows Portable Devices (WPD), built in on every OS but Windows: the four COM
// classes that Reader.cs and Wpd.cs create, by their CLSIDs, over the cameras of the description
// file (Camera.cs). Not the real WPD; the placeholder slots do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LicznikMigawki
{
    [Guid("0af10cec-2ecd-4b92-9581-34f6ae0637f3")]
    internal class PortableDeviceManager : IPortableDeviceManager
    {
        List<Camera> cams = Camera.Load();

        public int GetDevices(IntPtr ids, ref uint count)
        {
            if (ids == IntPtr.Zero) { count = (uint)cams.Count; return 0; }
            count = Math.Min(count, (uint)cams.Count);
            for (int i = 0; i < count; i++) Marshal.WriteIntPtr(ids, i * IntPtr.Size, Marshal.StringToCoTaskMemUni(cams[i].Get("id")));
            return 0;
        }

        public void RefreshDeviceList() { cams = Camera.Load(); }
        /// <summary>
        /// Here the incoming size is ignored and the whole text is copied into buf; the real
        /// manager rejects a buffer smaller than the text.
        /// </summary>
        public int GetDeviceFriendlyName(string id, IntPtr buf, ref uint size) { return Str(id, "name", buf, ref size); }
        public int GetDeviceDescription(string id, IntPtr buf, ref uint size) { return Str(id, "description", buf, ref size); }
        public int GetDeviceManufacturer(string id, IntPtr buf, ref uint size) { return Str(id, "maker", buf, ref size); }

        /// Bez bufora podaje potrzebny rozmiar w znakach, z buforem kopiuje tekst i zero końcowe.
        int Str(string id, string key, IntPtr buf, ref uint size)
        {
            var c = cams.Find(x => x.Get("id") == id);
            if (c == null) return PortableDeviceValues.NotFound;
            string s = (c.Get(key) ?? "") + "\0";
            if (buf != IntPtr.Zero) Marshal.Copy(s.ToCharArray(), 0, buf, s.Length);
            size = (uint)s.Length;
            return 0;
        }
    }

    [Guid("728a21c5-3d9e-48d7-9810-864848f0f404")]
    internal class PortableDevice : IPortableDevice
    {
        const int Gone = unchecked((int)0x8007001F); // ERROR_GEN_FAILURE: aparat odpadł od USB
        static readonly Guid Mtp = new Guid("4d545058-1a2e-4106-a357-771e0819fc56");
        static readonly Guid Common = new Guid("F0422A9C-5DC8-4440-B5BD-5DF28835658A");

        class Transfer { public ushort Op; public uint[] Args; public List<byte> Data = new List<byte>(); public int Pos; public uint Code; public uint[] Resp; }

        Camera cam;
        readonly Dictionary<string, Transfer> transfers = new Dictionary<string, Transfer>();

        static PropertyKey K(uint pid) { return new PropertyKey(Mtp, pid); }

        public int Open(string id, IPortableDeviceValues clientInfo)
        {
            cam = Camera.Load().Find(x => x.Get("id") == id);
            return cam == null ? PortableDeviceValues.NotFound : 0;
        }

        /// Polecenia MTP 12 do 17: bez danych, początek odczytu, początek zapisu, odczyt, zapis,
        /// koniec transferu. Operacja z danymi do zapisu idzie do aparatu na końcu transferu.
        public int SendCommand(uint flags, IPortableDeviceValues parameters, out IPortableDeviceValues results)
        {
            var p = (PortableDeviceValues)parameters;
            var r = new PortableDeviceValues();
            results = r;
            // Only commands in the MTP extension category are handled here; any other category
            // gets the disconnection error, whereas the real WPD serves its other command
            // categories.
            if (cam == null || cam.Lost || !Mtp.Equals(p.Get(new PropertyKey(Common, 1001)))) return Gone;
            uint cmd = (uint)p.Get(new PropertyKey(Common, 1002));
            Transfer t = null;
            if (cmd >= 12 && cmd <= 14)
            {
                var args = new List<uint>();
                foreach (var v in ((PortableDevicePropVariantCollection)p.Get(K(1002))).Items) args.Add((uint)(long)v.p);
                t = new Transfer { Op = (ushort)(uint)p.Get(K(1001)), Args = args.ToArray() };
                if (cmd != 14) Run(t);
                if (cmd == 12) Reply(r, t);
                else
                {
                    string ctx = Guid.NewGuid().ToString();
                    transfers[ctx] = t;
                    r.Set(K(1006), ctx);
                    r.Set(K(1007), (ulong)t.Data.Count);
                    if (cam.Get("chunk") != null) r.Set(K(1013), uint.Parse(cam.Get("chunk")));
                }
            }
            else if (!transfers.TryGetValue((string)p.Get(K(1006)) ?? "", out t)) return PortableDeviceValues.NotFound;
            else if (cmd == 15)
            {
                int n = Math.Min((int)(uint)p.Get(K(1008)), t.Data.Count - t.Pos);
                r.Set(K(1009), (uint)n);
                r.Set(K(1012), t.Data.GetRange(t.Pos, n).ToArray());
                t.Pos += n;
            }
            else if (cmd == 16) t.Data.AddRange((byte[])p.Get(K(1012)));
            else if (cmd == 17)
            {
                if (t.Resp == null) Run(t);
                transfers.Remove((string)p.Get(K(1006)));
                Reply(r, t);
            }
            return cam.Lost ? Gone : 0;
        }

        void Run(Transfer t)
        {
            byte[] back;
            t.Code = cam.Operation(t.Op, t.Args, t.Data.ToArray(), out back, out t.Resp);
            t.Data = new List<byte>(back);
        }

        static void Reply(PortableDeviceValues r, Transfer t)
        {
            var col = new PortableDevicePropVariantCollection();
            foreach (uint a in t.Resp) col.Items.Add(new PropVariant { vt = 19, p = (IntPtr)(long)a });
            r.Set(K(1003), t.Code);
            r.Set(K(1004), col);
        }

        public void Content() { }
        public void Capabilities() { }
        public void Cancel() { }
        public void Close() { }
    }

    [Guid("0c15d503-d017-47ce-9016-7b3f978721cc")]
    internal class PortableDeviceValues : IPortableDeviceValues
    {
        public const int NotFound = unchecked((int)0x80070490); // ERROR_NOT_FOUND
        readonly Dictionary<PropertyKey, object> values = new Dictionary<PropertyKey, object>();

        public object Get(PropertyKey k) { object v; values.TryGetValue(k, out v); return v; }
        public void Set(PropertyKey k, object v) { values[k] = v; }

        int Get<T>(ref PropertyKey k, out T v)
        {
            object o = Get(k);
            v = o is T ? (T)o : default(T);
            return o is T ? 0 : NotFound;
        }

        public void SetStringValue(ref PropertyKey key, string value) { Set(key, value); }
        public int GetStringValue(ref PropertyKey key, out IntPtr value)
        {
            string s; int hr = Get(ref key, out s);
            value = hr < 0 ? IntPtr.Zero : Marshal.StringToCoTaskMemUni(s);
            return hr;
        }
        public void SetUnsignedIntegerValue(ref PropertyKey key, uint value) { Set(key, value); }
        public int GetUnsignedIntegerValue(ref PropertyKey key, out uint value) { return Get(ref key, out value); }
        public void SetUnsignedLargeIntegerValue(ref PropertyKey key, ulong value) { Set(key, value); }
        /// <summary>
        /// In this stub a missing key quietly gives 0; in the real WPD it is a failure, which this
        /// void declaration turns into an exception.
        /// </summary>
        public void GetUnsignedLargeIntegerValue(ref PropertyKey key, out ulong value) { Get(ref key, out value); }
        public int GetErrorValue(ref PropertyKey key, out int value) { return Get(ref key, out value); }
        public void SetGuidValue(ref PropertyKey key, ref Guid value) { Set(key, value); }
        public void SetBufferValue(ref PropertyKey key, byte[] value, uint size)
        {
            var b = new byte[size];
            Array.Copy(value, b, size);
            Set(key, b);
        }
        public int GetBufferValue(ref PropertyKey key, out IntPtr value, out uint size)
        {
            byte[] b; int hr = Get(ref key, out b);
            size = hr < 0 ? 0 : (uint)b.Length;
            value = Marshal.AllocCoTaskMem((int)size);
            if (hr >= 0) Marshal.Copy(b, 0, value, b.Length);
            return hr;
        }
        public void SetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, IPortableDevicePropVariantCollection value) { Set(key, value); }
        public int GetIPortableDevicePropVariantCollectionValue(ref PropertyKey key, out IPortableDevicePropVariantCollection value) { return Get(ref key, out value); }

        public void GetCount() { }
        public void GetAt() { }
        public void SetValue() { }
        public void GetValue() { }
        public void SetSignedIntegerValue() { }
        public void GetSignedIntegerValue() { }
        public void SetSignedLargeIntegerValue() { }
        public void GetSignedLargeIntegerValue() { }
        public void SetFloatValue() { }
        public void GetFloatValue() { }
        public void SetErrorValue() { }
        public void SetKeyValue() { }
        public void GetKeyValue() { }
        public void SetBoolValue() { }
        public void GetBoolValue() { }
        public void SetIUnknownValue() { }
        public void GetIUnknownValue() { }
        public void GetGuidValue() { }
        public void SetIPortableDeviceValuesValue() { }
        public void GetIPortableDeviceValuesValue() { }
    }

    [Guid("08a99e2f-6d6d-4b80-af5a-baf2bcbe4cb9")]
    internal class PortableDevicePropVariantCollection : IPortableDevicePropVariantCollection
    {
        public readonly List<PropVariant> Items = new List<PropVariant>();

        public void GetCount(ref uint count) { count = (uint)Items.Count; }
        public int GetAt(uint index, ref PropVariant value)
        {
            if (index >= Items.Count) return PortableDeviceValues.NotFound;
            value = Items[(int)index];
            return 0;
        }
        public void Add(ref PropVariant value) { Items.Add(value); }
    }
}
