param([string]$fileName, [string]$arguments, [string]$workingDirectory, [hashtable]$environment, [string]$tempPath, [string]$inputId)
$inputPath = [System.IO.Path]::Combine($tempPath, 'Input', $inputId)
$psi = New-Object System.Diagnostics.ProcessStartInfo($fileName, $arguments)
$psi.UseShellExecute = $false
$psi.RedirectStandardInput = $true
$psi.RedirectStandardOutput = $true
$psi.RedirectStandardError = $true
if ($workingDirectory) { $psi.WorkingDirectory = $workingDirectory }
foreach ($k in $environment.Keys) { $psi.EnvironmentVariables[$k] = $environment[$k] }
[void][System.IO.Directory]::CreateDirectory($inputPath)
$p = [System.Diagnostics.Process]::Start($psi)
try {
    $out = $p.StandardOutput.ReadLineAsync()
    $err = $p.StandardError.ReadLineAsync()
    $next = 0
    while ($out -or $err) {
        [void][System.Threading.Tasks.Task]::WaitAny([System.Threading.Tasks.Task[]]@(@($out, $err) | Where-Object { $_ }), 50)
        if ($out -and $out.IsCompleted) {
            if ($out.Result -eq $null) { $out = $null } else { 'O' + $out.Result; $out = $p.StandardOutput.ReadLineAsync() }
        }
        if ($err -and $err.IsCompleted) {
            if ($err.Result -eq $null) { $err = $null } else { 'E' + $err.Result; $err = $p.StandardError.ReadLineAsync() }
        }
        $line = [System.IO.Path]::Combine($inputPath, $next)
        while ([System.IO.File]::Exists($line)) {
            try { $p.StandardInput.WriteLine([System.IO.File]::ReadAllText($line)); $p.StandardInput.Flush() } catch { }
            [System.IO.File]::Delete($line)
            $next++
            $line = [System.IO.Path]::Combine($inputPath, $next)
        }
    }
    $p.WaitForExit()
    'X' + $p.ExitCode
}
finally {
    if (!$p.HasExited) { try { $p.Kill() } catch { } }
    try { [System.IO.Directory]::Delete($inputPath, $true) } catch { }
}
