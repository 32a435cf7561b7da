#!/usr/bin/env bash
# Starts the program on this machine with all of its stand-ins: the ERP (stubs/erp, https://localhost:5443),
# the camera (stubs/camera: https://localhost:8080 with admin / cam123, RTSP on port 8554) and the
# X80 scale (stubs/scale: the port COM7); stops them when the program ends.
#   stubs/run.sh [program arguments]      standard input goes to the program (--login-stdin)
# CAMERA_ARGS adds camera stand-in options (--snapshot-unsupported); PORT_NAME names the port (COM7).
# The indicator's frames come from stubs/.run/indicator.txt, which may be edited while it runs.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/stubs/.run
port=${PORT_NAME:-COM7}
need=()
for p in mono-complete ca-certificates-mono fonts-wqy-zenhei xvfb socat ffmpeg gcc curl python3-gi gir1.2-gst-rtsp-server-1.0 gstreamer1.0-plugins-base gstreamer1.0-plugins-good; do
  dpkg -s "$p" >/dev/null 2>&1 || need+=("$p")
done
if [ ${#need[@]} -gt 0 ]; then apt-get update -qq; DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"; fi
exe=$root/WarehouseCollector/bin/Debug/net48/WarehouseCollector.exe
dotnet build "$root/WarehouseCollector" -nologo -v q >/dev/null
mkdir -p "$(dirname "$exe")/rtsp-runtime" "$run"
ln -sf /usr/bin/ffmpeg "$(dirname "$exe")/rtsp-runtime/ffmpeg.exe"
gcc -shared -fPIC -O2 -o "$run/modemlines.so" "$root/stubs/scale/modemlines.c" -ldl
pids=()
stop() { kill "${pids[@]}" 2>/dev/null || true; rm -f "$run/$port" "$run/indicator-end"; }
trap stop EXIT
if [ -z "${DISPLAY:-}" ]; then
  Xvfb :57 -screen 0 1280x1000x24 >/dev/null 2>&1 & pids+=($!)
  export DISPLAY=:57
fi
"$root/stubs/erp/start.sh" 5443 > "$run/erp.log" 2>&1 & pids+=($!)
for _ in $(seq 120); do curl -s -o /dev/null https://localhost:5443/warehouse-projects && break; sleep 1; done
/usr/bin/python3 "$root/stubs/camera/camera.py" --password cam123 --tls "$root/stubs/erp/.cert/localhost.pem" "$root/stubs/erp/.cert/localhost.key" ${CAMERA_ARGS:-} > "$run/camera.log" 2>&1 & pids+=($!)
socat pty,raw,echo=0,link="$run/$port" pty,raw,echo=0,link="$run/indicator-end" & pids+=($!)
for _ in $(seq 50); do [ -e "$run/indicator-end" ] && break; sleep 0.1; done
python3 "$root/stubs/scale/indicator.py" "$run/indicator-end" "$run/indicator.txt" > "$run/scale.log" 2>&1 & pids+=($!)
cd "$run"
LD_PRELOAD="$run/modemlines.so" mono "$exe" "$@"
