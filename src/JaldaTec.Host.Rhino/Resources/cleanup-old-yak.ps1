# Started by PackageVersionCleanup when JaldaTec runs: waits for that Rhino to close, then deletes
# the JaldaTec package version folders beside KeepDirectory that are older than KeepDirectory's.
param(
    [Parameter(Mandatory = $true)][int]$RhinoProcessId,
    [Parameter(Mandatory = $true)][string]$KeepDirectory
)

function Get-FolderVersion([string]$name) {
    $plain = ($name -split '[-+]')[0]
    $version = $null
    if ([version]::TryParse($plain, [ref]$version)) { return $version }
    return $null
}

Wait-Process -Id $RhinoProcessId -ErrorAction SilentlyContinue

$keep = Get-Item -LiteralPath $KeepDirectory -ErrorAction Stop
$keepVersion = Get-FolderVersion $keep.Name
if ($null -eq $keepVersion) { exit 0 }

foreach ($folder in Get-ChildItem -LiteralPath $keep.Parent.FullName -Directory) {
    $version = Get-FolderVersion $folder.Name
    if ($null -ne $version -and $version -lt $keepVersion) {
        Remove-Item -LiteralPath $folder.FullName -Recurse -Force -ErrorAction SilentlyContinue
    }
}
