# Stand-in for Windows' service cmdlets: each service is a line "Name=Status" in
# $env:STUB_DIR/services.txt.
function Read-Services {
    $all = [ordered]@{}
    foreach ($line in Get-Content (Join-Path $env:STUB_DIR 'services.txt')) {
        $name, $status = $line -split '=', 2
        $all[$name] = $status
    }
    $all
}

function Set-ServiceStatus($name, $status) {
    $all = Read-Services
    if (-not $all.Contains($name)) { throw "Cannot find any service with service name '$name'." }
    $all[$name] = $status
    $all.Keys | ForEach-Object { "$_=$($all[$_])" } | Set-Content (Join-Path $env:STUB_DIR 'services.txt')
}

function Get-Service {
    [CmdletBinding()]
    param([string[]]$Name)
    $all = Read-Services
    foreach ($n in $Name) {
        if ($all.Contains($n)) { [pscustomobject]@{ Name = $n; Status = $all[$n] } }
        else { Write-Error "Cannot find any service with service name '$n'." }
    }
}

function Stop-Service {
    [CmdletBinding()]
    param([string]$Name)
    Set-ServiceStatus $Name 'Stopped'
}

function Start-Service {
    [CmdletBinding()]
    param([string]$Name)
    Set-ServiceStatus $Name 'Running'
}

Export-ModuleMember -Function Get-Service, Stop-Service, Start-Service
