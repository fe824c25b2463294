#!/bin/bash
# Stands in for an installed Windows printer: Mono's System.Drawing prints only to a CUPS queue, so this adds the queue
# "StandIn-Printer" (paper sizes from standin.ppd, device /dev/null). The stand-in renderer (stubs/PdfiumViewer) writes
# each job printed to it to <exe folder>/printer-out/StandIn-Printer/. Run as root.
set -e
command -v cupsd >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends cups-daemon cups-client >/dev/null; }
pgrep -x cupsd >/dev/null || /usr/sbin/cupsd
for i in $(seq 40); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
lpadmin -p StandIn-Printer -E -v file:///dev/null -P "$(dirname "$0")/standin.ppd" 2>/dev/null
lpstat -p StandIn-Printer
