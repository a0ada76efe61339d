# Builds both programs, the stand-ins and the tests; `make run` starts the launcher against the stand-ins.
OUT := build
RUN := $(OUT)/run
PORT ?= 8765
KERNEL32 := $(abspath $(OUT)/libkernel32.so)

.PHONY: all build test run clean

all: build

$(KERNEL32): stubs/kernel32/kernel32.c
	mkdir -p $(OUT) && gcc -shared -fPIC -O2 -Wall -o $@ $<

$(OUT)/game/vindictus.exe: stubs/game/game.c
	mkdir -p $(OUT)/game && gcc -O2 -Wall -o $@ $<

build: $(KERNEL32) $(OUT)/game/vindictus.exe
	dotnet build 001_DorsaDex/ObdaTec.csproj -nologo -v q
	dotnet build 002_Updates/MiroRex.csproj -nologo -v q

test: build
	LD_PRELOAD=$(KERNEL32) xvfb-run -a dotnet test tests/DorsaDex.Tests/DorsaDex.Tests.csproj -nologo

run: build
	rm -rf $(RUN) && mkdir -p $(RUN)
	cp 001_DorsaDex/bin/Debug/net48/ObdaTec.exe 002_Updates/bin/Debug/net48/MiroRex.exe $(OUT)/game/vindictus.exe $(RUN)/
	printf '{"GameDirectory":".","PatchBaseUrl":"http://127.0.0.1:$(PORT)/","ManifestName":"manifest.json","NewsUrl":"http://127.0.0.1:$(PORT)/news.json","DiscordUrl":"https://discord.gg/example"}' > $(RUN)/dorsadex.config.json
	python3 -m http.server --bind 127.0.0.1 --directory stubs/patch-server $(PORT) >$(OUT)/patch-server.log 2>&1 & server=$$!; \
	cd $(RUN) && if [ -n "$$DISPLAY" ]; then LD_PRELOAD=$(KERNEL32) mono ObdaTec.exe; else LD_PRELOAD=$(KERNEL32) xvfb-run -a mono ObdaTec.exe; fi; \
	status=$$?; kill $$server; exit $$status

clean:
	rm -rf $(OUT) 001_DorsaDex/bin 001_DorsaDex/obj 002_Updates/bin 002_Updates/obj tests/DorsaDex.Tests/bin tests/DorsaDex.Tests/obj
