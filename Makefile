.PHONY: build test example
export LD_LIBRARY_PATH := $(CURDIR)/stubs/bin$(if $(LD_LIBRARY_PATH),:$(LD_LIBRARY_PATH))
STUBS = stubs/bin/miniblink.dll stubs/bin/User32.DLL

build: $(STUBS)
	dotnet build src/SkyBrowser.csproj

stubs/bin/miniblink.dll: stubs/miniblink.c
	mkdir -p stubs/bin
	cc -shared -fPIC -O2 -Wall -o $@ $< -lduktape

stubs/bin/User32.DLL: stubs/user32.c
	mkdir -p stubs/bin
	cc -shared -fPIC -O2 -Wall -o $@ $<

test: $(STUBS)
	xvfb-run -a dotnet test tests/SkyBrowser.Tests.csproj

example: $(STUBS)
	dotnet build example/Example.csproj
	cd example/bin/Debug/net48 && mono Example.exe
