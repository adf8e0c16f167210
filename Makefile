SHELL := /bin/bash
CONFIGURATION ?= Debug
NUGET_PACKAGES ?= $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
XUNIT = $(NUGET_PACKAGES)xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
APP = src/SELVOTEC.App/bin/$(CONFIGURATION)/net48/SELVOTEC.App.exe
TESTS = tests/SELVOTEC.Tests/bin/$(CONFIGURATION)/net48/SELVOTEC.Tests.dll
TEST_OUTPUT = tests/SELVOTEC.Tests/bin/test-output.txt
XVFB = xvfb-run -a -s "-screen 0 1920x1080x24"

.PHONY: build test run

build:
	dotnet build tests/SELVOTEC.Tests/SELVOTEC.Tests.csproj -c $(CONFIGURATION) -nologo -v quiet

test: build
	@set -o pipefail; $(XVFB) mono $(XUNIT) $(TESTS) -noshadow -parallel none 2>&1 | tee $(TEST_OUTPUT); status=$$?; \
	awk '/Total: /{ for (i = 1; i < NF; i++) { v = $$(i + 1); sub(",", "", v); if ($$i == "Total:") t += v; if ($$i == "Failed:" || $$i == "Errors:") f += v; if ($$i == "Skipped:") s += v } } \
	     END { printf "%d passed, %d failed\n", t - f - s, f }' $(TEST_OUTPUT); exit $$status

run: build
	@if [ -n "$$DISPLAY" ]; then mono $(APP); else $(XVFB) mono $(APP); fi
