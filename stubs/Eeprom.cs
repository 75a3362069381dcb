// Replaces the outside library Racelogic.VBox.Setup.Eeprom: the EEPROM layouts of the units src/
// reads, laid from the first EEPROM byte, packed and little-endian.
namespace Racelogic.VBox.Setup.Eeprom
{
    using System;
    using System.Runtime.InteropServices;

    using Racelogic.Geodetics;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ReferenceDefinition
    {
        // Degrees, degrees and metres.
        public double Latitude;

        public double Longitude;

        public double Altitude;

        public Geodetic ToGeodetic() => Geodetic.FromDegrees(this.Latitude, this.Longitude, this.Altitude);

        public override string ToString() => $"Reference latitude = {this.Latitude}{Environment.NewLine}Reference longitude = {this.Longitude}{Environment.NewLine}Reference altitude = {this.Altitude}{Environment.NewLine}";
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct AdasSettingsDefinition
    {
        public ReferenceDefinition Reference;

        public override string ToString() => this.Reference.ToString();
    }

    public static class VBox3iv3
    {
        // VBox3i v3 and VBOX ADAS units.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EepromDefinition
        {
            public AdasSettingsDefinition AdasSettings;

            public override string ToString() => this.AdasSettings.ToString();
        }
    }

    public static class VB3iS
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct EepromDefinition
        {
            public uint SerialNumber;

            public AdasSettingsDefinition AdasSettings;

            public override string ToString() => $"Serial number = {this.SerialNumber}{Environment.NewLine}{this.AdasSettings}";
        }
    }
}
