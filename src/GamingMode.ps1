# GamingMode.ps1: the engine of Gaming Session. Gaming saves the current setup, raises the power
# plan, pauses non-essential services and closes background apps; Bureau puts all of it back.
#   --setup <SID>     registers that user's task, so later runs need no elevation prompt
#   --engine [path]   carries out the request at path (default: the user's request.txt) and
#                     writes the answer beside it
#   Gaming | Bureau   carries out that mode directly (Mode Bureau.bat)
# Runs elevated. Stays valid Windows PowerShell 5.1.
$ErrorActionPreference = 'Stop'

$DataDir = Join-Path $env:ProgramData 'GamingSession'
$StatePath = Join-Path $DataDir 'state.json'
$LogPath = Join-Path $DataDir 'log.txt'
$HighPerformance = '8c5e7fda-e8bf-4a96-9a85-a6e23a8c635c'
# Paused while they run, started again at the end.
$Services = @('SysMain', 'WSearch', 'DiagTrack', 'Spooler', 'MapsBroker', 'WerSvc')
# Closed while they run, reopened at the end.
$Apps = @('OneDrive', 'Dropbox', 'Discord', 'Spotify', 'Teams', 'ms-teams', 'Skype')

function Test-Admin {
    # An elevated token carries the High Mandatory Level.
    [bool](whoami /groups | Select-String 'S-1-16-12288')
}

function Write-Log($text) {
    New-Item -ItemType Directory -Force -Path $DataDir | Out-Null
    Add-Content -Path $LogPath -Value $text
    Write-Host $text
}

# The window shows the lines [4] and [5] after the newest marker.
function Step($n, $text) { Write-Log ('[{0}] [{1}] {2}' -f (Get-Date -Format 'yyyy-MM-dd HH:mm:ss'), $n, $text) }

function Get-Plan {
    if ("$(powercfg /getactivescheme)" -match '[0-9a-fA-F]{8}-(?:[0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}') { $Matches[0] }
}

function Set-Plan($guid) {
    powercfg /setactive $guid | Out-Null
    if ($LASTEXITCODE -ne 0) { throw "powercfg could not activate $guid" }
}

# Explorer opens it in the signed-in user's own session, not elevated like this engine.
function Open-AsUser($target) { & explorer.exe $target | Out-Null }

function Named($items) { if ($items) { ': ' + (@($items) -join ', ') } else { '' } }

