#!/usr/bin/env bash
# Runs the built exe under Mono, as a user would, on driver folders made here from signed
# copies of the exe itself, and checks its exit code and output.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
exe=$top/src/bin/Debug/net48/CheckWindows10Drivers.exe
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
drivers=(avgntflt.sys avipbb.sys avkmgr.sys avnetflt.sys avusbflt.sys)
passed=0 failed=0

openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=test -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=tsa -addext "extendedKeyUsage=critical,timeStamping" \
    -keyout "$work/tsakey.pem" -out "$work/tsa.pem" 2>/dev/null
sign() { osslsigncode sign -certs "$work/cert.pem" -key "$work/key.pem" "$@" >/dev/null; }
sign -h sha256 -in "$exe" -out "$work/sha256"
sign -h sha1 -in "$exe" -out "$work/sha1"
sign -nest -h sha256 -in "$work/sha1" -out "$work/dual"
osslsigncode add -h sha256 -TSA-certs "$work/tsa.pem" -TSA-key "$work/tsakey.pem" -in "$work/sha1" -out "$work/sha1ts" >/dev/null
cp "$exe" "$work/unsigned"

# check NAME EXPECTED_CODE EXPECTED_OUTPUT ARGS...
check()
{
    local name=$1 code=$2 expected=$3 output status
    shift 3
    output=$(mono "$exe" "$@")
    status=$?
    if [ "$status" = "$code" ] && [ "$output" = "$(printf "$expected")" ]; then
        passed=$((passed + 1)); echo "ok: $name"
    else
        failed=$((failed + 1)); echo "FAILED: $name (exit $status)"; echo "$output"
    fi
}

# folder FIXTURE... puts the fixtures in driver order into a new folder and prints its path.
folder()
{
    local dir i=0
    dir=$(mktemp -d "$work/drivers.XXXX")
    for fixture in "$@"; do cp "$work/$fixture" "$dir/${drivers[i]}"; i=$((i + 1)); done
    echo "$dir"
}

installed='[Info]\tWindows 10 Drivers are installed'
missing='[Info]\tNo Windows 10 Drivers are installed'
check "no argument" 2 '[Warning]\tInvalid command line'
check "SHA-256 signed first driver" 0 "$installed" "$(folder sha256)"
check "dual-signed first driver" 0 "$installed" "$(folder dual)"
check "SHA-1 driver, then a SHA-256 one" 0 "$installed" "$(folder sha1 sha256)"
check "all SHA-1 only" 1 "$missing" "$(folder sha1 sha1 sha1 sha1 sha1)"
check "SHA-1 drivers with a SHA-256 timestamp" 1 "$missing" "$(folder sha1ts sha1ts sha1ts sha1ts sha1ts)"
dir=$(folder sha1 unsigned sha256)
check "unsigned driver before a SHA-256 one" 1 \
    "Unable to read the signature from the file: $dir/avipbb.sys\n[Warning]\tCan't check drivers signature\n$missing" "$dir"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
