# Stand-in for the Citrix broker and the Horizon connection server: only the commands that
# ReleaseSessions.ps1 and ReleaseSessionsV1.ps1 call. Sessions live in the plain file named by
# $env:BROKER_SESSIONS, one a line: id,user name (e.g. 7,CORP\kiosk1). Connect-HVServer accepts
# only the account in $env:HORIZON_ACCOUNT (DOMAIN\user) with the password in $env:HORIZON_PASSWORD.

function Read-StandInSession {
    foreach ($line in [System.IO.File]::ReadAllLines($env:BROKER_SESSIONS)) {
        if ($line.Trim()) {
            $id, $user = $line.Split(',', 2)
            [pscustomobject]@{ Id = [int]$id; UserName = $user.Trim() }
        }
    }
}

function Remove-StandInSession([int]$Id) {
    $kept = @(Read-StandInSession | Where-Object { $_.Id -ne $Id } | ForEach-Object { "$($_.Id),$($_.UserName)" })
    [System.IO.File]::WriteAllLines($env:BROKER_SESSIONS, [string[]]$kept)
}

function Get-BrokerSession([string]$UserName) {
    Read-StandInSession | Where-Object { $_.UserName -eq $UserName } |
        ForEach-Object { [pscustomobject]@{ Uid = $_.Id; UserName = $_.UserName } }
}

function Stop-BrokerSession {
    param([Parameter(Mandatory, ValueFromPipeline)] $InputObject)
    process {
        Remove-StandInSession $InputObject.Uid
    }
}

function Connect-HVServer([string]$Server, [string]$User, [string]$Password, [string]$Domain) {
    if ("$Domain\$User" -ne $env:HORIZON_ACCOUNT -or $Password -cne $env:HORIZON_PASSWORD) {
        throw "Connect-HVServer: the user name or password for $Domain\$User on $Server is incorrect."
    }

    $session = [pscustomobject]@{}
    $session | Add-Member -MemberType ScriptMethod -Name Session_LogoffForced -Value { param($Id) Remove-StandInSession $Id }
    [pscustomobject]@{ Name = $Server; ExtensionData = [pscustomobject]@{ Session = $session } }
}

function Get-HVLocalSession {
    Read-StandInSession | ForEach-Object { [pscustomobject]@{ Id = $_.Id; NamesData = [pscustomobject]@{ UserName = $_.UserName } } }
}

function Disconnect-HVServer {
    [CmdletBinding(SupportsShouldProcess)]
    param($Server, [switch]$Force)
}

Export-ModuleMember -Function Get-BrokerSession, Stop-BrokerSession, Connect-HVServer, Get-HVLocalSession, Disconnect-HVServer
