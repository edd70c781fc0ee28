#!/usr/bin/python3
"""Stands in for a particle-analyser instrument on Modbus (the real instruments are not here).

Serves, on Debian's python3-pymodbus 3.0, one of:
  --tcp [PORT]       Modbus TCP (MBAP framing), default port 502
  --rtu-tcp [PORT]   Modbus RTU frames over TCP, default port 10001
  --serial-port DEV  Modbus RTU on a serial device (e.g. one end of a socat pty pair),
                     115200 baud, 8 data bits, even parity, 1 stop bit (no parity on a pty that
                     refuses it)
TCP servers listen on 127.0.0.1.

It holds the 123-register image of HardwareLayout (Lorrator.Library) (registers 0..122, the same for function
codes 03 and 04), runs a continuous test cycle and keeps a log of the completed tests:
  2 firmware, 4-5 serial number, 8-9 test number of the last result, 10-17 reference (2 characters
  a register, high byte first), 18 test duration (s), 21 command (reads 0), 24-25 clock (UTC seconds,
  kept current), 30 status (1 Ready, 2 Testing), 31 flags (ResultValid 0x1, ResultNew 0x2),
  32 LED, 33 T x100, 34 RH x100, 36 progress x10, 37 flow, 40-55 eight counts, 97-98 time of the
  last result. Every 32-bit value is high word first.
A test runs for the test duration (status Testing, progress rising, ResultNew clear); at its end the
registers show the result (status Ready, ResultValid|ResultNew, test number + 1, result time =
completion time, new counts), which is also added to the log; the next test starts after a pause of
a fifth of the duration (at least 2 s).
Writes (fc 06 / fc 16) are echoed; command 11 (SeekEnd) at register 21 moves the log pointer to the
newest record; a write to 24-25 sets the clock; other registers keep what is written.
A read of 512 registers at 125 or 250 (fc 03 or 04) returns a log page: byte count 0, then 1024
bytes: the record size (84) as big-endian u16, then up to 12 records of 84 bytes, newest first,
zero-filled after the last (a zero record ends the log). A record is, little-endian: u32 time,
u32 test number, 16 reference bytes, u32 state, 8 x u32 counts, i32 RH x100, i32 T x100,
u32 test mode, u32 test time (s), u32 flow, u32 LED. A read at the other start gives the next
(older) page; a repeated start gives the same page again.
Each result is printed on stdout as one line: "result number=.. timestamp=.. reference=..
counts=a,b,.. temperature=.. rh=.. flow=.. led=..".
"""
import argparse
import asyncio
import random
import struct
import time

from pymodbus.datastore import ModbusServerContext, ModbusSlaveContext
from pymodbus.datastore.store import BaseModbusDataBlock
from pymodbus.pdu import ModbusResponse
from pymodbus.register_read_message import ReadHoldingRegistersRequest, ReadInputRegistersRequest
from pymodbus.register_write_message import WriteSingleRegisterRequest
from pymodbus.server.async_io import ModbusSerialServer, ModbusTcpServer
from pymodbus.transaction import ModbusRtuFramer, ModbusSocketFramer

REGISTERS = 123
FIRMWARE, SERIAL, TEST_NUMBER, REFERENCE, DURATION, COMMAND, CLOCK = 2, 4, 8, 10, 18, 21, 24
STATUS, FLAGS, LED, TEMPERATURE, RH, PROGRESS, FLOW, COUNTS, RESULT_TIME = 30, 31, 32, 33, 34, 36, 37, 40, 97
READY, TESTING = 1, 2
RESULT_VALID, RESULT_NEW = 0x1, 0x2
SEEK_END = 11
TEST_MODE = 0x3                      # CycleContinuous | StartTestAutomatically
PAGE_STARTS, PAGE_WORDS, PAGE_RECORDS = (125, 250), 512, 12
RECORD = struct.Struct("<II16sI8IiiIIII")   # 84 bytes


