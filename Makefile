.PHONY: build test

build:
	dotnet build src/SkyBrowser.csproj

test: build
