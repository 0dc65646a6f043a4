param([string]$sourceFileName, [string]$targetPath, [bool]$overwrite)
Add-Type -AssemblyName System.IO.Compression.FileSystem
[System.IO.Compression.ZipFile]::ExtractToDirectory($sourceFileName, $targetPath, $overwrite)