class Device(BaseModbusDataBlock):
    """The instrument: register image, test cycle and log, served as one data block."""

    def __init__(self, serial, firmware, duration, log):
        self.address, self.default_value = 0, 0
        self.values = [0] * REGISTERS
        self.random = random.Random(serial)
        self.duration = duration
        self.pause = max(2, duration // 5)
        self.clock_offset = 0
        self.log = []                # oldest first
        self.page_start, self.page_end, self.next_end = None, 0, 0
        self.values[FIRMWARE] = firmware
        self.put32(SERIAL, serial)
        self.values[DURATION] = duration
        self.serial = serial
        self.test_start = time.time()
        for n in range(log):
            self.complete(int(self.test_start) - self.pause - (log - 1 - n) * (duration + self.pause))
        self.values[FLAGS] &= ~RESULT_NEW
        self.update()

    def put32(self, register, value):
        self.values[register:register + 2] = [(value >> 16) & 0xFFFF, value & 0xFFFF]

    def get32(self, register):
        return (self.values[register] << 16) | self.values[register + 1]

    def complete(self, when):
        """Ends a test at time `when`: a new result in the registers and in the log."""
        number = self.get32(TEST_NUMBER) + 1
        reference = ("S%dT%d" % (self.serial, number))[:16]
        base = self.random.randint(2000, 20000)
        counts = [int(base / 2 ** i * self.random.uniform(0.8, 1.2)) for i in range(8)]
        t, rh = self.random.randint(1800, 2600), self.random.randint(3000, 6000)
        flow, led = self.random.randint(90, 110), self.random.randint(30000, 35000)
        self.put32(TEST_NUMBER, number)
        text = reference.encode().ljust(16, b"\0")
        self.values[REFERENCE:REFERENCE + 8] = [(text[i] << 8) | text[i + 1] for i in range(0, 16, 2)]
        self.values[STATUS], self.values[FLAGS], self.values[PROGRESS] = READY, RESULT_VALID | RESULT_NEW, 1000
        self.values[LED], self.values[TEMPERATURE], self.values[RH], self.values[FLOW] = led, t & 0xFFFF, rh, flow
        for i, count in enumerate(counts):
            self.put32(COUNTS + 2 * i, count)
        self.put32(RESULT_TIME, when)
        self.log.append(RECORD.pack(when, number, text, READY, *counts, rh, t, TEST_MODE, self.duration, flow, led))
        print("result number=%d timestamp=%d reference=%s counts=%s temperature=%d rh=%d flow=%d led=%d"
              % (number, when, reference, ",".join(map(str, counts)), t, rh, flow, led), flush=True)

    def update(self):
        """Brings the test cycle and the clock up to now."""
        now = time.time()
        while now >= self.test_start + self.duration:
            self.complete(int(self.test_start + self.duration))
            self.test_start += self.duration + self.pause
        if now >= self.test_start:
            self.values[STATUS], self.values[FLAGS] = TESTING, self.values[FLAGS] & ~RESULT_NEW
            self.values[PROGRESS] = int((now - self.test_start) * 1000 / self.duration)
        self.put32(CLOCK, int(now) + self.clock_offset)

    def page(self, start):
        """One log page read at `start`: a new start moves to the next older records."""
        self.update()
        if start != self.page_start:
            self.page_start, self.page_end = start, self.next_end
        records = self.log[max(0, self.page_end - PAGE_RECORDS):self.page_end][::-1]
        self.next_end = self.page_end - len(records)
        return (struct.pack(">H", RECORD.size) + b"".join(records)).ljust(2 * PAGE_WORDS, b"\0")

    def validate(self, address, count=1):
        return 0 <= address and address + count <= REGISTERS

    def getValues(self, address, count=1):
        self.update()
        return self.values[address:address + count]

    def setValues(self, address, values):
        self.update()
        for register, value in enumerate(values, address):
            if register == COMMAND:
                if value == SEEK_END:
                    self.page_start, self.next_end = None, len(self.log)
            elif register in (CLOCK, CLOCK + 1):
                self.values[register] = value
                self.clock_offset = self.get32(CLOCK) - int(time.time())
            else:
                self.values[register] = value


class PageResponse(ModbusResponse):
    """A log page: byte count 0 (1024 does not fit in the byte), then the 1024 page bytes."""

    def __init__(self, function_code, data, **kwargs):
        super().__init__(**kwargs)
        self.function_code, self.data = function_code, data

    def encode(self):
        return b"\0" + self.data


def page_or_registers(request, context):
    if request.count == PAGE_WORDS and request.address in PAGE_STARTS:
        return PageResponse(request.function_code, context.store["h"].page(request.address))
    return None


class ReadHolding(ReadHoldingRegistersRequest):
    def execute(self, context):
        return page_or_registers(self, context) or super().execute(context)


class ReadInput(ReadInputRegistersRequest):
    def execute(self, context):
        return page_or_registers(self, context) or super().execute(context)


class WriteSingle(WriteSingleRegisterRequest):
    """Echoes the value written (pymodbus reads it back, and the command register reads 0)."""

    def execute(self, context):
        response = super().execute(context)
        if not response.isError():
            response.value = self.value
        return response


def main():
    parser = argparse.ArgumentParser(description="Modbus particle-analyser stand-in")
    transport = parser.add_mutually_exclusive_group(required=True)
    transport.add_argument("--tcp", type=int, nargs="?", const=502, metavar="PORT")
    transport.add_argument("--rtu-tcp", type=int, nargs="?", const=10001, metavar="PORT")
    transport.add_argument("--serial-port", metavar="DEVICE")
    parser.add_argument("--serial", type=int, default=1001, help="serial number (default 1001)")
    parser.add_argument("--unit", type=int, help="answer only this unit id (default: any)")
    parser.add_argument("--firmware", type=int, default=3016, help="firmware version (default 3016)")
    parser.add_argument("--duration", type=int, default=20, help="test duration in s, at least 4 (default 20)")
    parser.add_argument("--log", type=int, default=3, help="completed tests in the log at start (default 3)")
    args = parser.parse_args()

    device = Device(args.serial, args.firmware, args.duration, args.log)
    slave = ModbusSlaveContext(hr=device, ir=device, zero_mode=True)
    if args.unit is None:
        context = ModbusServerContext(slaves=slave, single=True)
    else:
        context = ModbusServerContext(slaves={args.unit: slave}, single=False)
    asyncio.run(serve(args, context))


async def serve(args, context):
    """Runs the server until killed; a port in use or a missing device ends the program with an error."""
    if args.serial_port:
        # A pty (one end of a socat pair) may refuse parity settings; it carries the same bytes without.
        for parity in ("E", "N"):
            server = ModbusSerialServer(context, ModbusRtuFramer, port=args.serial_port, baudrate=115200,
                                        bytesize=8, parity=parity, stopbits=1)
            await server.start()
            if server.transport:
                break
        else:
            raise SystemExit("cannot open " + args.serial_port)
        where = "rtu on %s (115200 8%s1)" % (args.serial_port, parity)
    else:
        port = args.tcp if args.tcp is not None else args.rtu_tcp
        framer = ModbusSocketFramer if args.tcp is not None else ModbusRtuFramer
        server = ModbusTcpServer(context, framer, address=("127.0.0.1", port), allow_reuse_address=True)
        where = "%s on 127.0.0.1:%d" % ("tcp" if args.tcp is not None else "rtu-tcp", port)
    for function in (ReadHolding, ReadInput, WriteSingle):
        server.decoder.register(function)
    print("serving " + where, flush=True)
    await server.serve_forever()


if __name__ == "__main__":
    main()
