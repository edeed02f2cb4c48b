#!/usr/bin/env python3
# Stand-in for the PIC24 board: a PIC24FJ48GA002 (DEVID 0x0446) with its serial bootloader, on a
# pseudo-terminal. It prints the port's path as its first line, then one line per event, and
# serves until killed. Its program memory (PC addresses 0x0000-0x83FF) starts erased but for the
# reset vector, a goto to the bootloader at 0x0200. Each time the port is opened the board starts
# up and sends the handshake "#$\r\n" about 100 ms later. The bootloader commands are those of
# BrinenexPICProg; any other byte is the application's echo, sent back as it came.
import os
import select
import time
import tty

DEVID = 0x0446
DEVREV = 0x3001
MEMORY_END = 0x8400
ROW = 1024
ERASED = 0xFFFFFF
START = [ERASED] * (MEMORY_END // 2)
START[0], START[1] = 0x040200, 0x000000

ACK, NACK = b"\x01", b"\x00"
READ_PM, WRITE_PM, WRITE_EE, WRITE_CM, RESET, READ_ID = 0x02, 0x03, 0x05, 0x07, 0x08, 0x09
LENGTHS = {READ_PM: 4, WRITE_PM: 4 + 512 * 3, WRITE_EE: 4 + 16 * 2, WRITE_CM: 4 + 2, RESET: 1, READ_ID: 1}
NAMES = {READ_PM: "READ_PM", WRITE_PM: "WRITE_PM", WRITE_EE: "WRITE_EE", WRITE_CM: "WRITE_CM"}


def log(line):
    print(line, flush=True)


def send(data):
    while data:
        data = data[os.write(master, data):]


def handle(packet):
    command, address = packet[0], int.from_bytes(packet[1:4], "little")
    if command == READ_ID:
        log("READ_ID")
        send(DEVID.to_bytes(4, "little") + DEVREV.to_bytes(4, "little"))
    elif command == RESET:
        log("RESET")
        for index, (word, start) in enumerate(zip(memory, START)):
            if word != start:
                log("%06x: %06x" % (index * 2, word))
    else:
        log("%s %06x" % (NAMES[command], address))
        if command == READ_PM:
            send(b"".join((memory[pc // 2] if pc < MEMORY_END else ERASED).to_bytes(3, "big")
                          for pc in range(address, address + ROW, 2)))
        elif command == WRITE_PM and address % ROW == 0 and address + ROW <= MEMORY_END:
            for i in range(ROW // 2):
                memory[address // 2 + i] = int.from_bytes(packet[4 + i * 3:7 + i * 3], "little")
            send(ACK)
        else:
            # No EEPROM, no config rows at 0xF80000, nothing past the program memory
            send(NACK)


master, slave = os.openpty()
tty.setraw(slave)
log(os.ttyname(slave))
os.close(slave)

memory = list(START)
pending = b""
connected = False
handshakeAt = None
poller = select.poll()
poller.register(master, select.POLLIN)
while True:
    events = poller.poll(5)
    if any(flags & select.POLLHUP for _, flags in events):
        # Nobody holds the port open
        connected, handshakeAt, pending = False, None, b""
        time.sleep(0.005)
        continue
    if not connected:
        connected, handshakeAt, pending = True, time.monotonic() + 0.1, b""
        log("open")
    if handshakeAt is not None and time.monotonic() >= handshakeAt:
        send(b"#$\r\n")
        handshakeAt = None
    if events:
        pending += os.read(master, 4096)
    while pending:
        if pending[0] not in LENGTHS:
            echo = next((i for i, byte in enumerate(pending) if byte in LENGTHS), len(pending))
            send(pending[:echo])
            pending = pending[echo:]
        elif len(pending) >= LENGTHS[pending[0]]:
            packet, pending = pending[:LENGTHS[pending[0]]], pending[LENGTHS[pending[0]]:]
            handle(packet)
        else:
            break
