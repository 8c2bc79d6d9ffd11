# make: builds TaskRunner, its tests and the Windows stand-ins in stubs/.
# make test: the same, then runs the tests under a virtual display.
CONFIG = Debug

all:
	xbuild /nologo /verbosity:quiet /p:Configuration=$(CONFIG) tests/TaskRunner.Tests.csproj
	$(MAKE) -C stubs OUT=../src/bin/$(CONFIG)
	$(MAKE) -C stubs OUT=../tests/bin/$(CONFIG)

test: all
	MONO_IOMAP=all xvfb-run -a nunit-console -nologo -noshadow tests/bin/$(CONFIG)/TaskRunner.Tests.dll

.PHONY: all test
