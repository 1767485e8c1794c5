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
  pulseaudio --check && touch "$run/pulseaudio.started"
}

start_xvfb() {
  if ! xdpyinfo -display "${DISPLAY:-:99}" >/dev/null 2>&1; then
    Xvfb "${DISPLAY:-:99}" -screen 0 1280x800x24 -nolisten tcp >"$run/xvfb.log" 2>&1 &
    echo $! >"$run/xvfb.pid"
    sleep 1
  fi
}

start_janus() {           # Debian's janus from stubs/janus, ws 127.0.0.1:8188, http 127.0.0.1:8088
  if ! (exec 3<>/dev/tcp/127.0.0.1/8188) 2>/dev/null; then
    # Runs in $run so recordings a room create may ask for land there.
    (cd "$run" && exec janus -F "$here/janus" -o) >"$run/janus.log" 2>&1 &
    echo $! >"$run/janus.pid"
  fi
  for _ in $(seq 50); do
    curl -sf http://127.0.0.1:8088/janus/info >/dev/null && (exec 3<>/dev/tcp/127.0.0.1/8188) 2>/dev/null && return 0
    sleep 0.2
  done
  echo "janus did not start, see $run/janus.log" >&2; return 1
}
start_mosquitto() {        # websockets 127.0.0.1:9001, MQTT 127.0.0.1:1883
  (exec 3<>/dev/tcp/127.0.0.1/9001) 2>/dev/null && return 0
  PATH=$PATH:/usr/sbin mosquitto -c "$here/mosquitto/mosquitto.conf" >"$run/mosquitto.log" 2>&1 &
  echo $! >"$run/mosquitto.pid"
  for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/9001) 2>/dev/null && return 0; sleep 0.1; done
  echo "mosquitto did not start, see $run/mosquitto.log" >&2; return 1
}
start_lordezo() {          # the Lordezo stand-in (stubs/LordezoServer), http://127.0.0.1:5080
  if ! ss -ltn | grep -q '127.0.0.1:5080 '; then
    dotnet build "$here/LordezoServer/LordezoServer.csproj" --artifacts-path "$run/lordezo" -v q -nologo >"$run/lordezo-build.log" 2>&1 \
      || { echo "the Lordezo stand-in did not build, see $run/lordezo-build.log" >&2; return 1; }
    (cd "$run" && exec dotnet "$run/lordezo/bin/LordezoServer/debug/LordezoServer.dll") >"$run/lordezo.log" 2>&1 &
    echo $! >"$run/lordezo.pid"
  fi
  for _ in $(seq 100); do curl -so /dev/null http://127.0.0.1:5080/ && return 0; sleep 0.2; done
  echo "the Lordezo stand-in did not start, see $run/lordezo.log" >&2; return 1
}

stop_all() {
  for f in "$run"/*.pid; do
    [ -e "$f" ] || continue
    kill "$(cat "$f")" 2>/dev/null || true
    rm -f "$f"
  done
  if [ -e "$run/pulseaudio.started" ]; then
    pulseaudio --kill 2>/dev/null || true
    rm -f "$run/pulseaudio.started"
  fi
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
