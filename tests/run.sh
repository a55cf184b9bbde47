#!/usr/bin/env bash
# Builds the program and the modem-line library, then runs the program as a user does: one
# process per case in a fresh directory, against the vision-board stand-in where the port is
# needed, closing the message box that it waits on. Prints "N passed, N failed" last.
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
[ -n "${DISPLAY:-}" ] || exec xvfb-run -a bash "$0" "$@"
dotnet build "$root/src" -nologo -v q > /tmp/roi_build.log || { cat /tmp/roi_build.log; exit 1; }
gcc -shared -fPIC -o "$root/stubs/modem_lines.so" "$root/stubs/modem_lines.c" -ldl || exit 1
build=$root/src/bin/Debug/net48
passed=0
failed=0

# A fresh working directory; given a sed expression, with a copy of the build whose config it edits.
fresh()
{
    cd "$(mktemp -d)"
    exe=$build/ROICalibration_noGUI.exe
    if [ $# -gt 0 ]
    then
        cp -r "$build" app
        sed -i "$1" app/ROICalibration_noGUI.exe.config
        exe=$PWD/app/ROICalibration_noGUI.exe
    fi
}

# The stand-in on port $1, answering $2 (hex) when given.
board()
{
    bash "$root/stubs/vision_board.sh" "$@" > /dev/null 2>&1 &
    until [ -e "$1" ]; do sleep 0.1; done
}

# Runs the program with the given arguments, closes the box titled $title, then reads the log.
run()
{
    LD_PRELOAD=$root/stubs/modem_lines.so mono "$exe" "$@" > /dev/null 2>&1 &
    local pid=$!
    box=$(timeout 20 xdotool search --sync --name "^$title\$" 2>/dev/null | head -1)
    # With no box to close, the program would wait on it for ever.
    [ -n "$box" ] && xdotool key --window "$box" Return 2> /dev/null || kill $pid
    wait $pid
    rc=$?
    log=$(cat roi_calibration_log.txt 2> /dev/null)
}

check()
{
    if eval "$2"
    then
        passed=$((passed + 1))
    else
        failed=$((failed + 1))
        echo "FAIL: $1 ($2)"
        printf '%s\n' "$log" | sed 's/^/    /'
    fi
}

has() { grep -qF -- "$1" <<< "$log"; }

# The box was shown and closed, the exit line ends the log and the exit code is 0.
exited()
{
    check "$1: box" '[ -n "$box" ]'
    check "$1: exit line, code 0" '[ $rc = 0 ] && [[ $log == *"*** ROI Calibration uart control program EXITS ***" ]]'
}

title="Error"
for args in "" "2"
do
    fresh
    run $args
    check "args '$args'" '[ -n "$box" ] && [ $rc = 255 ] && [ ! -e roi_calibration_log.txt ]'
done

title="Obvolix ROI Calibration"
for mode in 0 1
do
    fresh
    echo "an earlier run" > roi_calibration_log.txt
    board COM$((mode + 1))
    run $mode
    exited "mode $mode"
    check "mode $mode: success on COM$((mode + 1))" 'has "ObvolixVision indicated that the calibration SUCCEEDED"'
    check "mode $mode: log replaced" '! has "an earlier run"'
    check "mode $mode: line format" '! grep -v "^$" <<< "$log" | grep -qvE "^\[[0-9]{4}-[0-9]{2}-[0-9]{2} [0-9]{2}:[0-9]{2}:[0-9]{2}\.[0-9]{3} \(GMT\)\] "'
done

for config in '/serialPortNameAdvantech/d;Could not find application configuration file "serialPortNameAdvantech" key' \
              's/"COM1"/"TTY1"/;its content is invalid: it must start with "COM"'
do
    fresh "${config%%;*}"
    run 0
    exited "config ${config%%;*}"
    check "config ${config%%;*}: logged, no port opened" 'has "${config#*;}" && ! has "ObvolixSerialPort:" && ! has SUCCEEDED'
done

fresh
run 0
exited "no port"
check "no port: three tries, error" '[ $(grep -c "ObvolixSerialPort: try [123] of 3 to open the serial port COM1 failed" <<< "$log") = 3 ] && has "Error when trying to open the Serial Port COM1"'

for verdict in '4f4b03312b83;indicated that the calibration FAILED' \
               '4f4b0332ab81;indicated that it received an incorrect CRC' \
               '4e4b03302800;the answer does not start with "OK"' \
               '4f4b04302800;The expected length to be announced is 3 (we received 4)' \
               '4f4b03332800;it should be either 0x30 or 0x31 or 0x32 (we received 51)' \
               '4f4b03302801;the answer CRC16 is incorrect' \
               '4f4b0330280000;the timeout is OVER'
do
    fresh
    board COM1 "${verdict%%;*}"
    run 0
    exited "reply ${verdict%%;*}"
    check "reply ${verdict%%;*}: verdict" 'has "${verdict#*;}" && ! has SUCCEEDED'
done

kill $(jobs -p) 2> /dev/null
echo "$passed passed, $failed failed"
[ $failed = 0 ]
