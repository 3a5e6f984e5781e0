#!/usr/bin/env bash
# Starts MacPad Host, a Windows program, under Wine: publishes it self-contained for win-x64 into
# publish/host, lays the ffmpeg stand-in beside it (stubs/ffmpeg/fetch.sh), maps the Windows UI
# fonts a fresh Wine prefix lacks onto Debian's, and runs it on $DISPLAY, or on a new Xvfb display
# when none is set. Arguments go to MacPadHost.exe (e.g. --tray).
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
out="$root/publish/host"
dotnet publish "$root/MacPad.Host" -c Release -r win-x64 --self-contained -o "$out"
[ -e "$out/ffmpeg-4.1/ffmpeg.exe" ] || "$root/stubs/ffmpeg/fetch.sh" "$out"
export WINEDEBUG="${WINEDEBUG:--all}"
# Under Wine the runtime's write-xor-execute code mapping breaks freeing collected dynamic methods
# (System.Text.Json accessors): the Host dies with "Internal CLR error" in DynamicResolver.DestroyScout.
export DOTNET_EnableWriteXorExecute=0
for pair in "Segoe UI=WenQuanYi Micro Hei" "Consolas=WenQuanYi Micro Hei Mono" "Microsoft Sans Serif=WenQuanYi Micro Hei" "Tahoma=WenQuanYi Micro Hei"; do
    wine reg add 'HKCU\Software\Wine\Fonts\Replacements' /v "${pair%%=*}" /d "${pair#*=}" /f >/dev/null
done
if [ -n "${DISPLAY:-}" ]; then
    exec wine "$out/MacPadHost.exe" "$@"
fi
exec xvfb-run -a -s "-screen 0 1920x1080x24" wine "$out/MacPadHost.exe" "$@"
