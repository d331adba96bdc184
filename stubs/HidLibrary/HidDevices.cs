// Stand-in for the HidLibrary package and the USB pendant behind it: it plays the text file that
// HIDLIBRARY_STUB_FILE names. First line: the pendant's VID and PID in hex. Then one report a line:
// milliseconds after that interface was opened, interface number, report bytes in hex. '#' starts
// a comment. See README.md.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace HidLibrary
{
    public static class HidDevices
    {
        public static IEnumerable<HidDevice> Enumerate(int vendorId, int productId)
        {
            string? file = Environment.GetEnvironmentVariable("HIDLIBRARY_STUB_FILE");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return Enumerable.Empty<HidDevice>();

            string[][] lines = File.ReadAllLines(file)
                .Select(line => line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0)
                .ToArray();

            if (lines.Length == 0 || Hex(lines[0][0]) != vendorId || Hex(lines[0][1]) != productId)
                return Enumerable.Empty<HidDevice>();

            return lines.Skip(1)
                .GroupBy(fields => int.Parse(fields[1]))
                .Select(reports => new HidDevice(
                    $@"\\?\hid#vid_{vendorId:x4}&pid_{productId:x4}&mi_{reports.Key:00}#stub",
                    reports.Select(fields => new KeyValuePair<long, byte[]>(long.Parse(fields[0]), Bytes(string.Concat(fields.Skip(2)))))))
                .ToList();
        }

        private static int Hex(string text) => int.Parse(text, NumberStyles.HexNumber);

        private static byte[] Bytes(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => (byte)Hex(hex.Substring(i * 2, 2))).ToArray();
    }

    public class HidDevice
    {
        private readonly Queue<KeyValuePair<long, byte[]>> _reports;
        private readonly Stopwatch _sinceOpen = new();

        internal HidDevice(string devicePath, IEnumerable<KeyValuePair<long, byte[]>> reports)
        {
            DevicePath = devicePath;
            _reports = new Queue<KeyValuePair<long, byte[]>>(reports.OrderBy(report => report.Key));
        }

        public string DevicePath { get; }

        public void OpenDevice() => _sinceOpen.Restart();

        public void CloseDevice() => _sinceOpen.Reset();

        /// <summary>
        /// The next report once it is due, waiting up to timeout ms for it; else a report that does
        /// not exist.
        /// </summary>
        public HidReport ReadReport(int timeout)
        {
            lock (_reports)
            {
                if (!_sinceOpen.IsRunning)
                    return new HidReport(null);

                long wait = _reports.Count > 0 ? _reports.Peek().Key - _sinceOpen.ElapsedMilliseconds : long.MaxValue;
                if (wait > timeout)
                {
                    Thread.Sleep(timeout);
                    return new HidReport(null);
                }

                if (wait > 0)
                    Thread.Sleep((int)wait);

                return new HidReport(_reports.Dequeue().Value);
            }
        }
    }

    public class HidReport
    {
        internal HidReport(byte[]? data) => Data = data!;

        public bool Exists => Data != null;

        public byte[] Data { get; }
    }
}
