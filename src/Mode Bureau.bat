@echo off
rem Ends the gaming session without the app: GamingMode.ps1 puts back everything it saved.
rem Not elevated yet: ask for administrator rights and run again.
net session >nul 2>&1 || (
    powershell -NoProfile -Command "Start-Process -FilePath '%~f0' -Verb RunAs"
    exit /b
)
powershell -NoProfile -ExecutionPolicy Bypass -File "%~dp0GamingMode.ps1" Bureau
pause
