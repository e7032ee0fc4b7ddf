#!/usr/bin/env bash
# Stand-in for the two installers, which on Windows record their install folders in the registry:
# it records one folder in Mono's registry (HKLM, 32-bit view), where M1 reads it when run
# without -f. Mono keeps that registry in files, in the folder MONO_REGISTRY_PATH names if set.
#   stubs/installer.sh metropolis NAME FOLDER   sets InstallPathNAME under Metropolis Installer
#   stubs/installer.sh shell NAME FOLDER        sets InstallPathNAME under Metro Shell Installer
set -euo pipefail
case "${1:-}" in
    metropolis) export INSTALLER="Metropolis Installer" ;;
    shell) export INSTALLER="Metro Shell Installer" ;;
    *) echo "usage: $0 metropolis|shell NAME FOLDER" >&2; exit 1 ;;
esac
export VALUE_NAME="InstallPath$2" FOLDER="$3"
csharp -e 'var key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
    Microsoft.Win32.RegistryView.Registry32)
    .CreateSubKey(@"Software\brariFen Gaming Systems\" + Environment.GetEnvironmentVariable("INSTALLER"));
key.SetValue(Environment.GetEnvironmentVariable("VALUE_NAME"), Environment.GetEnvironmentVariable("FOLDER"));
key.Close();'
