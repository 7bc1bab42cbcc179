#!/usr/bin/env bash
# Builds everything, then runs each group of tests in a harness of its own under Xvfb (each group
# is one start of the program, as its network setup is made once a process), and totals them.
# Run as root.
set -o pipefail
cd "$(dirname "$0")/.." || exit 1
dotnet build Impostor.sln || exit 1
log=$(mktemp)
status=0
for group in MainWindowTests StandaloneUpdaterTests NetworkCardTests; do
	nics=
	if [ $group = NetworkCardTests ]; then nics=--two-nics; fi
	bash stubs/harness.sh $nics xvfb-run -a dotnet test tests --no-build --filter "FullyQualifiedName~$group" | tee -a "$log" || status=1
done
sed -n 's/.*Failed: *\([0-9]*\), Passed: *\([0-9]*\),.*/\2 \1/p' "$log" | awk '{ p += $1; f += $2 } END { print p " passed, " f " failed" }'
rm -f "$log"
exit $status
