// Replaces the VBO reader of the outside library Racelogic.FileRoutines (RacelogicDataFile); its
// VBB reader is in VbbFile.cs. The VBO layout read here is in the README.
namespace Racelogic.FileRoutines
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    using Racelogic.Comms.Serial;

    public static partial class RacelogicDataFile
    {
        public const string EepromSectionName = "EEPROM";

        /// <summary>
        /// Reads a VBO file off the calling thread, then calls back on the calling thread, so the
        /// callback may open windows. ParsedData is null when the file can't be read.
        /// </summary>
        public static void Load(string fileName, Action<LoadCompleteEventArgs> onComplete)
        {
            // Posted rather than continued as a task, so an exception in the callback is not
            // swallowed by the task but raised where the caller's own exceptions are.
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(() =>
            {
                var parsedData = ReadVboFile(fileName);
                context.Post(_ => onComplete(new LoadCompleteEventArgs(parsedData)), null);
            });
        }

        private static ParsedDataFile ReadVboFile(string fileName)
        {
            try
            {
                var details = new DataFileDetails(new FileInfo(fileName));
                ExtraSection section = null;
                long read = 0;
                int percent = -1;
                foreach (var line in File.ReadLines(fileName))
                {
                    // Progress is told only when the whole percentage moves, not on every line.
                    read += line.Length + Environment.NewLine.Length;
                    var newPercent = (int)Math.Min(100, read * 100 / Math.Max(1, details.TheFile.Length));
                    if (newPercent != percent)
                    {
                        percent = newPercent;
                        Events.ProgressChanged?.Invoke(null, new ProgressChangedEventArgs(percent, fileName));
                    }

                    var text = line.Trim();
                    if (text.StartsWith("[") && text.EndsWith("]"))
                    {
                        section = new ExtraSection(text.Substring(1, text.Length - 2));
                        details.ExtraSections.Add(section);
                    }
                    else if (text.Length > 0)
                    {
                        // Lines before the first section, such as the file's creation line, belong to none.
                        section?.Lines.Add(text);
                    }
                }

                foreach (var setting in details.ExtraSections.Where(s => s.Name == "unit").SelectMany(s => s.Lines).Select(l => l.Split('=')))
                {
                    switch (setting[0].Trim())
                    {
                        case "VBoxType":
                            details.VBoxType = (VBoxType)Enum.Parse(typeof(VBoxType), setting[1].Trim());
                            break;
                        case "UnitType":
                            details.UnitInformation.UnitType = byte.Parse(setting[1].Trim(), NumberStyles.HexNumber);
                            break;
                        case "SubType":
                            details.UnitInformation.SubType = setting[1].Trim()[0];
                            break;
                    }
                }

                return new ParsedDataFile(details);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public class LoadCompleteEventArgs : EventArgs
        {
            public LoadCompleteEventArgs(ParsedDataFile parsedData)
            {
                this.ParsedData = parsedData;
            }

            public ParsedDataFile ParsedData { get; }
        }

        public class ParsedDataFile
        {
            public ParsedDataFile(DataFileDetails details)
            {
                this.Details = details;
            }

            public DataFileDetails Details { get; }
        }

        public class DataFileDetails
        {
            public DataFileDetails(FileInfo theFile)
            {
                this.TheFile = theFile;
            }

            public VBoxType VBoxType { get; set; }

            public UnitInformation UnitInformation { get; } = new UnitInformation();

            public List<ExtraSection> ExtraSections { get; } = new List<ExtraSection>();

            public FileInfo TheFile { get; }
        }

        public class ExtraSection
        {
            public ExtraSection(string name)
            {
                this.Name = name;
            }

            public string Name { get; }

            public List<string> Lines { get; } = new List<string>();
        }
    }
}
