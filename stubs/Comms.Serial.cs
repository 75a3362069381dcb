// A stand-in for a unit on a serial port, in place of the outside library Racelogic.Comms.Serial.
// No device can be reached here, so no real port is opened: while "open", the port answers as one
// VB3i S unit (type 0x3C, sub type 'S') holding an 8192-byte EEPROM in memory.
namespace Racelogic.Comms.Serial
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO.Ports;
    using System.Linq;

    public enum ProtocolTypes
    {
        Unknown,
        NMEA
    }

    public class UnitInformation
    {
        public byte? UnitType { get; set; }

        public char? SubType { get; set; }

        public uint? SerialNumber { get; set; }
    }

    public class AvailablePort
    {
        public string Name { get; set; }

        public bool IsAvailable { get; set; }
    }

    public class ComPort : INotifyPropertyChanged
    {
        private const uint UnitSerialNumber = 100001;

        private readonly byte[] eeprom = new byte[8192];

        private bool isOpen;

        public ComPort(string name)
        {
            // The stand-in opens no real port, so the port's name is not kept. Its unit's EEPROM
            // starts with the serial number, where the VB3i S layout reads it.
            BitConverter.GetBytes(UnitSerialNumber).CopyTo(this.eeprom, 0);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public List<AvailablePort> AvailablePorts => SerialPort.GetPortNames().Select(name => new AvailablePort { Name = name, IsAvailable = true }).ToList();

        public bool IsOpen
        {
            get => this.isOpen;
            private set
            {
                this.isOpen = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsOpen)));
            }
        }

        public void Open(string name) => this.IsOpen = true;

        public void Close() => this.IsOpen = false;

        public void ClosePortAndCleanup() => this.Close();

        public bool SetQuiet_StandardProtocol(bool quiet, bool unused1 = false, bool unused2 = false) => this.IsOpen;

        public ProtocolTypes GetProtocolType(UnitInformation unitInformation)
        {
            if (!this.IsOpen)
            {
                return ProtocolTypes.Unknown;
            }

            unitInformation.UnitType = 0x3C;
            unitInformation.SubType = 'S';
            unitInformation.SerialNumber = UnitSerialNumber;
            return ProtocolTypes.NMEA;
        }

        public List<byte> DownloadFromUnit_StandardProtocol(int address, int length) => this.eeprom.Skip(address).Take(length).ToList();
    }
}
