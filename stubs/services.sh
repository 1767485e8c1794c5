#!/usr/bin/env bash
# Starts (or stops) the local services CommNet talks to, all on 127.0.0.1: PulseAudio (null sink and
# source), Xvfb, Janus, mosquitto and the Lordezo stand-in. Used by .ci/run and by hand (README).
#   bash stubs/services.sh start | stop
set -eu
here=$(cd "$(dirname "$0")" && pwd)
run=${COMMNET_RUN_DIR:-/tmp/commnet-services}
mkdir -p "$run"

start_pulseaudio() {
  pulseaudio --check 2>/dev/null && return 0
  pulseaudio --daemonize=yes --exit-idle-time=-1 -n --load=module-native-protocol-unix \
    --load="module-null-sink sink_name=speaker sink_properties=device.description=Speaker" \
    --load="module-null-source source_name=mic description=Microphone" 2>>"$run/pulseaudio.log" || true
  pulseaudio --check
}

start_xvfb() {
  if ! xdpyinfo -display "${DISPLAY:-:99}" >/dev/null 2>&1; then
    Xvfb "${DISPLAY:-:99}" -screen 0 1280x800x24 -nolisten tcp >"$run/xvfb.log" 2>&1 &
    echo $! >"$run/xvfb.pid"
    sleep 1
  fi
}

start_janus() { :; }      # issue 3
start_mosquitto() { :; }  # issue 4
start_lordezo() { :; }    # issue 5

stop_all() {
  for f in "$run"/*.pid; do
    [ -e "$f" ] || continue
    kill "$(cat "$f")" 2>/dev/null || true
    rm -f "$f"
  done
  pulseaudio --kill 2>/dev/null || true
}

case "${1:-start}" in
  start)
    export DISPLAY=${DISPLAY:-:99}
    start_pulseaudio
    start_xvfb
    start_janus
    start_mosquitto
    start_lordezo
    ;;
  stop) stop_all ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
