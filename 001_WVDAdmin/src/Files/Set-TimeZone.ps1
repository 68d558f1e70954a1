# Sets the time zone whose id arrives in paramString, e.g. "W. Europe Standard Time".
param([string]$paramLogFileName = "WVD.Custom.log", [string]$paramString = "")
Start-Transcript -Path "$env:windir\system32\logfiles\$paramLogFileName" -Append | Out-Null
Set-TimeZone -Id $paramString
Stop-Transcript | Out-Null
