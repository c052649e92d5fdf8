// WinMorph v6 – Backup of the original settings.
//
// Every setting WinMorph touches is saved once, before the first change
// (the first value wins). One line per offer: key + 0x1F + original value.
// Keys: "REG\tpath\tname", "KEY\tpath", "VAL\tname".

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WinMorph.Core
{
    /// <summary>
    /// Store of original values where the first write per key wins; entries keep their insertion
    /// order and are written back in that order.
    /// </summary>
    public sealed class Backup
    {
        public readonly string File;
        public Backup Mirror;   // gets the same offers (and is saved along)

        /// <summary>WinMorph's own data folder (created on demand).</summary>
        public static string DataDir
        {
            get
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WinMorph");
                Directory.CreateDirectory(d);
                return d;
            }
        }
        public static string DefaultFile
        {
            get { return Path.Combine(DataDir, "backup.txt"); }
        }

        public DateTime? Created { get; private set; }

        readonly List<string> order = new List<string>();
        readonly Dictionary<string, string> map = new Dictionary<string, string>();

        public Backup(string file)
        {
            File = file;
            // A missing file gives an empty backup, with Created left null.
            if (!System.IO.File.Exists(file)) return;
            foreach (var line in System.IO.File.ReadAllLines(file, Encoding.UTF8))
            {
                if (line.StartsWith("#CREATED\t"))
                {
                    DateTime t;
                    // Substring(9) skips "#CREATED" plus the tab. RoundtripKind reads back the "o"
                    // format written by Save and keeps the DateTime kind.
                    if (DateTime.TryParse(line.Substring(9), null, DateTimeStyles.RoundtripKind, out t))
                        Created = t;
                    continue;
                }
                int sep = line.IndexOf('\u001F');
                // Lines without the 0x1F separator, or with an empty key (separator at index 0),
                // are skipped. Only the first 0x1F splits the line, so a value may contain more of
                // them.
                if (sep <= 0) continue;
                var key = line.Substring(0, sep);
                // A key that appears twice in the file keeps its first value, the same rule
                // PutLocal applies.
                if (map.ContainsKey(key)) continue;
                order.Add(key);
                map[key] = line.Substring(sep + 1);
            }
        }

        public bool HasData { get { return map.Count > 0; } }
        public int Count { get { return map.Count; } }
        /// <summary>Holds offers for machine-wide keys (HKLM).</summary>
        public bool HasMachineEntries
        {
            get { return order.Any(k => k.StartsWith("REG\tHKLM") || k.StartsWith("KEY\tHKLM")); }
        }
        public bool Has(string key)
        {
            return map.ContainsKey(key);
        }

        // ---- single steps (one file per change) ----
        public static string StepsDir
        {
            get { var d = Path.Combine(DataDir, "steps"); Directory.CreateDirectory(d); return d; }
        }
        public static Backup NewStep()
        {
            return new Backup(Path.Combine(StepsDir, "step-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt"));
        }
        /// <summary>The newest step file, or null.</summary>
        public static string LatestStep()
        {
            // Checked without StepsDir so that asking does not create the folder.
            if (!Directory.Exists(Path.Combine(DataDir, "steps"))) return null;
            // The fixed-width timestamp in the name makes name order match creation order.
            return Directory.GetFiles(StepsDir, "step-*.txt").OrderByDescending(x => x).FirstOrDefault();
        }
        public static int StepCount
        {
            get
            {
                if (!Directory.Exists(Path.Combine(DataDir, "steps"))) return 0;
                return Directory.GetFiles(StepsDir, "step-*.txt").Length;
            }
        }
        public static void ClearSteps()
        {
            try
            {
                foreach (var f in Directory.GetFiles(StepsDir, "step-*")) System.IO.File.Delete(f);
            }
            catch { }
        }

        /// <summary>Saves a value in this backup only (not in the mirror).</summary>
        public void ValueOnly(string name, string value)
        {
            PutLocal("VAL\t" + name, value ?? "");
        }

        void Put(string key, string value)
        {
            // Each side applies first-wins on its own, so a key this backup already holds still
            // reaches the mirror if the mirror lacks it.
            if (Mirror != null) Mirror.PutLocal(key, value);
            PutLocal(key, value);
        }
        void PutLocal(string key, string value)
        {
            if (map.ContainsKey(key)) return;
            // Created is set by the first recorded offer, not by loading or constructing.
            if (!Created.HasValue) Created = DateTime.Now;
            order.Add(key);
            map[key] = value;
        }

        /// <summary>Remembers a registry value before it is changed.</summary>
        public void Reg(string path, string name)
        {
            // Must run before the registry write, or the snapshot holds the new value instead of
            // the original.
            Put("REG\t" + path + "\t" + name, WinMorph.Core.Reg.Snapshot(path, name));
        }
        /// <summary>Remembers whether a registry key existed ("1") or not ("0").</summary>
        public void Key(string path)
        {
            Put("KEY\t" + path, WinMorph.Core.Reg.KeyExists(path) ? "1" : "0");
        }
        public void Value(string name, string value)
        {
            Put("VAL\t" + name, value ?? "");
        }
        public string GetValue(string name)
        {
            string v;
            // Returns null when nothing was saved under the name; a null passed to Value comes
            // back as "".
            return map.TryGetValue("VAL\t" + name, out v) ? v : null;
        }

        /// <summary>All offers in the order they were saved.</summary>
        public IEnumerable<KeyValuePair<string, string>> Entries
        {
            get { return order.Select(k => new KeyValuePair<string, string>(k, map[k])); }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            sb.Append("#CREATED\t").AppendLine((Created ?? DateTime.Now).ToString("o"));
            // Each entry is one line, so it reads back unchanged only if the key and value hold no
            // line breaks and the key holds no 0x1F.
            foreach (var k in order) sb.Append(k).Append('\u001F').AppendLine(map[k]);
            System.IO.File.WriteAllText(File, sb.ToString(), Encoding.UTF8);
            if (Mirror != null) Mirror.Save();
        }

        /// <summary>Moves the backup aside after a restore (kept for reference).</summary>
        public void Retire()
        {
            // Moving keeps the old content beside it; afterwards File is gone, so a new Backup on
            // the same path starts empty.
            if (!System.IO.File.Exists(File)) return;
            var target = Path.Combine(Path.GetDirectoryName(File), "backup-restored-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
            System.IO.File.Move(File, target);
        }
    }
}
