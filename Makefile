# make: builds MovieSeeD, DiscExtract and the stand-ins (stubs/) into bin/ and build/.
# make test: also runs the tests under Xvfb. make run: starts MovieSeeD under Xvfb with the stand-ins.
export LD_LIBRARY_PATH := $(CURDIR)/build:$(LD_LIBRARY_PATH)

all: build/libwinmm.so build/sirius-stand-in.dll
	dotnet build -c Release MovieSeeD.csproj
	dotnet build -c Release DiscExtract/DiscExtract.csproj

build/libwinmm.so: stubs/winmm.c
	mkdir -p build && gcc -shared -fPIC -O2 -o $@ $< -lpthread

build/sirius-stand-in.dll: stubs/sirius_codec.c
	mkdir -p build && gcc -shared -fPIC -O2 -o $@ $<

test: all
	xvfb-run -a dotnet test -c Release tests/MovieSeeD.Tests.csproj

run: all
	xvfb-run -a mono bin/Release/net48/MovieSeeD.exe $(ARGS)

.PHONY: all test run
