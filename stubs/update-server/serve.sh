#!/usr/bin/env bash
# Stand-in for the update server: zips the sample update package (stubs/update_package) into this
# folder and serves the folder on 127.0.0.1:8765, where the metadata file "latest" links to it.
# Point the program at it with C4_UPDATE_URL=http://127.0.0.1:8765/latest.
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
python3 -c 'import shutil, sys; shutil.make_archive(sys.argv[1], "zip", sys.argv[2])' \
    "$here/c4_update_v1.2.2.0" "$here/../update_package"
exec python3 -m http.server 8765 --bind 127.0.0.1 --directory "$here"
