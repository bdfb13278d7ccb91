#!/usr/bin/env bash
# Makes the tools/ folder that VideoTools' engine reads (see shared PROJECT.md, "The release layout"),
# from Debian's ffmpeg and Tesseract packages, the built GpuWorker, ONNX Runtime's NuGet package and stand-ins.
# Usage: stubs/tools.sh [TOOLS_FOLDER]   (default: tools/ at the repository root). Safe to run again.
set -euo pipefail
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
tools=${1:-$root/tools}
mkdir -p "$tools"
tools=$(cd "$tools" && pwd)

case $(uname -m) in
  x86_64 | amd64) rid=linux-x64 ;;
  aarch64 | arm64) rid=linux-arm64 ;;
  *) echo "unsupported architecture: $(uname -m)" >&2; exit 1 ;;
esac

# Debian packages.
packages=(ffmpeg fonts-dejavu-core tesseract-ocr tesseract-ocr-eng tesseract-ocr-chi-sim tesseract-ocr-chi-tra tesseract-ocr-jpn libtesseract-dev libleptonica-dev)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
  sudo=; [[ $(id -u) == 0 ]] || sudo=sudo
  $sudo apt-get update
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y --no-install-recommends "${packages[@]}"
fi

# ffmpeg and ffprobe. The engine's arguments (-/filter:v, scale's reset_sar) need FFmpeg 8 or newer, which Debian 12 lacks:
# Debian testing's ffmpeg packages are unpacked into ffmpeg/root and run with their own loader and libraries; the system stays as it is.
mkdir -p "$tools/ffmpeg"
ffroot=$tools/ffmpeg/root
if [[ ! -x $ffroot/usr/bin/ffmpeg ]]; then
  # The Debian mirror that apt already uses: the first URI of the system's entry for its own release (deb822 or one-line form).
  codename=$(. /etc/os-release && echo "$VERSION_CODENAME")
  sources=()
  for file in /etc/apt/sources.list /etc/apt/sources.list.d/*.list /etc/apt/sources.list.d/*.sources; do [[ -f $file ]] && sources+=("$file"); done
  mirror=$(awk -v suite="$codename" '
    function check() {
      if (!found && enabled != "no" && (" " types " ") ~ / deb / && (" " suites " ") ~ (" " suite " ")) { split(uris, uri, " "); print uri[1]; found = 1 }
      types = uris = suites = enabled = ""
    }
    FNR == 1 { check() }
    /^[ \t]*#/ { next }
    { sub(/#.*/, "") }
    /^[ \t]*$/ { check(); next }
    /^deb[ \t]/ { sub(/\[[^]]*\]/, ""); if (!found && $3 == suite) { print $2; found = 1 } next }
    /^[A-Za-z-]+:/ { key = tolower($1); value = $0; sub(/^[^:]*:[ \t]*/, "", value)
      if (key == "types:") types = value; else if (key == "uris:") uris = value; else if (key == "suites:") suites = value; else if (key == "enabled:") enabled = tolower(value) }
    END { check() }' "${sources[@]}" /dev/null)
  [[ -n $mirror ]] || { echo "no Debian entry for $codename in the apt sources" >&2; exit 1; }
  apt=$(mktemp -d)
  mkdir -p "$apt/lists/partial" "$apt/debs/partial" "$ffroot"
  printf 'Types: deb\nURIs: %s\nSuites: forky\nComponents: main\nSigned-By: /usr/share/keyrings/debian-archive-keyring.gpg\n' "$mirror" >"$apt/forky.sources"
  touch "$apt/status"
  options=(-o Dir::Etc::sourcelist="$apt/forky.sources" -o Dir::Etc::sourceparts=/nonexistent -o Dir::State="$apt" -o Dir::State::Lists="$apt/lists"
    -o Dir::State::status="$apt/status" -o Dir::Cache="$apt" -o Dir::Cache::archives="$apt/debs" -o APT::Install-Recommends=false -o Debug::NoLocking=1 -o APT::Sandbox::User=root)
  apt-get "${options[@]}" update -qq
  apt-get "${options[@]}" install --download-only -y -qq ffmpeg
  for deb in "$apt"/debs/*.deb; do dpkg-deb -x "$deb" "$ffroot"; done
  rm -rf "$apt"
fi
loader=$(ls "$ffroot"/usr/lib*/ld-linux*.so.* | head -n 1)
libraries=$(find "$ffroot/usr/lib" -name '*.so*' -printf '%h\n' | sort -u | paste -sd:)
for program in ffmpeg ffprobe; do
  printf '#!/bin/sh\nexec "%s" --library-path "%s" "%s" "$@"\n' "$loader" "$libraries" "$ffroot/usr/bin/$program" >"$tools/ffmpeg/$program.exe.new"
  chmod +x "$tools/ffmpeg/$program.exe.new"
  mv -f "$tools/ffmpeg/$program.exe.new" "$tools/ffmpeg/$program.exe"
done

# tessdata: the newest system folder that holds all four languages.
tessdata=
for dir in /usr/share/tesseract-ocr/*/tessdata /usr/share/tesseract-ocr/tessdata /usr/share/tessdata; do
  [[ -f $dir/eng.traineddata && -f $dir/chi_sim.traineddata && -f $dir/chi_tra.traineddata && -f $dir/jpn.traineddata ]] && tessdata=$dir
done
[[ -n $tessdata ]] || { echo "no tessdata folder with eng, chi_sim, chi_tra and jpn" >&2; exit 1; }
ln -sfn "$tessdata" "$tools/tessdata"

# Vulkan upscaler: the stand-in script and blank model files.
mkdir -p "$tools/realesrgan/models"
ln -sfn "$root/stubs/realesrgan-ncnn-vulkan" "$tools/realesrgan/realesrgan-ncnn-vulkan.exe"
touch "$tools/realesrgan/models/realesrgan-x4plus.param" "$tools/realesrgan/models/realesrgan-x4plus.bin"

# GpuWorker (on Linux the apphost has no extension).
dotnet publish "$root/src/GpuWorker/GpuWorker.csproj" -c Release -o "$tools/ort/worker" --nologo -v quiet
ln -sfn VideoTools.GpuWorker "$tools/ort/worker/VideoTools.GpuWorker.exe"

# ONNX Runtime's native library for this architecture, from its NuGet package (restored by a throwaway project).
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
cat >"$scratch/ort.csproj" <<'XML'
<Project Sdk="Microsoft.NET.Sdk">
  <PropertyGroup><TargetFramework>net10.0</TargetFramework></PropertyGroup>
  <ItemGroup><PackageReference Include="Microsoft.ML.OnnxRuntime" Version="1.32.0" /></ItemGroup>
</Project>
XML
dotnet restore "$scratch/ort.csproj" --nologo -v quiet
cache=$(dotnet nuget locals global-packages --list | sed -n 's/^global-packages: *//p')
mkdir -p "$tools/ort/cuda" "$tools/ort/model"
cp -f "${cache%/}/microsoft.ml.onnxruntime/1.32.0/runtimes/$rid/native/libonnxruntime.so" "$tools/ort/cuda/onnxruntime.dll"
touch "$tools/ort/model/realesrgan-x4plus.onnx"

# The worker must start through its .exe link and find its dll and onnxruntime.
"$tools/ort/worker/VideoTools.GpuWorker.exe" cuda "$tools/ort/cuda" "$tools/ort/model/realesrgan-x4plus.onnx" list >/dev/null
echo "tools ready: $tools"
