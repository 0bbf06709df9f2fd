#!/usr/bin/env bash
# Builds the bridge stand-in (NativeModule.c) into libNativeModule.so beside this script; Mono finds it for
# NativeMethods' NativeModule.dll beside the assembly (lib<name>.so), so no dllmap is needed.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -O2 -Wall -o libNativeModule.so NativeModule.c -lpthread
