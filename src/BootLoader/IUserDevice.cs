namespace BootLoader
{
    /// <summary>
    /// A unit running its own firmware (user mode), reached over RS232 or USB. Report values are
    /// hex text of the data bytes, last byte first.
    /// </summary>
    public interface IUserDevice
    {
        bool DeviceDetected { get; set; }
        bool UseSharpPacket { get; set; }
        int DeviceLayer { get; set; }
        int DeviceAddress { get; set; }
        void Dispose();
        bool FindDevice();
        bool VerifyStillConnected();
        bool ReadPartnumber(ref string PartNumber);
        bool CheckMode(ref string mode);
        bool EnterBootloadMode(bool AllowBootFromLineMode);
        bool PassThroughToSlave(int SlaveAddress);
        bool SetReport(byte ReportID, string Value);
        bool GetReport(byte ReportID, out string Value);
        bool WritePassword();
        bool ReadNvrID(int Address, int Bytes, ref string NvrID);
        bool ReadNvrByte(int Address, ref byte NvrByte);
        bool WriteNvrByte(int Address, byte NvrByte);
        bool ReadRamByte(int Address, ref byte RamByte);
        bool WriteRamByte(int Address, byte RamByte);
    }
}
