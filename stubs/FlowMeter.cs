// Stand-in for the device: a simulated flow meter (FAC or RT50), a register store with factory defaults
// that answers the meter's serial protocol ($get/$set, $getlog, $getlt/$setlt and $type, each ending in \r\n).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Plugin.BluetoothLE
{
    public sealed class FlowMeter
    {
        public const int LogSlots = 30;
        public const int TableRows = 10;
        private static int count;

        private readonly Dictionary<int, string> defaults;
        private readonly Dictionary<int, string> registers;
        private readonly StringBuilder input = new StringBuilder();
        private readonly string[][] table = new string[TableRows][];
        private TimeSpan clockOffset;
        private DateTime totalSince = DateTime.Now, grandTotalSince = DateTime.Now;
        private double totalStart = 1234.5, grandTotalStart = 98765.4;

        public FlowMeter(string type, string powerSource = "1")
        {
            var number = ++count;
            Type = type;
            MacAddress = $"00:1E:C0:4A:{number / 256:X2}:{number % 256:X2}";
            ManufacturerData = new byte[] { 0xD8, 0x06, 0x00, (byte)(type == "FAC" ? 0 : 1) };
            defaults = new Dictionary<int, string>
            {
                [0] = "3.2.1", [1] = $"{type}-{1000 + number}", [2] = "1", [3] = "2", [4] = $"{type}{170400 + number}", [5] = "0",
                [10] = "2", [11] = "2", [12] = "1", [20] = "125.0",
                [41] = "-1", [42] = "2", [61] = "-1", [62] = "4",
                [101] = "100.0", [102] = "1", [103] = "100.0", [120] = "0",
                [140] = "0", [141] = "0", [142] = "0", [143] = "0", [144] = "0",
                [160] = "1", [161] = "0", [162] = "30", [163] = "1000",
                [190] = "0", [191] = "6", [192] = "0", [210] = powerSource,
            };
            registers = new Dictionary<int, string>(defaults);
            SetPendingClock();
            ResetTable();
            Radio = new MeterRadio(this);
        }

        /// <summary>"FAC" or "RT50".</summary>
        public string Type { get; }

        /// <summary>The advertised name, which is the Bluetooth name register.</summary>
        public string Name { get => this[1]; set => this[1] = value; }

        public string MacAddress { get; }

        public byte[] ManufacturerData { get; set; }

        /// <summary>When false the meter takes commands but never answers.</summary>
        public bool Answers { get; set; } = true;

        /// <summary>The device log, slot 29 first: a few daily entries, then empty slots.</summary>
        public string[] Log { get; } = Enumerable.Range(0, LogSlots).Select(i => i < LogSlots - 5 ? "0,-1,-1"
            : $"{(long)(DateTime.Today.AddDays(i - LogSlots) - new DateTime(2000, 1, 1)).TotalSeconds},{98000 + 150 * i},{40 + 3 * i}").ToArray();

        internal MeterRadio Radio { get; }

        public string this[int address]
        {
            get { lock (registers) return Read(address); }
            set { lock (registers) registers[address] = value; }
        }

        /// <summary>One linearizer row: frequency and K-factor ("0" and "0" when empty).</summary>
        public string[] TableRow(int index)
        {
            lock (registers) return table[index].ToArray();
        }

        /// <summary>The clock as the meter keeps it.</summary>
        public DateTime Clock => DateTime.Now + clockOffset;

        /// <summary>Takes bytes from the radio; returns the replies to each complete command.</summary>
        internal IEnumerable<byte[]> Receive(byte[] data)
        {
            var replies = new List<byte[]>();
            lock (registers)
            {
                input.Append(Encoding.UTF8.GetString(data));
                int end;
                while ((end = input.ToString().IndexOf('\n')) >= 0)
                {
                    var command = input.ToString(0, end).Trim();
                    input.Remove(0, end + 1);
                    var reply = Answer(command);
                    if (reply != null && Answers) replies.Add(Encoding.UTF8.GetBytes(reply + "\r\n"));
                }
            }
            return replies;
        }

        private string Answer(string command)
        {
            if (command == "$type") return "Device Name: " + Type;
            var parts = command.Split(new[] { ',' }, 3);
            if (parts.Length < 2 || !int.TryParse(parts[1], out var address)) return null;
            switch (parts[0])
            {
                case "$get":
                    var value = Read(address);
                    if (value == null) return null;
                    return defaults.TryGetValue(address, out var @default) ? $"$got,{address},{value},{@default}" : $"$got,{address},{value}";
                case "$set" when parts.Length == 3:
                    Write(address, parts[2]);
                    return $"$sot,{address},{parts[2]}";
                case "$getlog" when address >= 0 && address < LogSlots:
                    return $"$gotlog,{address},{Log[address]}";
                case "$getlt" when address >= 0 && address < TableRows:
                    return $"$gotlt,{address},{table[address][0]},{table[address][1]}";
                case "$setlt" when address >= 0 && address < TableRows && parts.Length == 3 && parts[2].Split(',').Length == 2:
                    table[address] = parts[2].Split(',');
                    return $"$sotlt,{address}";
                default:
                    return null;
            }
        }

        private string Read(int address)
        {
            var now = Clock;
            switch (address)
            {
                case 22: return Format(FlowRate());
                case 23: return Format(totalStart + Volume(totalSince));
                case 24: return Format(grandTotalStart + Volume(grandTotalSince));
                case 25: case 26: case 254: return "0";
                case 40: var scale = (int)Number(42) % 4; return Forced(41) ?? Format(Output(new[] { 0, 1, 0, 2 }[scale], new[] { 5, 5, 10, 10 }[scale]));
                case 60: return Forced(61) ?? Format(Output(4, 20));
                case 180: return now.Year.ToString();
                case 181: return now.Month.ToString();
                case 182: return now.Day.ToString();
                case 183: return now.Hour.ToString();
                case 184: return now.Minute.ToString();
                case 185: return now.Second.ToString();
                default: return registers.TryGetValue(address, out var value) ? value : null;
            }
        }

        private void Write(int address, string value)
        {
            registers[address] = value;
            switch (address)
            {
                case 25:
                    totalSince = DateTime.Now;
                    totalStart = 0;
                    break;
                case 26:
                    totalSince = grandTotalSince = DateTime.Now;
                    totalStart = grandTotalStart = 0;
                    break;
                case 173:
                    var date = new DateTime(2000 + (int)Number(170) % 100, (int)Number(171), (int)Number(172));
                    clockOffset = date + Clock.TimeOfDay - DateTime.Now;
                    break;
                case 177:
                    clockOffset = Clock.Date + new TimeSpan((int)Number(174), (int)Number(175), (int)Number(176)) - DateTime.Now;
                    break;
                case 254:
                    foreach (var register in defaults) registers[register.Key] = register.Value;
                    clockOffset = TimeSpan.Zero;
                    SetPendingClock();
                    ResetTable();
                    break;
            }
        }

        private double Number(int address) => double.Parse(registers[address], CultureInfo.InvariantCulture);

        private double FlowRate()
        {
            var perSecond = Number(20) / Number(101);
            switch (registers[2])
            {
                case "0": return perSecond;
                case "2": return perSecond * 3600;
                case "3": return perSecond * 86400;
                default: return perSecond * 60;
            }
        }

        private double Volume(DateTime since) => Number(20) / Number(101) * (DateTime.Now - since).TotalSeconds;

        /// <summary>The analog output for the flow rate within a low-high span, full scale at the max flow rate.</summary>
        private double Output(double low, double high) => low + (high - low) * Math.Min(1, FlowRate() / Number(103));

        private string Forced(int address) => Number(address) < 0 ? null : registers[address];

        private static string Format(double value) => value.ToString("0.00", CultureInfo.InvariantCulture);

        private void SetPendingClock()
        {
            var now = Clock;
            registers[170] = (now.Year % 100).ToString();
            registers[171] = now.Month.ToString();
            registers[172] = now.Day.ToString();
            registers[173] = "0";
            registers[174] = now.Hour.ToString();
            registers[175] = now.Minute.ToString();
            registers[176] = now.Second.ToString();
            registers[177] = "0";
        }

        private void ResetTable()
        {
            var rows = new[] { new[] { "10", "98.5" }, new[] { "50", "99.2" }, new[] { "100", "100.4" } };
            for (var i = 0; i < TableRows; i++) table[i] = i < rows.Length ? rows[i] : new[] { "0", "0" };
        }
    }
}
