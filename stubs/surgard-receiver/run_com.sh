#!/bin/sh
# Stand-in for a Sur-Gard receiver on a COM port: a socat pty pair whose first end
# (${1:-/tmp/ttySurgard0}) is the server's ComPortName, and receiver.py on the other end.
# Extra arguments (e.g. --silent) go to receiver.py.
A=${1:-/tmp/ttySurgard0}; B=${A%0}1; [ $# -gt 0 ] && shift
socat pty,raw,echo=0,link="$A" pty,raw,echo=0,link="$B" & S=$!
trap 'kill $S' EXIT INT TERM
while [ ! -e "$B" ]; do sleep 0.1; done
python3 "$(dirname "$0")/receiver.py" --serial "$B" "$@"
