# Image processing run through Run Command or the script extension: Generalize (capture and snapshot rollout), RenameComputer and JoinDomain (rollout and scale sets).
param(
    [string]$Mode,
    [string]$LocalAdminName,
    [string]$LocalAdminPassword,
    [string]$ComputerNewname,
    [string]$DomainJoinUserName,
    [string]$DomainJoinUserPassword,
    [string]$DomainJoinUserName64,
    [string]$DomainJoinUserPassword64,
    [string]$DomainJoinOU,
    [string]$DomainFqdn,
    [string]$WvdRegistrationKey,
    [string]$AadOnly,
    [string]$DownloadNewestAgent,
    [string]$JoinMem,
    [string]$ExpandPartition,
    [string]$MovePagefileToC
)
function FromBase64([string]$s) { [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($s)) }

if ($Mode -eq "Generalize") {
    # New scale-set instances run this script from the image's PostCustomizing folder: leave it there, with the agent installers that came beside it.
    $root = "C:\SYDELIX-WVD-PostCustomizing"
    New-Item -Path $root -ItemType Directory -Force | Out-Null
    Copy-Item -Path $PSCommandPath -Destination "$root\SYDELIX-WVD-Image-Processing.ps1" -Force
    Get-ChildItem -Path $PSScriptRoot -Filter "Microsoft.RDInfra.*.msi" | Copy-Item -Destination $root -Force
    # Sysprep stops on the answer file Azure left from provisioning.
    Remove-Item "$env:windir\Panther" -Recurse -Force -ErrorAction SilentlyContinue
    $sysprepArgs = "/generalize /oobe /shutdown /mode:vm /quiet"
    if ($LocalAdminName) {
        # A VM on a copied disk gets no provisioning from Azure: the local admin is set here and OOBE is answered.
        $password = ConvertTo-SecureString (FromBase64 $LocalAdminPassword) -AsPlainText -Force
        if (Get-LocalUser -Name $LocalAdminName -ErrorAction SilentlyContinue) { Set-LocalUser -Name $LocalAdminName -Password $password }
        else {
            New-LocalUser -Name $LocalAdminName -Password $password -PasswordNeverExpires | Out-Null
            Add-LocalGroupMember -SID "S-1-5-32-544" -Member $LocalAdminName
        }
        $culture = (Get-Culture).Name
        $unattend = "$env:windir\System32\Sysprep\unattend.xml"
        @"
<?xml version="1.0" encoding="utf-8"?>
<unattend xmlns="urn:schemas-microsoft-com:unattend">
  <settings pass="oobeSystem">
    <component name="Microsoft-Windows-International-Core" processorArchitecture="amd64" publicKeyToken="31bf3856ad364e35" language="neutral" versionScope="nonSxS">
      <InputLocale>$culture</InputLocale><SystemLocale>$culture</SystemLocale><UILanguage>$((Get-UICulture).Name)</UILanguage><UserLocale>$culture</UserLocale>
    </component>
    <component name="Microsoft-Windows-Shell-Setup" processorArchitecture="amd64" publicKeyToken="31bf3856ad364e35" language="neutral" versionScope="nonSxS">
      <OOBE><HideEULAPage>true</HideEULAPage><HideLocalAccountScreen>true</HideLocalAccountScreen><HideOnlineAccountScreens>true</HideOnlineAccountScreens><HideWirelessSetupInOOBE>true</HideWirelessSetupInOOBE><ProtectYourPC>3</ProtectYourPC></OOBE>
    </component>
  </settings>
</unattend>
"@ | Set-Content -Path $unattend -Encoding UTF8
        $sysprepArgs += " /unattend:$unattend"
    }
    # Not waited for: sysprep shuts the VM down and the caller waits for it to stop.
    Start-Process -FilePath "$env:windir\System32\Sysprep\sysprep.exe" -ArgumentList $sysprepArgs
}

if ($Mode -eq "RenameComputer") {
    # Takes effect with the restart the caller does next.
    Rename-Computer -NewName $ComputerNewname -Force -WarningAction SilentlyContinue
}

if ($Mode -eq "JoinDomain") {
    if ($ExpandPartition -eq "1") {
        $max = (Get-PartitionSupportedSize -DriveLetter C).SizeMax
        if ((Get-Partition -DriveLetter C).Size -lt $max) { Resize-Partition -DriveLetter C -Size $max }
    }
    if ($MovePagefileToC -eq "1") {
        # Hibernation needs the pagefile on the OS disk.
        Set-ItemProperty -Path "HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management" -Name PagingFiles -Value "C:\pagefile.sys 0 0" -Type MultiString
    }
    # Entra-only VMs are joined (and enrolled) by the AADLoginForWindows extension instead.
    if ($AadOnly -ne "1") {
        # The scale-set extension passes the user and password plain, Run Command as base64.
        if ($DomainJoinUserName64) { $DomainJoinUserName = FromBase64 $DomainJoinUserName64 }
        if ($DomainJoinUserPassword64) { $DomainJoinUserPassword = FromBase64 $DomainJoinUserPassword64 }
        $credential = New-Object PSCredential($DomainJoinUserName, (ConvertTo-SecureString $DomainJoinUserPassword -AsPlainText -Force))
        $join = @{ DomainName = $DomainFqdn; Credential = $credential; Force = $true }
        if ($DomainJoinOU) { $join.OUPath = $DomainJoinOU }
        Add-Computer @join -WarningAction SilentlyContinue
        if ($JoinMem -eq "1") {
            # Policy for automatic MDM enrollment with the user's Entra credentials (hybrid join).
            $mdm = "HKLM:\SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\MDM"
            if (-not (Test-Path $mdm)) { New-Item -Path $mdm | Out-Null }
            New-ItemProperty -Path $mdm -Name AutoEnrollMDM -Value 1 -PropertyType DWord -Force | Out-Null
            New-ItemProperty -Path $mdm -Name UseAADCredentialType -Value 1 -PropertyType DWord -Force | Out-Null
        }
    }
    if ($WvdRegistrationKey) {
        # Installers kept in the image are used unless missing or the newest are asked for.
        $root = "C:\SYDELIX-WVD-PostCustomizing"
        New-Item -Path $root -ItemType Directory -Force | Out-Null
        $ProgressPreference = "SilentlyContinue"
        foreach ($msi in @(@("Microsoft.RDInfra.RDAgent.msi", "RWrmXv"), @("Microsoft.RDInfra.RDAgentBootLoader.msi", "RWrxrH"))) {
            if ($DownloadNewestAgent -eq "1" -or -not (Test-Path "$root\$($msi[0])")) {
                Invoke-WebRequest -Uri "https://query.prod.cms.rt.microsoft.com/cms/api/am/binary/$($msi[1])" -OutFile "$root\$($msi[0])" -UseBasicParsing
            }
        }
        Start-Process -FilePath msiexec.exe -ArgumentList "/i `"$root\Microsoft.RDInfra.RDAgent.msi`" /quiet REGISTRATIONTOKEN=$WvdRegistrationKey" -Wait
        Start-Process -FilePath msiexec.exe -ArgumentList "/i `"$root\Microsoft.RDInfra.RDAgentBootLoader.msi`" /quiet" -Wait
    }
    # The join, partition and pagefile changes take effect after a restart; delayed so Run Command can return.
    shutdown.exe /r /t 30
}
