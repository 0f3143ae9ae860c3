using System;

namespace BootLoader
{
    /// <summary>
    /// Contract every device-specific bootloader fulfils so the main window can find, read, erase
    /// and program a device without knowing its transport.
    /// </summary>
    public interface IBootloader
    {
        void Dispose();
        bool FindDevice();
        /// <summary>
        /// Note that communication with the device is sometimes necessary in order to determine whether the device is still attached.  
        /// That communication, upon detecting that the device is no longer attached, may cause an OperationAbortedException.
        /// </summary>
        bool VerifyStillConnected();
        /// <summary>
        /// DeviceDetected, UseAmpPacket, DeviceLayer and DeviceAddress are plain settable state;
        /// nothing in this interface ties them to FindDevice.
        /// </summary>
        bool DeviceDetected { get; set; }
        bool UseAmpPacket { get; set; }
        int DeviceLayer { get; set; }
        int DeviceAddress { get; set; }
        /// <summary>
        /// If the device is detected, returns the version of the Bootloader software on the device and whether the device is a passthrough slave.
        /// </summary>
        /// <param name="VersionNumber"></param>
        /// <param name="DeviceIsPassthroughSlave"></param>
        /// <returns></returns>
        bool ReadVersionNumber(ref double VersionNumber, ref bool DeviceIsPassthroughSlave);
        /// <summary>
        /// Look at the bootloader application to find the part number                                                            
        /// </summary>
        /// <param name="vpic"></param>
        /// <param name="PartNumber"></param>
        /// <returns></returns>
        bool ReadPartnumber(ref VirtualPIC vpic, ref string PartNumber);
        /// <summary>
        /// Pack the vbinfilearray as series of data packets 
        /// </summary>
        /// <param name="vpic"></param>
        /// <returns></returns>
        uint Write(ref VirtualPIC vpic);
        /// <summary>
        /// Look at the bootloader application to read program memory                                                          
        /// </summary>
        /// <param name="vpic"></param>
        /// <returns></returns>
        uint Read(ref VirtualPIC vpic);

        /// <summary>
        /// Loop through the VPics memory and erase ALL the ErasableBlockSize blocks                                           
        /// </summary>
        /// <param name="vpic"></param>
        /// <returns></returns>
        uint Erase(VirtualPIC vpic);
        /// <summary>
        /// Read the NVRId of a device
        /// </summary>
        /// <param name="nvrid"></param>
        /// <returns></returns>
        bool ReadNvrId(ref String nvrid);
        /// <summary>
        /// Two overloads each for reading and writing a non-volatile byte: one takes the address as
        /// raw bytes, the other as a 16-bit value.
        /// </summary>
        bool ReadNvrByte(byte[] address, ref byte NvrByte);
        bool ReadNvrByte(short address, out byte NvrByte);
        bool WriteNvrByte(byte[] address, byte[] NvrByte);
        bool WriteNvrByte(short address, byte NvrByte);
        uint ResetBootloader();
        uint EasyBootCommand(BootloaderBase.BootCommands CMD, byte length, byte[] address, byte[] data, ref byte[] dataout, bool SuppressRead);
    }
}
