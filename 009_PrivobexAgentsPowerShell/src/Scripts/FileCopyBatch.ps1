param([string]$sourceDirName, [string[]]$sourceFileNames, [string]$destDirName, [string[]]$destFileNames, [bool]$overwrite, [bool]$createDirectory)
for ($i = 0; $i -lt $sourceFileNames.Length; $i++) {
    $source = Join-Path $sourceDirName $sourceFileNames[$i]
    $dest = Join-Path $destDirName $destFileNames[$i]
    if ($createDirectory) { [System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($dest)) | Out-Null }
    [System.IO.File]::Copy($source, $dest, $overwrite)
}
