// Replaces the outside library Racelogic.FileRoutines, all but its data file readers
// (RacelogicDataFile.cs, VbbFile.cs): load progress, file dialog filters, the lane file writer,
// the ADAS line decoder and the RSF settings file reader. The layouts are in the README.
namespace Racelogic.FileRoutines
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;

    using Racelogic.Geodetics;

    public enum VBoxType
    {
        Unknown,
        VBox
    }

    public static class Events
    {
        // Raised while a VBO file loads.
        public static ProgressChangedEventHandler ProgressChanged;
    }

    public static class Resources
    {
        public static string VbcFilter => "VBC File (*.VBC)|*.VBC";

        public static string CsvFilter => "CSV File (*.CSV)|*.CSV";
    }

    public static class VBoxConfigurationFiles
    {
        /// <summary>
        /// A text lane file: the reference's latitude, longitude and altitude on the first line,
        /// then each point's north, east and down in metres, a line each.
        /// </summary>
        public static void SaveDownSampledLane(Geodetic reference, List<LocalTangentPlane> points, string fileName)
        {
            using (var writer = new StreamWriter(fileName))
            {
                writer.WriteLine(FormattableString.Invariant($"{reference.Latitude:R} {reference.Longitude:R} {reference.Altitude:R}"));
                foreach (var point in points)
                {
                    writer.WriteLine(FormattableString.Invariant($"{point.North:R} {point.East:R} {point.Down:R}"));
                }
            }
        }
    }

    public class Lane
    {
        public Lane(List<LocalTangentPlane> newData, List<double> curvature)
        {
            this.NewData = newData;
            this.Curvature = curvature;
        }

        public List<LocalTangentPlane> NewData { get; }

        // Null when the line holds no curvature.
        public List<double> Curvature { get; }
    }

    public static class AdasLine
    {
        /// <summary>
        /// Decodes an ADAS line block; the points become north, east and down of the reference.
        /// Not a success when the bytes end early; the lane is null when there are no points.
        /// </summary>
        public static (bool success, (string header, Lane lane)) GetLine(Geodetic reference, byte[] data)
        {
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(data)))
                {
                    var header = reader.ReadString();
                    var count = reader.ReadInt32();
                    var points = new List<LocalTangentPlane>();
                    for (int i = 0; i < count; i++)
                    {
                        var point = Geodetic.FromDegrees(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble());
                        points.Add(point.ToNed(ref reference));
                    }

                    // Curvature is optional: either nothing follows the points, or one value for
                    // each of them does.
                    List<double> curvature = null;
                    if (reader.BaseStream.Position < data.Length)
                    {
                        curvature = new List<double>();
                        for (int i = 0; i < count; i++)
                        {
                            curvature.Add(reader.ReadDouble());
                        }
                    }

                    return (true, (header, points.Count > 0 ? new Lane(points, curvature) : null));
                }
            }
            catch (EndOfStreamException)
            {
                return (false, (null, null));
            }
        }
    }

    public static class RacelogicSettingsFiles
    {
        // The layout read here carries no extra data.
        public enum RsfExtraData
        {
        }

        /// <summary>
        /// Reads an RSF file: Int16 unit type, byte sub type, three version bytes (major, minor,
        /// build), then the EEPROM bytes. False, with a message, when the file can't be read, is
        /// for another unit, or is older than the minimum version.
        /// </summary>
        public static bool Load(string fileName, short unitType, List<byte> subTypes, Version minimumVersion, Action<double> progress, ref byte[] data, ref List<(RsfExtraData, object)> extraData, out string message, out bool cancelled)
        {
            // Nothing here asks the user, so a load is never cancelled.
            cancelled = false;
            message = null;
            short fileUnitType;
            byte fileSubType;
            Version version;
            byte[] eeprom;
            try
            {
                using (var reader = new BinaryReader(File.OpenRead(fileName)))
                {
                    fileUnitType = reader.ReadInt16();
                    fileSubType = reader.ReadByte();
                    version = new Version(reader.ReadByte(), reader.ReadByte(), reader.ReadByte());
                    eeprom = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }

            if (fileUnitType != unitType || !subTypes.Contains(fileSubType))
            {
                message = $"File is not for this unit{Environment.NewLine}File is for unit type 0x{fileUnitType:X2} sub type {(char)fileSubType}";
                return false;
            }

            if (version < minimumVersion)
            {
                message = $"File version {version} is older than {minimumVersion}";
                return false;
            }

            data = eeprom;
            extraData = new List<(RsfExtraData, object)>();
            progress?.Invoke(100);
            return true;
        }
    }
}