function Start-Gaming($steamId, $noBoost, $keepDiscord) {
    Write-Log '=== MODE GAMING ==='
    $running = @(Get-Service -Name $Services -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Running' } | ForEach-Object { $_.Name })
    $names = $Apps | Where-Object { -not ($keepDiscord -and $_ -eq 'Discord') }
    $procs = @(Get-Process -Name $names -ErrorAction SilentlyContinue)

    # Saved before anything changes. A session already active keeps the setup End must restore,
    # and only adds what this run pauses or closes.
    $saved = $null
    if (Test-Path $StatePath) { $saved = Get-Content $StatePath -Raw | ConvertFrom-Json }
    $state = [ordered]@{
        PowerPlan = $(if ($saved) { $saved.PowerPlan } else { Get-Plan })
        Services = @(@($saved.Services) + $running | Where-Object { $_ } | Select-Object -Unique)
        Apps = @(@($saved.Apps) + @($procs | ForEach-Object { $_.Path }) | Where-Object { $_ } | Select-Object -Unique)
    }
    $state | ConvertTo-Json | Set-Content -Path $StatePath
    if ($saved) { Step 1 'A session is already active: the setup saved at its start is kept' }
    else { Step 1 'Current setup saved' }

    if ($noBoost) { Step 2 'Power boost off: the power plan stays as it is' }
    else {
        try { Set-Plan $HighPerformance; Step 2 'High performance power plan on' }
        catch { Step 2 'High performance power plan not available: the power plan stays as it is' }
    }

    $closing = @($procs | ForEach-Object { $_.ProcessName } | Select-Object -Unique)
    Step 3 ('{0} services to pause, {1} background apps to close' -f $running.Count, $closing.Count)
    $paused = @()
    foreach ($name in $running) {
        try { Stop-Service -Name $name; $paused += $name }
        catch { Write-Log "Could not pause $name" }
    }
    Step 4 ('Paused {0} services{1}' -f $paused.Count, (Named $paused))

    # An app counts as closed once none of its processes is left.
    $procs | Stop-Process -Force -ErrorAction SilentlyContinue
    $left = @($procs | Where-Object { -not $_.WaitForExit(5000) } | ForEach-Object { $_.ProcessName })
    $closed = @($closing | Where-Object { $left -notcontains $_ })
    Step 5 ('Closed {0} background apps{1}' -f $closed.Count, (Named $closed))

    if ($steamId) {
        Open-AsUser "steam://rungameid/$steamId"
        Write-Log "Steam game $steamId opened"
    }
    'ok'
}

function Start-Bureau {
    Write-Log '=== MODE BUREAU (restore) ==='
    if (-not (Test-Path $StatePath)) {
        Step 1 'Nothing saved: no session to end, nothing changed'
        return 'ok'
    }
    $state = Get-Content $StatePath -Raw | ConvertFrom-Json
    Step 1 'Saved setup read'
    $failed = @()

    if ($state.PowerPlan) {
        try { Set-Plan $state.PowerPlan; Step 2 "Power plan $($state.PowerPlan) back" }
        catch { $failed += 'power plan'; Step 2 "Could not put back power plan $($state.PowerPlan)" }
    }

    Step 3 ('{0} services to start, {1} apps to reopen' -f @($state.Services).Count, @($state.Apps).Count)
    $started = @()
    foreach ($name in $state.Services) {
        try {
            if ((Get-Service -Name $name).Status -ne 'Running') { Start-Service -Name $name }
            $started += $name
        }
        catch { $failed += $name }
    }
    Step 4 ('Started {0} services again{1}' -f $started.Count, (Named $started))

    $reopened = @()
    foreach ($path in $state.Apps) {
        $name = [IO.Path]::GetFileNameWithoutExtension($path)
        if (Get-Process -Name $name -ErrorAction SilentlyContinue) { continue }
        try { Open-AsUser $path; $reopened += $name }
        catch { $failed += $name }
    }
    Step 5 ('Reopened {0} apps{1}' -f $reopened.Count, (Named $reopened))

    # The saved setup stays until all of it is back, so End can be tried again.
    if ($failed) {
        Write-Log ('Not back: {0}. The session stays active.' -f ($failed -join ', '))
        return 'error: could not put back ' + ($failed -join ', ')
    }
    Remove-Item -Path $StatePath
    Write-Log 'Session ended: saved setup removed'
    'ok'
}

function Invoke-Mode($mode, $steamId, $noBoost, $keepDiscord) {
    try {
        if ($mode -eq 'Gaming') { Start-Gaming $steamId $noBoost $keepDiscord }
        elseif ($mode -eq 'Bureau') { Start-Bureau }
        else { "error: unknown mode $mode" }
    }
    catch {
        Write-Log "Error: $($_.Exception.Message)"
        "error: $($_.Exception.Message)"
    }
}

$command = $args[0]
$admin = Test-Admin

if ($command -eq '--setup') {
    if (-not $admin) { exit 1 }
    $sid = $args[1]
    $action = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument ('-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File "{0}" --engine' -f $PSCommandPath)
    $principal = New-ScheduledTaskPrincipal -UserId $sid -LogonType Interactive -RunLevel Highest
    $settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries
    Register-ScheduledTask -TaskName "GamingSession-$sid" -Action $action -Principal $principal -Settings $settings -Force | Out-Null
    exit 0
}

if ($command -eq '--engine') {
    $request = $args[1]
    if (-not $request) { $request = Join-Path $env:LOCALAPPDATA 'GamingSession\request.txt' }
    # id, mode, Steam AppID or empty, no power boost, keep Discord (Engine.WriteRequest)
    $lines = @(Get-Content -Path $request)
    if ($admin) { $answer = Invoke-Mode $lines[1] $lines[2] ($lines[3] -eq '1') ($lines[4] -eq '1') }
    else { $answer = 'noadmin' }
    # Written whole, so the window never reads half an answer.
    $result = Join-Path (Split-Path -Parent $request) 'result.txt'
    Set-Content -Path "$result.tmp" -Value @($lines[0], $answer)
    Move-Item -Force -Path "$result.tmp" -Destination $result
    exit 0
}

if (-not $admin) {
    Write-Host 'Run as administrator.'
    exit 1
}
$answer = Invoke-Mode $command '' $false $false
Write-Host $answer
if ($answer -ne 'ok') { exit 1 }
