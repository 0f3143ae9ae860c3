using System;

namespace BootLoader
{

	// This class stores information about the extended boot parameters - things like flash sizes and boot speed that vary between different micros

	public class BootSegments
	{

		// Array of boot parameters
		public BootInfoItem[] BootInfoItems =
			{   
				new BootInfoItem(1,false,"StartBoot","0x00",true,true),
				new BootInfoItem(2,false,"StartProgMem","0x400",true,true),
				new BootInfoItem(3,false,"EndProgMemory","0x5FFF",true,true),
				new BootInfoItem(4,false,"StartEmulatedEEPROM","-1",true,true),
				new BootInfoItem(5,false,"EndEmulatedEEPROM","-1",true,true),
				new BootInfoItem(6,false,"StartNonErase","-1",true,true),
				new BootInfoItem(7,false,"EndNonErase","-1",true,true),
				new BootInfoItem(8,false,"EraseBlockSize","64",false,true),
				new BootInfoItem(9,false,"FWPNUMProgMemAddress","0x5FF8",true,true),
				new BootInfoItem(10,false,"SKUNVRAddress","0xFF",true,true),
				new BootInfoItem(11,false,"NumberOfConfigBytes","16",false,false),
				new BootInfoItem(12,false,"NumberOfEEPROMBytes","256",false,false),


				new BootInfoItem(13,false,"CompatibleFirmwarePartNumber0","",true,false),
				new BootInfoItem(14,false,"CompatibleFirmwarePartNumber1","",true,false),
				new BootInfoItem(15,false,"CompatibleFirmwarePartNumber2","",true,false),
				new BootInfoItem(16,false,"CompatibleFirmwarePartNumber3","",true,false),
				new BootInfoItem(17,false,"CompatibleFirmwarePartNumber4","",true,false),


				new BootInfoItem(18,false,"RS232BootloadingSupported","1",false,false),
				new BootInfoItem(19,false,"USBBootloadingSupported","0",false,false),
				new BootInfoItem(20,false,"DeviceIsRS232Slave","",false,false),
				new BootInfoItem(21,false,"MaxWriteSize","32",false,false),
				new BootInfoItem(22,false,"MaxReadSize","128",false,false),

				// These options control protocol variation such as
				// the need for a line mode command and the size of writes
				new BootInfoItem(23,false,"BootFromLineModeSupported","0",false,false),
				new BootInfoItem(24,false,"TotalFlashSize","0x6000",true,true),
				new BootInfoItem(25,false,"ProtocolStyle","0",false,false),	// Style 0=factory, 1=field

				// This option controls where the configbytes are located
				new BootInfoItem(26,false,"ConfigBytesAddress","0x300000",true,true),
				new BootInfoItem(27,false,"ConfigBytesInFlash","0",true,false),

				// This options controls where the NVRID is located (only on V2+ firmware)
				new BootInfoItem(28,false,"DisplayNVRID","0",true,false),
				new BootInfoItem(29,false,"NVRIDAddress","0",true,false),
				new BootInfoItem(30,false,"NVRIDNumberOfBytes","0",true,false),

				// This option to set up SNMP passthrough mode
				new BootInfoItem(31,false,"SNMPPassthroughRequired","0",true,false),

				// This option controls the ability to select slave micros for programming
				new BootInfoItem(32,false,"NumberOfSlaveMicros","0",false,false),

				// Force use of the old F6 boot command where FFFF cannot be used
				// i.e. verify and version calls must use F6
				new BootInfoItem(33,false,"UseF6BootCommand","0",true,false),

				// Options for specifying the acceptable firmware versions.
				// Controls the version of firmware that can be loaded
				new BootInfoItem(34,false,"MinimumBootVersion","0",true,false),
				new BootInfoItem(35,false,"MaximumBootVersion","0xFFFF",true,false),

				// Allows the user to specify that a connection is through a USB module
				// which would then ask for 38400 baud
				new BootInfoItem(36,false,"DeviceIsUSBTranslator","0",false,false),

				// New options to program the bootloader in the autostart function of the
				// firmware rather than via the bootloader looped in the magic packet
				new BootInfoItem(37,false,"BootloaderLoaderVersion","1",true,false),
				new BootInfoItem(38,false,"BootloaderLoaderEndAddress","0x14FF",true,true),
				new BootInfoItem(39,false,"BootloaderTableAddress","0x1100",true,true),
				new BootInfoItem(40,false,"NewBootloaderDataAddress","0x1500",true,true),
							
				// Used to select layer in building config bytes
				new BootInfoItem(41,false,"DeviceLayer","0",false,false),
				// Used to select the two user available baud rates
				new BootInfoItem(42,false,"UserModeBaudRate","2400",false,false),
				new BootInfoItem(43,false,"BootloadModeBaudRate","19200",false,false),
				new BootInfoItem(44,false,"StartDefaultEEPROM","-1",true,true),
				new BootInfoItem(45,false,"EndDefaultEEPROM","-1",true,true)
			};


