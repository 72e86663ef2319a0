// Part of the HidLibrary stand-in: the Roche meter on the cable, read from a text file:
//     meter: Aviva            (or: Compact Plus)
//     model: 520
//     serial: 52012345678
//     units: mg/dL            (or: mmol/L)
//     record: 123 2025-01-14 08:30 0000000     (value in the units, date, time, the meter's flags)
// The meter takes a command ended by CR and answers it; an ACK on its own asks for the next record
// of a transfer. An Aviva answers with the command and its fields, tab-separated; a Compact Plus
// answers ACK, STX, the length (two digits, hexadecimal for records) and the text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace HidLibrary
{
    internal class RocheMeter
    {
        private const char Ack = (char)0x06;
        private const char Stx = (char)0x02;
        private const char Cr = (char)0x0D;

        private readonly Dictionary<string, string> _identity = new Dictionary<string, string>();
        private readonly List<string[]> _records = new List<string[]>();
        private readonly StringBuilder _input = new StringBuilder();
        private readonly StringBuilder _output = new StringBuilder();
        private int _nextRecord = 1;
        private int _lastRecord;

        private bool IsCompactPlus => _identity["meter"] == "Compact Plus";

        /// <summary>
        /// No file named means no meter on the cable.
        /// </summary>
        public static RocheMeter Load(string file)
        {
            if (string.IsNullOrEmpty(file))
                return null;

            var meter = new RocheMeter();
            foreach (string line in File.ReadAllLines(file).Where(l => l.Contains(":")))
            {
                string[] keyValue = line.Split(new[] { ':' }, 2);
                string key = keyValue[0].Trim();
                string value = keyValue[1].Trim();
                if (key == "record")
                    meter._records.Add(value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                else
                    meter._identity[key] = value;
            }

            return meter;
        }

        public void Receive(IEnumerable<byte> bytes)
        {
            foreach (char c in bytes.Select(b => (char)b))
            {
                if (c == Cr)
                {
                    Answer(_input.ToString());
                    _input.Clear();
                }
                else if (c == Ack && _input.Length == 0)
                {
                    if (_nextRecord <= _lastRecord)
                        _output.Append(IsCompactPlus ? Frame(Record(_nextRecord++), true) : Ack + "\t" + Record(_nextRecord++));
                }
                else
                {
                    _input.Append(c);
                }
            }
        }

        public byte[] TakeOutput()
        {
            byte[] output = _output.ToString().Select(c => (byte)c).ToArray();
            _output.Clear();
            return output;
        }

        private void Answer(string command)
        {
            string[] parts = command.Split(IsCompactPlus ? ' ' : '\t');
            string text = "";
            bool isRecord = false;
            switch (parts[0])
            {
                case "I":
                    text = IsCompactPlus ? "GCP2" : "Aviva";
                    break;
                case "C":
                    text = parts[1] == "3" ? _identity["serial"] : parts[1] == "4" ? _identity["model"] : "";
                    break;
                case "S":
                    text = _identity["units"];
                    break;
                case "`":
                    text = _records.Count.ToString(IsCompactPlus ? "D4" : "D3");
                    break;
                case "a":
                    _nextRecord = int.Parse(parts[1]);
                    _lastRecord = Math.Min(int.Parse(parts[2]), _records.Count);
                    if (_nextRecord <= _lastRecord)
                    {
                        text = Record(_nextRecord++);
                        isRecord = true;
                    }
                    break;
            }

            _output.Append(IsCompactPlus ? Ack + Frame(text, isRecord) : command + "\t" + text);
        }

        private static string Frame(string text, bool hexLength) =>
            Stx + text.Length.ToString(hexLength ? "X2" : "D2") + text;

        /// <summary>
        /// A record in the meter's own form; numbers start at 1.
        /// </summary>
        private string Record(int number)
        {
            string[] record = _records[number - 1];
            DateTime date = DateTime.ParseExact(record[1], "yyyy-MM-dd", CultureInfo.InvariantCulture);
            string time = record[2].Replace(":", "");
            if (!IsCompactPlus)
                return string.Join("\t", record[0], time, date.ToString("yyMMdd"), record[3]);

            decimal value = decimal.Parse(record[0], CultureInfo.InvariantCulture);
            if (_identity["units"].ToLowerInvariant() != "mg/dl")
                value *= 10;
            return ((int)value).ToString("D4") + time + date.ToString("ddMMyy") + record[3];
        }
    }
}
