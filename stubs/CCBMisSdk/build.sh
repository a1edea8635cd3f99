#!/bin/sh
# Stand-in for CCBMisSdk.dll: builds libCCBMisSdk.so into the folder given (default: this folder).
cd "$(dirname "$0")" && gcc -shared -fPIC -O2 -o "${1:-.}/libCCBMisSdk.so" CCBMisSdk.c
