/*
 * Stand-in for the UPS unit on a serial line: opens a pseudo-terminal, links its slave side as
 * COM<port> in the given folder (where the program opens "COM" + port number) and plays the unit
 * of unit.c on it: UserRS232's report packets in user mode, BootloaderRS232's STX STX / DLE / ETX
 * frames in bootload mode.
 *
 *   serialunit PORT [FOLDER]
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>
#include "unit.h"

#define STX 0x0F
#define ETX 0x04
#define DLE 0x05

static char link_path[4096];
static unsigned char in[4096];
static int in_length;

static void remove_link(int sig)
{
    unlink(link_path);
    _exit(0);
}

static void consume(int n)
{
    memmove(in, in + n, in_length - n);
    in_length -= n;
}

/* A report packet {0x7E, level, size, ID, data, checksum}: level 3 asks, 4 sets. */
static int user_packet(int fd)
{
    unsigned char reply[80], data[64];
    int size, total, i, sum = 0, n = 0;
    while (in_length > 0 && in[0] != 0x7E) consume(1);
    if (in_length < 4) return 0;
    size = in[2];
    total = size + 4;
    if (size < 1 || total > (int)sizeof reply) { consume(1); return 1; }
    if (in_length < total) return 0;
    for (i = 0; i < total - 1; i++) sum += in[i];
    if ((sum & 0xFF) == in[total - 1]) {
        if ((in[1] & 0x0F) == 3 && (n = unit_get_report(in[3], data)) >= 0) {
            reply[0] = 0x7E; reply[1] = 5; reply[2] = (unsigned char)(n + 1); reply[3] = in[3];
            memcpy(reply + 4, data, n);
            n += 4;
        } else if ((in[1] & 0x0F) == 4 && unit_set_report(in[3], in + 4, size - 1)) {
            reply[0] = 0x7E; reply[1] = 2; reply[2] = 1; reply[3] = in[3];
            n = 4;
        } else n = 0;
        if (n > 0) {
            for (i = 0, sum = 0; i < n; i++) sum += reply[i];
            reply[n++] = (unsigned char)sum;
            if (write(fd, reply, n) < 0) perror("write");
        }
    }
    consume(total);
    return 1;
}

/* A bootloader frame: STX STX, payload and checksum with DLE before 04/05/0F, ETX. */
static int boot_frame(int fd)
{
    unsigned char packet[600], reply[600], out[1300];
    int i, n = 0, sum = 0, length, o = 0;
    while (in_length >= 2 && !(in[0] == STX && in[1] == STX)) consume(1);
    if (in_length < 2) return 0;
    memset(packet, 0, sizeof packet);
    for (i = 2; i < in_length; i++) {
        if (in[i] == DLE && i + 1 < in_length) packet[n++] = in[++i];
        else if (in[i] == DLE) return 0;
        else if (in[i] == STX) { consume(i); return 1; }
        else if (in[i] == ETX) break;
        else packet[n++] = in[i];
        if (n >= (int)sizeof packet - 8) { consume(2); return 1; }
    }
    if (i >= in_length) return 0;
    consume(i + 1);
    for (i = 0; i < n; i++) sum += packet[i];
    if (n < 2 || (sum & 0xFF) != 0) return 1;
    length = unit_boot(packet, n - 1 - 5, reply);
    if (length < 0) return 1;
    out[o++] = STX;
    out[o++] = STX;
    for (i = 0, sum = 0; i <= length; i++) {
        unsigned char b = i < length ? reply[i] : (unsigned char)(-sum);
        sum += b;
        if (b == STX || b == ETX || b == DLE) out[o++] = DLE;
        out[o++] = b;
    }
    out[o++] = ETX;
    if (write(fd, out, o) < 0) perror("write");
    return 1;
}

int main(int argc, char **argv)
{
    struct termios raw;
    int master, slave;
    if (argc < 2) {
        fprintf(stderr, "usage: %s PORT [FOLDER]\n", argv[0]);
        return 2;
    }
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) || unlockpt(master)) { perror("pty"); return 1; }
    /* Held open so the line stays up between the program's opens and closes. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &raw);
    cfmakeraw(&raw);
    tcsetattr(slave, TCSANOW, &raw);
    snprintf(link_path, sizeof link_path, "%s/COM%s", argc > 2 ? argv[2] : ".", argv[1]);
    unlink(link_path);
    if (symlink(ptsname(master), link_path)) { perror(link_path); return 1; }
    signal(SIGINT, remove_link);
    signal(SIGTERM, remove_link);
    printf("unit on %s (%s)\n", link_path, ptsname(master));
    fflush(stdout);
    for (;;) {
        ssize_t got = read(master, in + in_length, sizeof in - in_length);
        if (got <= 0) { usleep(10000); continue; }
        in_length += got;
        while (unit_mode() == UNIT_USER ? user_packet(master) : boot_frame(master)) ;
        if (in_length == (int)sizeof in) in_length = 0;
    }
}
