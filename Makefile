# Builds and tests DbEditor on Linux: the net48 program runs under Mono, with the Win32 stand-in
# from stubs/ (see README.md).
STUB    = stubs/libuser32.so
WIN32   = env LD_PRELOAD=$(CURDIR)/$(STUB) LD_LIBRARY_PATH=$(CURDIR)/stubs
NUGET   = $(shell dotnet nuget locals global-packages --list | sed -n 's/^global-packages: //p')
RUNNER  = $(NUGET)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
TESTS   = tests/DbEditor.Tests/bin/Release/net48/DbEditor.Tests.dll
# A display of its own unless one is set
XVFB    = $(if $(DISPLAY),,xvfb-run -a)

.PHONY: build test run

build: $(STUB)
	dotnet build -c Release tests/DbEditor.Tests

test: build
	$(XVFB) $(WIN32) mono $(RUNNER) $(TESTS) -noshadow -parallel none

run: build
	$(XVFB) $(WIN32) mono src/bin/Release/net48/DbEditor.exe

$(STUB): stubs/win32.c
	gcc -shared -fPIC -O2 -Wall -o $@ $<
