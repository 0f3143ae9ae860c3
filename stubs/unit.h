/*
 * Stand-in for the UPS unit itself: one model of its user-mode firmware and its PIC bootloader,
 * holding real flash, EEPROM (NVR), config bytes and RAM. The USB stand-in (winapi.c) and the
 * serial stand-in (serialunit.c) both play this same unit.
 */
#ifndef UNIT_H
#define UNIT_H

enum { UNIT_USER = 0, UNIT_BOOT = 1 };

int unit_mode(void);
/* What report 0x51 says the unit runs on: 0x06 standby (the start), 0x00 line, 0x01 battery.
 * Exported for the tests, which stand in for someone pulling the AC plug. */
void UnitPowerMode(int code);
/* Grows on every mode change: a connection made before it is to a device that has gone. */
unsigned unit_generation(void);
/* User-mode report: fills data, returns its byte count, or -1 when the report is refused. */
int unit_get_report(int id, unsigned char *data);
/* User-mode report with n data bytes, low byte first; 1 when taken, 0 when refused. */
int unit_set_report(int id, const unsigned char *data, int n);
/* Bootloader command {cmd, count, addr low, addr high, addr upper, data...} with ndata data
 * bytes; fills reply and returns its length, or -1 for no reply. */
int unit_boot(const unsigned char *pkt, int ndata, unsigned char *reply);

#endif
