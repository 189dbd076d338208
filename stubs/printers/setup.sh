#!/usr/bin/env bash
# Stand-in printers: installs CUPS with the capture backend beside this file, starts cupsd and adds
# two queues whose jobs land as files in /tmp/printed:
#   Receipt - raw, bytes exactly as sent (the receipt printer and its cash drawer)
#   Office  - PostScript, A4 and Letter (contracts, labels, reports)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v cupsd >/dev/null || ! command -v gs >/dev/null; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y cups ghostscript
fi
install -m 755 "$here/capture" /usr/lib/cups/backend/capture
pgrep -x cupsd >/dev/null || cupsd
for _ in $(seq 20); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.5; done
lpadmin -p Receipt -E -v capture:/ -m raw 2>/dev/null
lpadmin -p Office -E -v capture:/ -m drv:///sample.drv/generic.ppd -o PageSize=A4 2>/dev/null
lpstat -v
