#!/bin/sh
# Stand-in for BCEncode.dll: builds libBCEncode.so into the folder given (default: this folder).
cd "$(dirname "$0")" && gcc -shared -fPIC -O2 -o "${1:-.}/libBCEncode.so" BCEncode.c
