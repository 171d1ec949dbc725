# Builds the native stand-in, the program and the tests; see README.md.
STUBS := $(CURDIR)/stubs
NATIVE := $(STUBS)/win32/libuser32.so
# The stand-ins of stubs/, for the program and for the tests that start it.
STANDINS := LD_LIBRARY_PATH=$(STUBS)/win32 LD_PRELOAD=$(STUBS)/win32/libkernel32.so PATH="$(STUBS)/bin:$$PATH"
DISPLAY_RUN := $(if $(DISPLAY),,xvfb-run -a)

.PHONY: test run

$(NATIVE): $(STUBS)/win32/win32.c
	gcc -shared -fPIC -O2 -o $@ $<
	ln -sf libuser32.so $(STUBS)/win32/libwinmm.so
	ln -sf libuser32.so $(STUBS)/win32/libkernel32.so

test: $(NATIVE)
	$(STANDINS) $(DISPLAY_RUN) dotnet test tests/LantaVex.Tests

run: $(NATIVE)
	dotnet build src/LantaVex.csproj
	$(STANDINS) mono src/bin/Debug/net48/LantaVex.exe $(ARGS)
