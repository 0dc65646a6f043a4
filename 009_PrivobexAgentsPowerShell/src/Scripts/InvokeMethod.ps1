param([string]$bin, [string]$type, [string]$method, [string[]]$paramTypes, [string[]]$argJson)
Get-ChildItem -Path $bin -Filter *.dll | ForEach-Object { try { [void][System.Reflection.Assembly]::LoadFrom($_.FullName) } catch { } }
$t = [Type]::GetType($type, $true)
$types = [Type[]]@($paramTypes | ForEach-Object { [Type]::GetType($_, $true) })
$m = $t.GetMethod($method, $types)
$values = New-Object object[] $types.Length
for ($i = 0; $i -lt $types.Length; $i++) { $values[$i] = [Newtonsoft.Json.JsonConvert]::DeserializeObject($argJson[$i], $types[$i]) }
[Newtonsoft.Json.JsonConvert]::SerializeObject($m.Invoke($null, $values))
