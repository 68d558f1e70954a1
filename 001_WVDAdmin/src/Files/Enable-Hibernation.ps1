# Moves the pagefile to the OS disk, as hibernation requires; the caller then deallocates the VM and enables hibernation.
param([string]$paramLogFileName = "WVD.Custom.log", [string]$paramString = "")
Start-Transcript -Path "$env:windir\system32\logfiles\$paramLogFileName" -Append | Out-Null
Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management' -Name PagingFiles -Value 'C:\pagefile.sys 0 0' -Type MultiString
Stop-Transcript | Out-Null
