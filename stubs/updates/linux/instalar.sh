#!/usr/bin/env bash
# Stand-in for the installer script (instalar.sh) that the download server's linux/ folder holds:
# it installs nothing, it only prints the version it was given (--versao X).
versao=""
while [ $# -gt 0 ]; do
    case "$1" in
        --versao) versao="${2:-}"; shift ;;
    esac
    shift
done
echo "instalar.sh (stand-in): versão ${versao:-não informada}"
