#!/bin/sh
# Stand-in for the project's build script: build.bat <compiler> <build folder> <diagnostics option>.
"$1" "$2" "$3"
