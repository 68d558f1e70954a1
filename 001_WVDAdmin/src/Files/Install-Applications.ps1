# Installs the winget packages whose ids arrive ';'-separated in paramString (chosen in AppSelector).
param([string]$paramLogFileName = "WVD.AppInstaller.log", [string]$paramString = "")
Start-Transcript -Path "$env:windir\system32\logfiles\$paramLogFileName" -Append | Out-Null
# Run Command runs as SYSTEM, whose path does not hold winget; it is taken from the App Installer package.
$winget = (Resolve-Path "$env:ProgramFiles\WindowsApps\Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe\winget.exe" | Select-Object -Last 1).Path
foreach ($id in ($paramString -split ';' | Where-Object { $_ })) {
    Write-Output "Installing $id"
    & $winget install --id $id --exact --silent --accept-package-agreements --accept-source-agreements
}
Stop-Transcript | Out-Null
