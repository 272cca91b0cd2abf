#!/usr/bin/env python3
"""Stand-in for Frontol's Firebird 2.1.7 server: a relay on a loopback port in front of Debian's Firebird 3.

It forwards every byte both ways and, in the server's answers only, replaces the XDR string of the
engine version ('3.0.x', 12 bytes with its length and padding) with '2.1.7' (also 12 bytes).
Usage: relay.py LISTEN_PORT TARGET_PORT
"""
import asyncio
import re
import sys

ENGINE_3 = re.compile(rb"\x00\x00\x00\x063\.0\.\d\d\x00\x00|\x00\x00\x00\x053\.0\.\d\x00\x00\x00")
ENGINE_2 = b"\x00\x00\x00\x052.1.7\x00\x00\x00"


async def pipe(reader, writer, answers):
    try:
        while data := await reader.read(65536):
            writer.write(ENGINE_3.sub(ENGINE_2, data) if answers else data)
            await writer.drain()
    except ConnectionError:
        pass
    finally:
        writer.close()


async def main(listen, target):
    async def relay(client_reader, client_writer):
        server_reader, server_writer = await asyncio.open_connection("127.0.0.1", target)
        await asyncio.gather(pipe(client_reader, server_writer, False), pipe(server_reader, client_writer, True))

    server = await asyncio.start_server(relay, "127.0.0.1", listen)
    async with server:
        await server.serve_forever()


asyncio.run(main(int(sys.argv[1]), int(sys.argv[2])))
