param([string]$sourceDir, [string]$fileName)
Add-Type -AssemblyName System.IO.Compression.FileSystem
if (Test-Path -LiteralPath $fileName) { Remove-Item -LiteralPath $fileName -Force }
[System.IO.Compression.ZipFile]::CreateFromDirectory($sourceDir, $fileName)
