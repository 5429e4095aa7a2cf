// Stand-in for SolidWorks (not part of the add-in): reads the plain-text sample documents in
// stubs/samples. One "key: value" per line; keys repeat; blank lines and lines starting with '#'
// are skipped. Numbers are invariant ("12.5").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace SolidWorksStandIn
{
    public class SampleFile
    {
        public readonly List<KeyValuePair<string, string>> Lines = new List<KeyValuePair<string, string>>();

        public static SampleFile Read(string path)
        {
            SampleFile file = new SampleFile();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int colon = line.IndexOf(':');
                if (line.Length == 0 || line.StartsWith("#") || colon <= 0) continue;
                file.Lines.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            return file;
        }

        public IEnumerable<string> All(string key)
        {
            return Lines.Where(l => string.Equals(l.Key, key, StringComparison.OrdinalIgnoreCase)).Select(l => l.Value);
        }

        public string First(string key)
        {
            return All(key).FirstOrDefault();
        }

        /// <summary>The numbers of a value such as "20 15 8.5".</summary>
        public static double[] Numbers(string value)
        {
            return value.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
        }
    }
}
