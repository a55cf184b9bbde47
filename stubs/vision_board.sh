#!/usr/bin/env bash
# Stand-in for the ObvolixVision board at the other end of the UART; no board exists here.
# Usage: stubs/vision_board.sh PORT [REPLY_HEX]
# Makes a pseudo-terminal linked as PORT (e.g. COM1) in the current directory and reads the
# 11-byte request on it. The calibration request ("CAL-END" 03 20 1B 80) gets REPLY_HEX, by
# default the success reply "OK" 03 '0' '(' 00; any other request gets the incorrect-CRC reply
# "OK" 03 '2' AB 81. The board's end stays open until the program closes the port, at most 10 s.
set -e
if [ "$1" = --answer ]
then
    # Run by socat below: standard input and output are the board's end of the pseudo-terminal.
    request=$(head -c 11 | od -An -tx1 | tr -d ' \n')
    reply=$2
    [ "$request" = 43414c2d454e4403201b80 ] || reply=4f4b0332ab81
    printf "$(printf %s "$reply" | sed 's/../\\x&/g')"
    timeout 10 cat > /dev/null || true
    exit 0
fi
reply=${2:-4f4b03302800}
exec socat PTY,link="$1",rawer,wait-slave EXEC:"bash $0 --answer ${reply// /}"
