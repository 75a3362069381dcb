// Replaces the outside library Racelogic.Core: the shared number format of times, and the list of
// units that src/ names.
namespace Racelogic.Core
{
    using System.Collections.Generic;

    public class FormatOptions
    {
        public static FormatOptions Instance { get; } = new FormatOptions();

        public TimeFormatOptions Time { get; } = new TimeFormatOptions();

        public class TimeFormatOptions
        {
            // The number format of a time's seconds; two decimals give "01:09:03:11.60".
            public string Format { get; set; } = "0.00";
        }
    }

    public static class Modules
    {
        public static List<Module> List { get; } = new List<Module>
        {
            new Module(0x3C, "VBox3i", new List<SubType>
            {
                new SubType('a', "VBox3i v3"),
                new SubType('b', "VBox3i v3"),
                new SubType('c', "VBox3i v3"),
                new SubType('d', "VBOX ADAS"),
                new SubType('e', "VBOX ADAS"),
                new SubType('s', "VB3i S"),
                new SubType('S', "VB3i S"),
            }),
        };
    }

    public class Module
    {
        public Module(byte unitType, string userFriendlyName, List<SubType> subTypes)
        {
            this.UnitType = unitType;
            this.UserFriendlyName = userFriendlyName;
            this.SubTypes = subTypes;
        }

        public byte UnitType { get; }

        public string UserFriendlyName { get; }

        public List<SubType> SubTypes { get; }
    }

    public class SubType
    {
        // Sub types are letters; the unit reports the letter's byte.
        public SubType(char value, string description)
        {
            this.Value = (byte)value;
            this.Description = description;
        }

        public byte Value { get; }

        public string Description { get; }
    }
}
