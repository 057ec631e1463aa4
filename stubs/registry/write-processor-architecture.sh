#!/usr/bin/env bash
# Stand-in for the Windows registry value that CommonClass.osType64bit reads: writes
# PROCESSOR_ARCHITECTURE, from this machine's own architecture, into the machine store of the
# registry that Mono keeps in files under the folder MONO_REGISTRY_PATH names.
set -eu
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the folder of the registry}"
case "$(uname -m)" in
    x86_64) architecture=AMD64 ;;
    aarch64) architecture=ARM64 ;;
    i[3-6]86) architecture=x86 ;;
    *) echo "unknown architecture $(uname -m)" >&2; exit 1 ;;
esac
# Mono keeps HKEY_LOCAL_MACHINE in LocalMachine/, one folder a key, its names in lower case.
key="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/control/session manager/environment"
mkdir -p "$key"
printf '<values>\n<value name="PROCESSOR_ARCHITECTURE"\ntype="string">%s</value>\n</values>\n' "$architecture" > "$key/values.xml"
