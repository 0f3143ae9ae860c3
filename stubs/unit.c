/*
 * Stand-in for the UPS unit (see unit.h): user-mode reports and the PIC bootloader's commands,
 * answered from the unit's own memories.
 */
#include <string.h>
#include "unit.h"

#define FLASH_SIZE 0x20000
#define EEPROM_SIZE 1024
#define ERASE_BLOCK 64
#define PARTNUMBER_ADDR 0x5FF8
#define NVRID_ADDR 0xF0
#define MASK 0x19
#define BOOT_BLOCK 0x400 /* the bootloader's own flash, which it never overwrites */

static unsigned char flash[FLASH_SIZE], eeprom[EEPROM_SIZE], idlocs[16], config[16], ram[256];
static int initialized, mode = UNIT_USER, password_ok, slave, power_mode = 0x06;
static unsigned generation = 1, nvr_address, ram_address;

static void init(void)
{
    static const unsigned char partnumber[4] = { 0x12, 0x34, 0x56, 0x78 };
    int i;
    if (initialized) return;
    initialized = 1;
    memset(flash, 0xFF, sizeof flash);
    memset(eeprom, 0xFF, sizeof eeprom);
    memset(idlocs, 0xFF, sizeof idlocs);
    for (i = 0; i < 4; i++) flash[PARTNUMBER_ADDR + i] = partnumber[i] ^ MASK;
    memcpy(eeprom + NVRID_ADDR, "SU000001", 8);
    for (i = 0; i < 16; i++) config[i] = (unsigned char)(0x10 + i);
}

static void set_mode(int m)
{
    mode = m;
    password_ok = 0;
    generation++;
}

int unit_mode(void) { init(); return mode; }
void UnitPowerMode(int code) { power_mode = code; }
unsigned unit_generation(void) { init(); return generation; }

int unit_get_report(int id, unsigned char *data)
{
    int i;
    init();
    if (mode != UNIT_USER) return -1;
    switch (id) {
    case 194: /* part number, last byte first */
        for (i = 0; i < 4; i++) data[i] = flash[PARTNUMBER_ADDR + 3 - i] ^ MASK;
        return 4;
    case 0x51: data[0] = (unsigned char)power_mode; return 1;
    case 0x96: data[0] = eeprom[nvr_address % EEPROM_SIZE]; return 1;
    case 0x98: data[0] = ram[ram_address % sizeof ram]; return 1;
    case 0xB4:
        for (i = 0; i < 4; i++) data[i] = eeprom[(nvr_address + i) % EEPROM_SIZE];
        return 4;
    }
    return -1;
}

int unit_set_report(int id, const unsigned char *data, int n)
{
    unsigned value = 0;
    int i;
    init();
    if (mode != UNIT_USER || n < 1) return 0;
    for (i = n - 1; i >= 0; i--) value = (value << 8) | data[i];
    switch (id) {
    case 0x97: nvr_address = value & 0xFFFF; return 1;
    case 0x99: ram_address = value & 0xFFFF; return 1;
    case 0x9A: password_ok = (value == 0x866E1942); return password_ok;
    case 0x96:
        if (!password_ok) return 0;
        eeprom[nvr_address % EEPROM_SIZE] = data[0];
        return 1;
    case 0x98:
        if (!password_ok) return 0;
        ram[ram_address % sizeof ram] = data[0];
        return 1;
    case 0xB4:
        if (!password_ok || n < 4) return 0;
        for (i = 0; i < 4; i++) eeprom[(nvr_address + i) % EEPROM_SIZE] = data[i];
        return 1;
    case 0xC1:
        if (value != 0x6B2A8CF6 && value != 0x6B2A8CF7) return 0;
        set_mode(UNIT_BOOT);
        return 1;
    case 0xC5:
        slave = data[0];
        set_mode(UNIT_BOOT);
        return 1;
    }
    return 0;
}

/* The memory a bootloader address falls in, or 0 outside every memory. */
static unsigned char *memory_at(unsigned address, int count, int eedata)
{
    if (eedata) return address + count <= EEPROM_SIZE ? eeprom + address : 0;
    if (address + count <= FLASH_SIZE) return flash + address;
    if (address >= 0x200000 && address + count <= 0x200000 + sizeof idlocs) return idlocs + (address - 0x200000);
    if (address >= 0x300000 && address + count <= 0x300000 + sizeof config) return config + (address - 0x300000);
    return 0;
}

int unit_boot(const unsigned char *pkt, int ndata, unsigned char *reply)
{
    unsigned address = pkt[2] | (pkt[3] << 8) | (pkt[4] << 16);
    int count = pkt[1];
    unsigned char *memory;
    init();
    if (mode != UNIT_BOOT) return -1;
    reply[0] = pkt[0];
    reply[1] = pkt[1];
    switch (pkt[0]) {
    case 0x00: /* READ_VERSION: 1.10, then whether this is a passthrough slave */
        reply[2] = 10;
        reply[3] = 1;
        reply[4] = slave != 0;
        return 5;
    case 0x08: /* READ_NVRID */
        memcpy(reply + 2, eeprom + NVRID_ADDR, 8);
        return 10;
    case 0x01: case 0x04: case 0x06: /* READ_FLASH, READ_EEDATA, READ_CONFIG */
        memory = memory_at(address, count, pkt[0] == 0x04);
        if (!memory) return -1;
        memcpy(reply + 2, pkt + 2, 3);
        memcpy(reply + 5, memory, count);
        return 5 + count;
    case 0x02: case 0x05: /* WRITE_FLASH, WRITE_EEDATA */
        if (pkt[0] == 0x05 && address == 0x7FFF) { /* the serial bootloader's reset */
            slave = 0;
            set_mode(UNIT_USER);
            return 2;
        }
        memory = memory_at(address, ndata, pkt[0] == 0x05);
        if (!memory) return -1;
        if (pkt[0] == 0x05 || address >= BOOT_BLOCK) memcpy(memory, pkt + 5, ndata);
        return 2;
    case 0x03: /* ERASE_FLASH: the block holding the address */
        if (address >= FLASH_SIZE) return -1;
        if (address >= BOOT_BLOCK) memset(flash + address - address % ERASE_BLOCK, 0xFF, ERASE_BLOCK);
        return 2;
    case 0xFF: case 0x0F: /* RESET */
        slave = 0;
        set_mode(UNIT_USER);
        return -1;
    }
    return -1;
}
