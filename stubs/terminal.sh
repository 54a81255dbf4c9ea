#!/bin/sh
# Stand-in for the diagnostic terminal, a device that is not rebuilt here. It hands on to socat:
# listens on 127.0.0.1 port 5000, prints every command the program sends, and sends each line
# typed on standard input to the program (a line that starts with {"Command becomes a frame).
exec socat STDIO TCP-LISTEN:5000,bind=127.0.0.1,reuseaddr
