#!/bin/sh
# Stand-in for Windows PowerShell (WindowsPowerShell\v1.0\powershell.exe), which this machine lacks:
# it hands its arguments to the served PowerShell 7 (dotnet tool PowerShell 7.6.10, command pwsh).
exec "$(command -v pwsh || echo "$HOME/.dotnet/tools/pwsh")" "$@"