		// Gets an item from the list based on Description field
		public BootInfoItem GetNamedItem(String ItemName)
		{
			// Linear scan with exact, case-sensitive string comparison; the first match wins if
			// two entries share a Description, and null is returned when none match.
			foreach(BootInfoItem b in BootInfoItems)
				if(b.Description==ItemName)
					return(b);
			// Callers must check for null, since an absent name is not an error here.
			return null;
		}

		// Replaces an item from the list using the Description to match the old item
		public bool SetNamedItem(String ItemName, BootInfoItem bii)
		{
			// Matching is by Description only, so an unknown name leaves the table untouched and
			// reports false.
			for(int i=0;i<BootInfoItems.Length;i++)
				if(BootInfoItems[i].Description==ItemName)
				{
					// The new item is stored as given, so its Description and ItemID may differ
					// from the entry it replaces; later lookups by the old name or ID then miss
					// it.
					BootInfoItems[i]=bii;
					return true;
				}

			return false;
		}

		// Get an item from the array based in ItemID code nominated by bootloader creator
		public BootInfoItem GetItemByID(int ItemID)
		{
			// IDs are matched in array order and the first hit is returned; an ID outside the
			// table returns null.
			for (int i = 0; i < BootInfoItems.Length; i++)
				if (BootInfoItems[i].ItemID == ItemID)
					return BootInfoItems[i];

			// Null here means the ID is not present in the current table.
			return null;
		}


		// Sets an item in the array based on the ItemID (code nominated by bootloader creator)
		public bool SetItemByID(int ItemID,BootInfoItem bii)
		{
			// Returns false without changing anything when no entry carries this ID, so a new item
			// cannot be appended this way.
			for (int i = 0; i < BootInfoItems.Length; i++)
				if (BootInfoItems[i].ItemID == ItemID)
				{
					// Replacement swaps the reference in the array, so callers still holding the
					// previous item keep an object that is no longer part of the table.
					BootInfoItems[i] = bii;
					return true;
				}

			return false;

		}

		// Nested class that stores details about each boot segment item
		public class BootInfoItem
		{
			// ID of the item - in this component the ID is bound to the
			// method of storage in the bootloader hex files that accompenies
			// any instruction to allow it to be hardware specific
			public int ItemID;

			// Indicates if the item is selected or not
			public bool Enabled;

			// Displayed text which also forms the mapping points for ItemID codes
			public String Description;

			// Hex strings where between 2 and 32 bit values can be stored, if the
			// item is a textual value, then it is stored as a literal string here
			public String Val;

			// Utility functions which make conversion between hex and
			// dec easier - item will deal with values stored in string
			// Val internally, but will return int values when prompted

			public bool DefaultShowAsHex;
			/// <summary>
			/// Marks values such as addresses and sizes whose meaning depends on the device's
			/// address width, as opposed to flags and counts.
			/// </summary>
			public bool AffectedByAddressSize;
			private bool success;
			public int Value
			{
				// The success flag from the conversion is kept but not exposed, so a Val that
				// cannot be converted (such as the empty part number strings) yields whatever
				// StringToInt returns without any signal to the caller.
				get { return(myUtils.StringToInt(Val,out success)); }
				set { 
					// Writing Value rewrites Val in the item's display format, so an item flagged
					// as hex gains a "0x" prefix and a decimal item holds plain digits; reading it
					// back goes through the same string conversion.
					if(DefaultShowAsHex)
                        Val = "0x" + myUtils.Dec2Hex(value);
					else
						Val=value.ToString();}
			}

			// Constructor intialised with all public fields

			public BootInfoItem(int tItemID, bool tChecked, String tDescription, String tValue, bool tDefaultShowAsHex,bool tAffectedByAddressSize)
			{
				// Fields are copied directly with no validation, so Val may hold "-1", an empty
				// string or any text; conversion only happens when Value is read.
				ItemID=tItemID;
				Enabled=tChecked; 
				Description=tDescription; 
				Val=tValue; 
				DefaultShowAsHex=tDefaultShowAsHex;
				AffectedByAddressSize=tAffectedByAddressSize;
			}
		}

		

	}
}
