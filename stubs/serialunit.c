/*
 * Stand-in for the UPS unit on a serial line: opens a pseudo-terminal, links its slave side as
 * COM<port> in the given folder (where the program opens "COM" + port number) and plays the unit
 * of unit.c on it: UserRS232's report packets in user mode, BootloaderRS232's STX STX / DLE / ETX
 * frames in bootload mode.
 *
 * With -snmp it stands in for the SNMP card in front of the unit instead: a console that asks for
 * a login name and a password (any non-empty login is taken), then shows its "$ " prompt and
 * answers "passsetbaud N" and "PASSTHROUGH <hex> <timeout>": the command line echoed, the unit's
 * reply bytes as hex text (or "No reply"), CR LF and the prompt. The packets inside reach the unit
 * exactly as on a direct line.
 *
 *   serialunit [-snmp] PORT [FOLDER]
 */
#define _GNU_SOURCE
#include <ctype.h>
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
/* Where the unit's replies go: the line, or (behind the card) a buffer. */
static int line_fd;
static unsigned char captured[4096];
static int capturing, captured_length;

static void emit(const unsigned char *bytes, int n)
{
    if (!capturing) {
        if (write(line_fd, bytes, n) < 0) perror("write");
    } else if (captured_length + n <= (int)sizeof captured) {
        memcpy(captured + captured_length, bytes, n);
        captured_length += n;
    }
}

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
static int user_packet(void)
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
            emit(reply, n);
        }
    }
    consume(total);
    return 1;
}

/* A bootloader frame: STX STX, payload and checksum with DLE before 04/05/0F, ETX. */
static int boot_frame(void)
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
    emit(out, o);
    return 1;
}

static void unit_bytes(void)
{
    while (unit_mode() == UNIT_USER ? user_packet() : boot_frame()) ;
    if (in_length == (int)sizeof in) in_length = 0;
}

static void say(const char *text)
{
    if (write(line_fd, text, strlen(text)) < 0) perror("write");
}

/* One console line of the card, without its CR. */
static void card_line(char *line)
{
    static int state; /* 0 asks the login name, 1 the password, 2 logged in */
    char hex[8200];
    int i, n = 0;
    if (state < 2) {
        if (state == 0 && *line) { say(line); say("\r\nPassword: "); state = 1; }
        else if (state == 1 && *line) { say("\r\n\r\n$ "); state = 2; }
        else { say("\r\nlogin: "); state = 0; }
        return;
    }
    say(line);
    say("\r\n");
    if (strncmp(line, "PASSTHROUGH ", 12) == 0) {
        in_length = 0;
        for (i = 12; isxdigit((unsigned char)line[i]) && isxdigit((unsigned char)line[i + 1]) && in_length < (int)sizeof in; i += 2) {
            char pair[3] = { line[i], line[i + 1], 0 };
            in[in_length++] = (unsigned char)strtol(pair, 0, 16);
        }
        capturing = 1;
        captured_length = 0;
        unit_bytes();
        capturing = 0;
        for (i = 0; i < captured_length; i++) n += sprintf(hex + n, "%02X", captured[i]);
        say(captured_length ? hex : "No reply");
    } else if (strncmp(line, "passsetbaud ", 12) == 0) say("OK");
    else if (*line) say("Unknown command");
    say("\r\n$ ");
}

int main(int argc, char **argv)
{
    struct termios raw;
    int master, slave, card = argc > 1 && strcmp(argv[1], "-snmp") == 0;
    static char line[8200];
    int line_length = 0;
    argv += card;
    argc -= card;
    if (argc < 2) {
        fprintf(stderr, "usage: %s [-snmp] PORT [FOLDER]\n", argv[0]);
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
    printf("%s on %s (%s)\n", card ? "SNMP card" : "unit", link_path, ptsname(master));
    fflush(stdout);
    line_fd = master;
    for (;;) {
        unsigned char c;
        ssize_t got;
        if (!card) {
            got = read(master, in + in_length, sizeof in - in_length);
            if (got <= 0) { usleep(10000); continue; }
            in_length += got;
            unit_bytes();
            continue;
        }
        if (read(master, &c, 1) <= 0) { usleep(10000); continue; }
        if (c == '\r') {
            line[line_length] = 0;
            card_line(line);
            line_length = 0;
        } else if (c != '\n' && line_length < (int)sizeof line - 1) line[line_length++] = (char)c;
    }
}
