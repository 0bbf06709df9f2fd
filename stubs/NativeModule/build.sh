#!/usr/bin/env bash
# Builds the bridge stand-in (NativeModule.c) into libNativeModule.so beside this script; NativeMethods loads it under
# Mono through the dllmap in src/App.config (NativeModule.dll -> libNativeModule.so).
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libNativeModule.so NativeModule.c -lpthread
