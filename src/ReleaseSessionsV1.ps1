# Logs off every Horizon session of the listed users through the local connection server.
param(
    [string]$InstallDirectory,
    [string]$UserName,
    [string]$Password,
    [string]$Domain,
    [string]$Users
)

$ErrorActionPreference = 'Stop'

$releaseUsers = @($Users.Split(',') | ForEach-Object { $_.Trim() } | Where-Object { $_ })
$server = Connect-HVServer -Server localhost -User $UserName -Password $Password -Domain $Domain
try {
    foreach ($session in @(Get-HVLocalSession)) {
        $sessionUser = $session.NamesData.UserName
        if ($releaseUsers -contains $sessionUser) {
            $server.ExtensionData.Session.Session_LogoffForced($session.Id)
            "Released Horizon session $($session.Id) of $sessionUser"
        }
    }
}
finally {
    Disconnect-HVServer -Server $server -Force -Confirm:$false
}
