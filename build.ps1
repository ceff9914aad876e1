# Builds the installer: out/DranoDex.exe with the programs embedded as payload.zip (see README, Release).
#   pwsh ./build.ps1 -Version 1.2.0 [-Key release.pem] [-Config setup.config.json]
# -Key: the release private key (PEM, PKCS#8); payload.zip is signed into payload.sig, which the
#       guard's update needs when uninstall protection is on. Without it there is no payload.sig.
#       Its public half is written to Blocker.Core/update.public.pem and built into the payload.
# -Config: a setup config (AppConfig JSON) that the installer writes as the first config.json.
param(
    [Parameter(Mandatory)] [version] $Version,
    [string] $Key,
    [string] $Config
)
$ErrorActionPreference = 'Stop'
$PSNativeCommandUseErrorActionPreference = $true   # a failing dotnet stops the script

$root = $PSScriptRoot
$part = Join-Path $root 'Blocker.Setup'
$out = Join-Path $root 'out'
$stage = Join-Path $out 'payload'

# 0. With -Key, its public half goes into Blocker.Core: this release's guard takes packages signed with it
if ($Key) {
    $ec = [Security.Cryptography.ECDsa]::Create()
    $ec.ImportFromPem((Get-Content $Key -Raw))
    Set-Content (Join-Path $root 'Blocker.Core/update.public.pem') $ec.ExportSubjectPublicKeyInfoPem() -NoNewline
}

# 1. The three programs, framework-dependent (.NET 10 Desktop Runtime on the PC), into one folder
if (Test-Path $stage) { Remove-Item $stage -Recurse -Force }
foreach ($proj in 'Blocker.App', 'Blocker.Agent', 'Blocker.Guard') {
    dotnet publish (Join-Path $root $proj) -c Release -r win-x64 --self-contained false -p:Version=$Version -p:WindowsDpapi=true -o $stage
}
Remove-Item (Join-Path $stage '*') -Include *.lib, *.xml   # package build files (onnxruntime .lib: 22 MB)
Set-Content (Join-Path $stage 'version.txt') "$Version" -NoNewline

# 2. payload.zip, payload.sig and setup.config.json beside the installer's project
$zip = Join-Path $part 'payload.zip'
$sig = Join-Path $part 'payload.sig'
$cfg = Join-Path $part 'setup.config.json'
Remove-Item $zip, $sig, $cfg -ErrorAction Ignore   # nothing old rides along
[IO.Compression.ZipFile]::CreateFromDirectory($stage, $zip)
if ($Key) {
    Add-Type -Path (Join-Path $stage 'Blocker.Core.dll')
    $fs = [IO.File]::OpenRead($zip)
    try { $signature = [Blocker.Core.UpdatePackage]::Sign($fs, (Get-Content $Key -Raw)) } finally { $fs.Dispose() }
    Set-Content $sig $signature -NoNewline
}
if ($Config) { Copy-Item $Config $cfg }

# 3. The installer, one file, with those embedded
dotnet publish $part -c Release -r win-x64 --self-contained false -p:PublishSingleFile=true -p:Version=$Version -p:WindowsDpapi=true -o $out
Write-Host "Built $(Join-Path $out 'DranoDex.exe') (version $Version$(if ($Key) { ', signed' }))"
