# Logs off every Citrix session of the listed users.
param(
    [string]$Type,
    [string]$Users
)

$ErrorActionPreference = 'Stop'

foreach ($user in $Users.Split(',')) {
    $user = $user.Trim()
    if (-not $user) {
        continue
    }

    $sessions = @(Get-BrokerSession -UserName $user)
    $sessions | Stop-BrokerSession
    foreach ($session in $sessions) {
        "Released $Type session $($session.Uid) of $($session.UserName)"
    }
}
