using System;
using System.Text;

namespace LicznikMigawki
{
    internal static class Program
    {
        /// <summary>
        /// Lists the cameras, reads camera N (1 when no number is given) and shows its model, serial
        /// number and shutter count.
        /// </summary>
        static int Main(string[] args)
        {
            var cams = Reader.ListCameras();
            if (cams.Count == 0) { Console.WriteLine("Nie znaleziono aparatu."); return 1; }
            for (int i = 0; i < cams.Count; i++)
                Console.WriteLine((i + 1) + ". " + cams[i].Name + " | " + cams[i].Description + " | " + cams[i].Maker);

            int n = 1;
            if (args.Length > 0) int.TryParse(args[0], out n);
            if (n < 1 || n > cams.Count) { Console.WriteLine("Nie ma aparatu nr " + args[0] + "."); return 1; }

            var props = Reader.Run(cams[n - 1], Console.WriteLine);
            byte[] v;
            Console.WriteLine("Model: " + Reader.DeviceModel);
            // Numer seryjny: 0xD1AF, potem CAMINFODATA, potem DeviceInfo.
            string serial = props.TryGetValue(Reader.SerialNumber, out v) ? Encoding.ASCII.GetString(v).Trim('\0')
                : Reader.ProcSerial != "" ? Reader.ProcSerial : Reader.DeviceSerial;
            Console.WriteLine("Numer seryjny: " + serial);
            // Licznik: 0xD1AC, potem 0xD167, potem pamięć Mon, potem procedury serwisowe.
            uint? count = props.TryGetValue(Reader.ShutterCounter, out v) || props.TryGetValue(Reader.ShutterReleaseCounter, out v)
                ? BitConverter.ToUInt32(v, 0) : Reader.MonCount ?? Reader.TotalShoot;
            Console.WriteLine(count != null ? "Licznik migawki: " + count : "Nie odczytano licznika migawki.");
            if (Reader.Lost) Console.WriteLine("Aparat zerwał połączenie: podłącz go ponownie i spróbuj jeszcze raz.");
            return 0;
        }
    }
}
