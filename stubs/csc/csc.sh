#!/bin/sh
# Stand-in for the .NET Framework 4 C# compiler (csc.exe) that SQLUpdaterOptions.Compile calls:
# it hands the arguments on to Mono's mcs. Mono drops the backslashes of the Windows paths, so each
# /reference:C:WindowsMicrosoft.NETFrameworkv2.0.50727NAME.dll becomes NAME.dll of the running framework.
lib=$(dirname "$(command -v mono)")/../lib/mono/4.5
for a; do
    shift
    case $a in /reference:C:WindowsMicrosoft.NETFrameworkv2.0.50727*) a=/reference:$lib/${a#*v2.0.50727} ;; esac
    set -- "$@" "$a"
done
# Compile pomija cztery pierwsze linie (nagłówek kompilatora)
printf 'Microsoft (R) Visual C# Compiler (stand-in: Mono mcs)\nfor Microsoft (R) .NET Framework 4.5\nCopyright (C) Microsoft Corporation. All rights reserved.\n\n'
exec mcs "$@" 2>&1
