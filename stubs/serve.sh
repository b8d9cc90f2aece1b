#!/usr/bin/env bash
# Stand-in for the download server, which can't be had here. It writes the server's files into a
# scratch folder and serves them on 127.0.0.1:PORT (default 8080):
#   environment.json  the remote configuration; BootstrapMinVersion is STUB_MIN_VERSION, by default
#                     CrystalEnv.BOOTSTRAP_VERSION
#   manifest.json     the stage-2 manifest (launcher.jar, its SHA-256, the Java version)
#   runtimes.json     the runtime list: Linux x64 and arm64, both runtime.tar.gz
#   runtime.tar.gz    stand-in for Java: bin/java is a shell script that writes its working directory,
#                     then its arguments, one a line, to java-args.txt in its working directory
#   launcher.jar      stand-in for stage 2: a few placeholder bytes
# Usage: stubs/serve.sh [PORT]
set -eu
port=${1:-8080}
url=http://127.0.0.1:$port
dir=$(mktemp -d)
version=$(sed -n 's/.*BOOTSTRAP_VERSION = \([0-9]*\);.*/\1/p' "$(dirname "$0")/../src/DataModel/CrystalEnv.cs")

mkdir -p "$dir/jre/bin"
cat > "$dir/jre/bin/java" <<'JAVA'
#!/bin/sh
# Stand-in for Java and stage 2: records where and with what it was started, then exits.
{ pwd; printf '%s\n' "$@"; } > java-args.tmp && mv java-args.tmp java-args.txt
JAVA
chmod 755 "$dir/jre/bin/java"
tar -czf "$dir/runtime.tar.gz" -C "$dir/jre" bin
printf 'stage 2 placeholder\n' > "$dir/launcher.jar"
sha() { sha256sum "$dir/$1" | cut -d' ' -f1; }

cat > "$dir/environment.json" <<JSON
{"BootstrapMinVersion": ${STUB_MIN_VERSION:-$version}, "LauncherDownloadPage": "$url/download",
 "BootstrapManifest": "$url/manifest.json", "MinecraftRuntimes": "$url/runtimes.json",
 "SupportsArmJava": true, "SupportsArmJavaLinux": true, "SupportsArmJavaWindows": false}
JSON
cat > "$dir/manifest.json" <<JSON
{"DownloadUrl": "$url/launcher.jar", "Sha256Sum": "$(sha launcher.jar)", "JavaVersion": "17"}
JSON
runtime() {
    echo "{\"OS\": \"Linux\", \"Arch\": \"$1\", \"Version\": \"17\", \"Url\": \"$url/runtime.tar.gz\","
    echo " \"Sha256\": \"$(sha runtime.tar.gz)\", \"FileName\": \"runtime.tar.gz\", \"ExecPath\": \"bin/java\"}"
}
echo "{\"Runtimes\": [$(runtime x64), $(runtime arm64)]}" > "$dir/runtimes.json"

echo "Serving $dir on $url"
cd "$dir"
exec python3 -m http.server "$port" --bind 127.0.0.1
