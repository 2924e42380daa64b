# Release build of rf-license with the public verification key and the payload key built in.
#   ./build.ps1 <folder holding public-verification-key.xml and payload.key>
# The resource is written to src/bin/Release/.
param([Parameter(Mandatory = $true)][string]$KeyDirectory)
$ErrorActionPreference = 'Stop'
$keys = (Resolve-Path $KeyDirectory).Path
foreach ($file in 'public-verification-key.xml', 'payload.key') {
    if (-not (Test-Path (Join-Path $keys $file))) { throw "$file is missing from $keys" }
}
dotnet build "$PSScriptRoot/src/rf-license.csproj" -c Release "-p:RfKeyDirectory=$keys"
exit $LASTEXITCODE
