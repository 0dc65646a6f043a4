param([string]$sourceFileName, [string]$targetPath, [bool]$overwrite)
Add-Type -AssemblyName System.IO.Compression.FileSystem
$zip = [System.IO.Compression.ZipFile]::OpenRead($sourceFileName)
try {
    $root = [System.IO.Path]::GetFullPath($targetPath)
    foreach ($entry in $zip.Entries) {
        $dest = [System.IO.Path]::GetFullPath([System.IO.Path]::Combine($root, $entry.FullName))
        if (!$dest.StartsWith($root)) { throw "$($entry.FullName) is outside the target directory." }
        if ($entry.FullName.EndsWith('/')) { [void][System.IO.Directory]::CreateDirectory($dest); continue }
        [void][System.IO.Directory]::CreateDirectory([System.IO.Path]::GetDirectoryName($dest))
        [System.IO.Compression.ZipFileExtensions]::ExtractToFile($entry, $dest, $overwrite)
    }
}
finally {
    $zip.Dispose()
}
