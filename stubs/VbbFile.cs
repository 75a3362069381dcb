// Replaces the VBB reader of the outside library Racelogic.FileRoutines (RacelogicDataFile.VbbFile).
// The VBB layout read here is in the README.
namespace Racelogic.FileRoutines
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Racelogic.Comms.Serial;

    public static partial class RacelogicDataFile
    {
        public class VbbFile : IDisposable
        {
            public const int GpsGroupIdentifier = 1;

            private readonly List<List<byte>> recordsInOrder = new List<List<byte>>();

            // Kept open for reading channel values; GetChannelValueAsync may run on several
            // threads at once, so each read locks it.
            private FileStream stream;

            public enum RecordId
            {
                Gps = GpsGroupIdentifier
            }

            public VbbFileDetails Details { get; private set; }

            public List<ChannelGroupDefinition> ChannelGroups { get; } = new List<ChannelGroupDefinition>();

            public ChannelGroupDefinition GpsGroup => this.ChannelGroups.Find(g => g.Id == GpsGroupIdentifier);

            public List<BinaryDataBlock> BinaryDataBlocks { get; } = new List<BinaryDataBlock>();

            /// <summary>
            /// For each data line, the group ids of its records in file order.
            /// </summary>
            public IEnumerable<List<byte>> RecordsInOrder => this.recordsInOrder;

            /// <summary>
            /// The file position where the data lines begin; record positions count from here.
            /// </summary>
            public long StartOfData { get; private set; }

            /// <summary>
            /// Record times are in 100 µs units since midnight; the day count adds whole days.
            /// </summary>
            public static double GetSampleTime((long, uint) record, int dayCount) => dayCount * 86400.0 + record.Item2 / 10000.0;

            /// <summary>
            /// Reads the header, then indexes every record. A file that is not a VBB file faults
            /// the task.
            /// </summary>
            public Task LoadAsync(string fileName, Action<double> percent, Action<List<ChannelDefinition>> channelsUpdated) => Task.Run(() =>
            {
                this.stream = File.OpenRead(fileName);
                var reader = new BinaryReader(this.stream);
                var creationDateTime = DateTime.FromBinary(reader.ReadInt64());
                var logRateHz = reader.ReadDouble();
                var unitType = reader.ReadByte();
                var subType = reader.ReadByte();
                var serialNumber = reader.ReadUInt32();

                // Values the logger did not write are stored as 0.
                var unitInformation = new UnitInformation
                {
                    UnitType = unitType == 0 ? (byte?)null : unitType,
                    SubType = subType == 0 ? (char?)null : (char)subType,
                    SerialNumber = serialNumber == 0 ? (uint?)null : serialNumber,
                };

                var channels = new List<ChannelDefinition>();
                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    channels.Add(new ChannelDefinition(reader.ReadByte(), reader.ReadUInt16(), reader.ReadString()));
                }

                channelsUpdated?.Invoke(channels);
                foreach (var group in channels.GroupBy(c => c.GroupId))
                {
                    this.ChannelGroups.Add(new ChannelGroupDefinition(group.Key, group.Select(c => new ChannelInformationDefinition(c)).ToArray()));
                }

                for (int i = reader.ReadInt32(); i > 0; i--)
                {
                    this.BinaryDataBlocks.Add(new BinaryDataBlock(reader.ReadString(), (BinaryDataBlock.BinaryDataBlockType)reader.ReadByte(), reader.ReadBytes(reader.ReadInt32())));
                }

                this.StartOfData = this.stream.Position;
                var length = this.stream.Length;
                int lastPercent = -1;
                while (this.stream.Position < length)
                {
                    var line = new List<byte>();
                    for (int count = reader.ReadByte(); count > 0; count--)
                    {
                        var position = this.stream.Position - this.StartOfData;
                        var id = reader.ReadByte();
                        var group = this.ChannelGroups.Find(g => g.Id == id) ?? throw new InvalidDataException($"Record of unknown group {id} at byte {this.stream.Position - 1}.");
                        group.Add(position, reader.ReadUInt32());
                        this.stream.Seek(8L * group.Channels.Length, SeekOrigin.Current);
                        line.Add(id);
                    }

                    this.recordsInOrder.Add(line);

                    // Told only when the whole percentage moves, as the caller redraws each time.
                    var newPercent = (int)(this.stream.Position * 100 / length);
                    if (newPercent != lastPercent)
                    {
                        lastPercent = newPercent;
                        percent?.Invoke(newPercent);
                    }
                }

                this.Details = new VbbFileDetails(logRateHz, creationDateTime, unitInformation, this.recordsInOrder.Count);
            });

            public (BinaryDataBlock.BinaryDataBlockType, byte[]) GetBinaryBlockData(BinaryDataBlock block) => (block.BlockType, block.Data);

            /// <summary>
            /// The first and last GNSS sample times, with their day counts; 0 when there are none.
            /// </summary>
            public (double, double) GetStartAndEndTimeIncludingDayCount()
            {
                var gps = this.GpsGroup;
                if (gps == null || gps.RecordCount == 0)
                {
                    return (0, 0);
                }

                var first = gps.AtOffset(1);
                var last = gps.AtOffset(gps.RecordCount);
                return (GetSampleTime(first, gps.GetDayCount(first.Item1)), GetSampleTime(last, gps.GetDayCount(last.Item1)));
            }

            /// <summary>
            /// For each group holding a requested channel, one sample per record: its time and the
            /// requested channels' values, in the order they were asked for.
            /// </summary>
            public Task<List<(ChannelGroupDefinition group, List<(double time, List<double> rawValue)> samples)>> GetChannelValueAsync(List<ChannelDefinition> channels) => Task.Run(() =>
            {
                var result = new List<(ChannelGroupDefinition group, List<(double time, List<double> rawValue)> samples)>();
                foreach (var group in this.ChannelGroups)
                {
                    var indexes = channels.Select(c => Array.FindIndex(group.Channels, i => i.Channel == c)).Where(i => i >= 0).ToList();
                    if (indexes.Count == 0)
                    {
                        continue;
                    }

                    var samples = new List<(double time, List<double> rawValue)>(group.RecordCount);
                    var values = new byte[8 * group.Channels.Length];
                    lock (this.stream)
                    {
                        for (int offset = 1; offset <= group.RecordCount; offset++)
                        {
                            // The values follow the record's group id byte and its UInt32 time.
                            var record = group.AtOffset(offset);
                            this.stream.Position = this.StartOfData + record.Item1 + 5;
                            this.stream.Read(values, 0, values.Length);
                            samples.Add((GetSampleTime(record, group.GetDayCount(record.Item1)), indexes.Select(i => BitConverter.ToDouble(values, 8 * i)).ToList()));
                        }
                    }

                    result.Add((group, samples));
                }

                return result;
            });

            public void Dispose() => this.stream?.Dispose();

            public class VbbFileDetails
            {
                public VbbFileDetails(double logRateHz, DateTime creationDateTime, UnitInformation unitInformation, int lineCount)
                {
                    this.LogRateHz = logRateHz;
                    this.CreationDateTime = creationDateTime;
                    this.UnitInformation = unitInformation;
                    this.LineCount = lineCount;
                }

                public double LogRateHz { get; }

                public DateTime CreationDateTime { get; }

                public UnitInformation UnitInformation { get; }

                public int LineCount { get; }
            }

            public class ChannelDefinition
            {
                public ChannelDefinition(byte groupId, ushort id, string name)
                {
                    this.GroupId = groupId;
                    this.Id = id;
                    this.Name = name;
                }

                public byte GroupId { get; }

                public ushort Id { get; }

                public string Name { get; }
            }

            public class ChannelInformationDefinition
            {
                public ChannelInformationDefinition(ChannelDefinition channel)
                {
                    this.Channel = channel;
                }

                public ChannelDefinition Channel { get; }
            }

            public class ChannelGroupDefinition
            {
                // Record times count from midnight, so a fall back of more than half a day is
                // taken as the next day.
                private const long HalfDay = 12 * 60 * 60 * 10000L;

                private readonly List<long> positions = new List<long>();

                private readonly List<uint> times = new List<uint>();

                private readonly List<int> dayCounts = new List<int>();

                // Where GetDayCount's last search ended.
                private int next;

                internal ChannelGroupDefinition(byte id, ChannelInformationDefinition[] channels)
                {
                    this.Id = id;
                    this.Channels = channels;
                }

                public byte Id { get; }

                public RecordId RecordId => (RecordId)this.Id;

                public int RecordCount => this.positions.Count;

                public ChannelInformationDefinition[] Channels { get; }

                public void Reset() => this.next = 0;

                /// <summary>
                /// The group's offset-th record, counting from 1, as its position from the start
                /// of data and its record time. Offset 0 gives (0, 0).
                /// </summary>
                public (long, uint) AtOffset(int offset) => offset == 0 ? (0L, 0u) : (this.positions[offset - 1], this.times[offset - 1]);

                /// <summary>
                /// The day count of the group's record at that position: 0 on the first day.
                /// </summary>
                public int GetDayCount(long position)
                {
                    // Callers mostly walk a group forward, so the search goes on from where the last
                    // one ended, and starts again from the first record after Reset or when asked
                    // for an earlier one.
                    var i = this.next;
                    if (i >= this.positions.Count || this.positions[i] > position)
                    {
                        i = 0;
                    }

                    while (i < this.positions.Count && this.positions[i] < position)
                    {
                        i++;
                    }

                    this.next = i;
                    return i < this.positions.Count && this.positions[i] == position ? this.dayCounts[i] : 0;
                }

                internal void Add(long position, uint time)
                {
                    var day = this.dayCounts.Count == 0 ? 0 : this.dayCounts[this.dayCounts.Count - 1];
                    if (this.times.Count > 0 && time + HalfDay < this.times[this.times.Count - 1])
                    {
                        day++;
                    }

                    this.positions.Add(position);
                    this.times.Add(time);
                    this.dayCounts.Add(day);
                }
            }

            public class BinaryDataBlock
            {
                internal readonly byte[] Data;

                internal BinaryDataBlock(string name, BinaryDataBlockType blockType, byte[] data)
                {
                    this.Name = name;
                    this.BlockType = blockType;
                    this.Data = data;
                }

                public enum BinaryDataBlockType
                {
                    Unknown,
                    Eeprom,
                    CompactText,
                    Adas_Line
                }

                public string Name { get; }

                public BinaryDataBlockType BlockType { get; }
            }
        }
    }
}
