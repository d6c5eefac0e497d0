#!/bin/sh
# Installs the csc.exe stand-in into folder $1 under both names that Mono needs to start
# C:\Windows\Microsoft.NET\Framework\v4.0.30319\csc.exe from that folder.
csc=$(cd "$(dirname "$0")" && pwd)/csc.sh
mkdir -p "$1/C:/Windows/Microsoft.NET/Framework/v4.0.30319"
ln -sf "$csc" "$1/C:/Windows/Microsoft.NET/Framework/v4.0.30319/csc.exe"
ln -sf "$csc" "$1/C:\\Windows\\Microsoft.NET\\Framework\\v4.0.30319\\csc.exe"
