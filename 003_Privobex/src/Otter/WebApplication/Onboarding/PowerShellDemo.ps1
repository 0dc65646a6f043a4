<#
.SYNOPSIS
Otter's demo PowerShell script: greets you and logs each thing it does.

.DESCRIPTION
A basic script to learn Otter with: run it as an ad-hoc job, or create a job template from it.
Otter reads the parameters below from this comment-based help and asks for them when a job runs.

.PARAMETER YourName
The name to greet.

.PARAMETER EnableCuteMode
Also draws an otter.
#>
param(
    [string] $YourName = "Otter",
    [bool] $EnableCuteMode = $false
)

Write-Output "Hello, $YourName!"
Write-Output "PowerShellDemo.ps1 is running on $env:COMPUTERNAME as $env:USERNAME, PowerShell $($PSVersionTable.PSVersion)."
Write-Output "The time on this server is $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss')."

if ($EnableCuteMode) {
    Write-Output "Cute mode is on:"
    Write-Output "   (\_/)"
    Write-Output "  ( o.o )  otters hold hands while they sleep"
    Write-Output "  (> ~ <)"
}
else {
    Write-Output "Cute mode is off."
}

Write-Output "The demo script is done."
