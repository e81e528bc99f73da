#!/usr/bin/env bash
# Stand-in for plugging the device in: plugs the sample device (stubs/devices/sample) in on a
# port, or unplugs it. A device is plugged in when its folder is under C4_DEVICE_DIR and its port
# is a /dev node, which SerialPort.GetPortNames lists. Needs root for /dev.
#   plug-device.sh plug [ttyACM0]    plug-device.sh unplug [ttyACM0]
set -eu
devices="${C4_DEVICE_DIR:-/tmp/c4_devices}"
name="${2:-ttyACM0}"
case "${1:-}" in
    plug)
        mkdir -p "$devices"
        rm -rf "${devices:?}/$name"
        cp -r "$(dirname "$0")/devices/sample" "$devices/$name"
        touch "/dev/$name"
        echo "sample device plugged in on /dev/$name ($devices/$name)";;
    unplug)
        rm -f "/dev/$name"
        rm -rf "${devices:?}/$name"
        echo "device on /dev/$name unplugged";;
    *)
        echo "usage: $0 plug|unplug [port name]" >&2; exit 2;;
esac
