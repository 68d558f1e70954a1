# Stand-in for the partner's Azure Monitor for WVD agent installer (a partner product that cannot be had here).
# Takes the parameters the program passes to every custom script, splits "<workspace id>;<workspace key>;<licence key>"
# and records the three values where the agent reads its settings. It installs no agent and checks no licence.
param([string]$paramLogFileName = "WVD.AzureMonitor4WVD.log", [string]$paramString = "")
Start-Transcript -Path "$env:windir\system32\logfiles\$paramLogFileName" -Append | Out-Null
$workspaceId, $workspaceKey, $licenseKey = $paramString.Split(";", 3)
$settings = "HKLM:\SOFTWARE\sepago\AzureMonitor4WVD"
New-Item -Path $settings -Force | Out-Null
Set-ItemProperty -Path $settings -Name WorkspaceId -Value $workspaceId
Set-ItemProperty -Path $settings -Name WorkspaceKey -Value $workspaceKey
Set-ItemProperty -Path $settings -Name LicenseKey -Value $licenseKey
Stop-Transcript | Out-Null
