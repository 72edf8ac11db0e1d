# WellaZa engine: reads config.psd1 beside itself, downloads the export of each due pairing from elnoza.si
# into an Omega TXT file, then imports the pending files through Omega's autoimport (module KrosOmegaTxt).
# -Force pulls every pairing now; -ImportOnly skips the download. Exit code 0 = no pairing failed.
param([switch]$Force, [switch]$ImportOnly)

$ErrorActionPreference = 'Stop'
$EngineDir = [IO.Path]::GetDirectoryName($MyInvocation.MyCommand.Path)
$StateDir = [IO.Path]::Combine($EngineDir, 'state')
$LogDir = [IO.Path]::Combine($EngineDir, 'logs')
[void][IO.Directory]::CreateDirectory($StateDir)
[void][IO.Directory]::CreateDirectory($LogDir)
$Failures = New-Object Collections.Generic.List[string]
$FailedIds = @{}

function Write-Log([string]$Text, [string]$Level = 'INFO')
{
    $line = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss') + '  ' + $Level.PadRight(5) + '  ' + $Text + [Environment]::NewLine
    [IO.File]::AppendAllText([IO.Path]::Combine($LogDir, 'bridge_' + (Get-Date -Format 'yyyyMMdd') + '.log'), $line, [Text.Encoding]::UTF8)
}

function Add-Failure($Pairing, [string]$Text)
{
    $Failures.Add($Pairing.SubjectName + ': ' + $Text)
    $FailedIds[$Pairing.SubjectId] = $true
    Write-Log ($Pairing.SubjectName + ': ' + $Text) 'ERROR'
}

function Get-StateFile([string]$SubjectId)
{
    return [IO.Path]::Combine($StateDir, 'pairing_' + ($SubjectId -replace '[^A-Za-z0-9_-]', '_') + '.json')
}

function Read-State([string]$SubjectId)
{
    $state = @{}
    $file = Get-StateFile $SubjectId
    if ([IO.File]::Exists($file))
    {
        $json = [IO.File]::ReadAllText($file, [Text.Encoding]::UTF8) | ConvertFrom-Json
        foreach ($p in $json.PSObject.Properties)
        {
            $value = $p.Value
            # PowerShell 7 reads ISO times as DateTime; the state keeps them as round-trip text.
            if ($value -is [datetime]) { $value = $value.ToUniversalTime().ToString('o') }
            $state[$p.Name] = $value
        }
    }
    return $state
}

function Update-State([string]$SubjectId, [hashtable]$Values)
{
    $state = Read-State $SubjectId
    foreach ($key in $Values.Keys) { $state[$key] = $Values[$key] }
    [IO.File]::WriteAllText((Get-StateFile $SubjectId), ($state | ConvertTo-Json), (New-Object Text.UTF8Encoding($false)))
}

function Protect-Text([string]$Path, [string]$Text)
{
    $bytes = [Security.Cryptography.ProtectedData]::Protect([Text.Encoding]::UTF8.GetBytes($Text), $null, [Security.Cryptography.DataProtectionScope]::CurrentUser)
    [IO.File]::WriteAllBytes($Path, $bytes)
}

function Unprotect-Text([string]$Path)
{
    $bytes = [Security.Cryptography.ProtectedData]::Unprotect([IO.File]::ReadAllBytes($Path), $null, [Security.Cryptography.DataProtectionScope]::CurrentUser)
    return [Text.Encoding]::UTF8.GetString($bytes)
}

# GET, or POST of a form; the answer as an object. An error answer throws with the status and the JSON error.
function Invoke-Api([string]$Url, [string]$Bearer, [hashtable]$Form)
{
    $req = [Net.WebRequest]::Create($Url)
    $req.Accept = 'application/json'
    $req.Timeout = 120000
    if ($Bearer) { $req.Headers['Authorization'] = 'Bearer ' + $Bearer }
    if ($Form)
    {
        $pairs = foreach ($key in $Form.Keys) { [Uri]::EscapeDataString($key) + '=' + [Uri]::EscapeDataString([string]$Form[$key]) }
        $body = [Text.Encoding]::UTF8.GetBytes($pairs -join '&')
        $req.Method = 'POST'
        $req.ContentType = 'application/x-www-form-urlencoded'
        $stream = $req.GetRequestStream()
        $stream.Write($body, 0, $body.Length)
        $stream.Close()
    }
    try { $resp = $req.GetResponse() }
    catch
    {
        $ex = $_.Exception
        while ($ex -and -not ($ex -is [Net.WebException])) { $ex = $ex.InnerException }
        if (-not $ex) { throw }
        if (-not $ex.Response) { throw ('server elnoza.si je nedostupný (' + $ex.Message + ')') }
        $resp = $ex.Response
    }
    try
    {
        $reader = New-Object IO.StreamReader($resp.GetResponseStream(), [Text.Encoding]::UTF8)
        $text = $reader.ReadToEnd()
        $status = [int]$resp.StatusCode
    }
    finally { $resp.Close() }
    if ($status -ge 200 -and $status -lt 300) { return $text | ConvertFrom-Json }
    $detail = ''
    try
    {
        $err = $text | ConvertFrom-Json
        $detail = (@($err.error, $err.error_description, $err.message) | Where-Object { $_ }) -join ': '
    }
    catch { }
    throw ('elnoza.si odpovedal chybou ' + $status + $(if ($detail) { ' (' + $detail + ')' }))
}

# The bearer of this run: the stored API key, or the OAuth access token, refreshed by the rules of
# OAuth.EnsureAccessToken under the same mutex and saved back for the program.
function Get-Bearer($Config)
{
    if ($Config.Mode -eq 'apikey')
    {
        $keyFile = [IO.Path]::Combine($StateDir, 'key.dat')
        if (-not [IO.File]::Exists($keyFile)) { throw 'chýba API kľúč – uložte ho v konektore (rozšírené nastavenia)' }
        return Unprotect-Text $keyFile
    }
    $tokenFile = [IO.Path]::Combine($StateDir, 'tokens.dat')
    $mutex = New-Object Threading.Mutex($false, 'Local\WellaZaTokens')
    $locked = $false
    try { $locked = $mutex.WaitOne(30000) }
    catch [Threading.AbandonedMutexException] { $locked = $true }
    try
    {
        if (-not [IO.File]::Exists($tokenFile)) { throw 'konektor nie je prihlásený – prihláste sa v konektore' }
        $tokens = Unprotect-Text $tokenFile | ConvertFrom-Json
        $now = [long]([DateTime]::UtcNow - (New-Object DateTime(1970, 1, 1, 0, 0, 0, [DateTimeKind]::Utc))).TotalSeconds
        if ($tokens.access_token -and [long]$tokens.expires_at -gt $now + 60) { return [string]$tokens.access_token }
        if (-not $tokens.refresh_token) { throw 'prihlásenie vypršalo – prihláste sa v konektore znova' }
        $endpoint = $Config.TokenEndpoint
        if (-not $endpoint) { $endpoint = $tokens.token_endpoint }
        try { $answer = Invoke-Api $endpoint $null @{ grant_type = 'refresh_token'; refresh_token = [string]$tokens.refresh_token; client_id = [string]$tokens.client_id } }
        catch { throw ('prihlásenie sa nepodarilo obnoviť, prihláste sa v konektore znova: ' + $_.Exception.Message) }
        if (-not $answer.access_token) { throw 'token endpoint nevrátil access_token' }
        $tokens.access_token = $answer.access_token
        if ($answer.refresh_token) { $tokens.refresh_token = $answer.refresh_token }
        $expiresIn = 3600
        if ($answer.expires_in) { $expiresIn = [long]$answer.expires_in }
        $tokens.expires_at = $now + $expiresIn
        Protect-Text $tokenFile ($tokens | ConvertTo-Json -Compress)
        return [string]$answer.access_token
    }
    finally
    {
        if ($locked) { $mutex.ReleaseMutex() }
        $mutex.Dispose()
    }
}

function Get-DocumentsText([int]$Count)
{
    if ($Count -eq 1) { return '1 doklad' }
    if ($Count -ge 2 -and $Count -le 4) { return "$Count doklady" }
    return "$Count dokladov"
}

function Test-Due($Pairing, [hashtable]$State)
{
    if ($Force -or -not $State.lastRun) { return $true }
    $last = [DateTime]::Parse([string]$State.lastRun, [Globalization.CultureInfo]::InvariantCulture, [Globalization.DateTimeStyles]::RoundtripKind).ToUniversalTime()
    return ([DateTime]::UtcNow - $last).TotalMinutes -ge [int]$Pairing.EveryMinutes - 1
}

function Invoke-Pull($Config, $Pairing)
{
    $id = [string]$Pairing.SubjectId
    if (-not (Test-Due $Pairing (Read-State $id))) { return }
    $started = [DateTime]::UtcNow.ToString('o')
    try
    {
        if (-not $script:Bearer) { $script:Bearer = Get-Bearer $Config }
        $flag = @{ $true = '1'; $false = '0' }
        $url = $Config.Api.TrimEnd('/') + $Config.Prefix + '/subjects/' + [Uri]::EscapeDataString($id) + '/export?mode=' + $Pairing.Mode +
            '&issued=' + $flag[[bool]$Pairing.Issued] + '&received=' + $flag[[bool]$Pairing.Received]
        $export = Invoke-Api $url $script:Bearer $null
        $count = [int]$export.documents
        $info = 'nič nové na stiahnutie'
        if ($count -gt 0)
        {
            $file = Write-OmegaTxt $Pairing.OutDir $id ([string]$export.txt)
            $info = (Get-DocumentsText $count) + ' → ' + [IO.Path]::GetFileName($file)
        }
        Update-State $id @{ lastRun = $started; lastError = ''; lastPullInfo = $info; lastBatch = [string]$export.batch; lastDocuments = $count }
        Write-Log ($Pairing.SubjectName + ': ' + $info)
    }
    catch
    {
        Update-State $id @{ lastRun = $started; lastError = $_.Exception.Message }
        Add-Failure $Pairing $_.Exception.Message
    }
}

function Invoke-Import($Config, $Pairing)
{
    $id = [string]$Pairing.SubjectId
    if (-not (($Pairing.AutoImport -and $Pairing.OmegaFirmId) -or $Pairing.AutoImportBat)) { return }
    try
    {
        $pending = @(Get-PendingOmegaTxt $Pairing.OutDir)
        if ($pending.Count -eq 0) { return }
        $block = Get-OmegaImportBlock $Pairing.OmegaDbPath $Pairing.OmegaFirm $Pairing.SubjectName ([bool]$Config.AutoImportWhileOpen)
        $mutex = New-Object Threading.Mutex($false, 'Global\WellaZaImport')
        $locked = $false
        if (-not $block)
        {
            try { $locked = $mutex.WaitOne(0) }
            catch [Threading.AbandonedMutexException] { $locked = $true }
            if (-not $locked) { $block = 'prebieha iný import do Omegy' }
        }
        if ($block)
        {
            $mutex.Dispose()
            Update-State $id @{ lastImportInfo = 'čaká: ' + $block }
            Write-Log ($Pairing.SubjectName + ': import čaká – ' + $block)
            return
        }
        try
        {
            $done = 0
            foreach ($file in $pending)
            {
                if ($Pairing.AutoImportBat)
                {
                    $code = Invoke-Program $Pairing.AutoImportBat ('"' + [IO.Path]::GetFullPath($file) + '"') $null 600000
                    $result = @{ Ok = ($code -eq 0); Message = 'AutoImportBat skončil s kódom ' + $code }
                }
                else
                {
                    $result = Invoke-OmegaAutoImport $Config.OmegaDir $file $Pairing.OmegaFirmId $Pairing.OmegaUser ([bool]$Config.AutoImportPrepocty)
                }
                if (-not $result.Ok)
                {
                    $message = 'import ' + [IO.Path]::GetFileName($file) + ': ' + $result.Message
                    Update-State $id @{ lastError = $message }
                    Add-Failure $Pairing $message
                    break
                }
                Move-OmegaTxtProcessed $file
                $done++
                Write-Log ($Pairing.SubjectName + ': naimportované ' + [IO.Path]::GetFileName($file) + ' do firmy ' + $Pairing.OmegaFirm)
            }
            if ($done -gt 0)
            {
                $values = @{ lastImport = [DateTime]::UtcNow.ToString('o'); lastImportInfo = "naimportované súbory: $done (firma " + $Pairing.OmegaFirm + ")" }
                if (-not $FailedIds.ContainsKey($id)) { $values.lastError = '' }
                Update-State $id $values
            }
        }
        finally
        {
            $mutex.ReleaseMutex()
            $mutex.Dispose()
        }
    }
    catch
    {
        Update-State $id @{ lastError = 'import: ' + $_.Exception.Message }
        Add-Failure $Pairing ('import: ' + $_.Exception.Message)
    }
}

try
{
    [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12
    Add-Type -AssemblyName System.Security
    Import-Module ([IO.Path]::Combine($EngineDir, 'KrosOmegaTxt.psm1')) -Force
    $Config = Import-PowerShellDataFile ([IO.Path]::Combine($EngineDir, 'config.psd1'))
    $Bearer = $null
    Write-Log ('engine štart' + $(if ($Force) { ' -Force' }) + $(if ($ImportOnly) { ' -ImportOnly' }) + ', párovaní: ' + @($Config.Pairings).Count)
    if (-not $ImportOnly) { foreach ($p in $Config.Pairings) { Invoke-Pull $Config $p } }
    foreach ($p in $Config.Pairings) { Invoke-Import $Config $p }
}
catch
{
    $Failures.Add('engine: ' + $_.Exception.Message)
    Write-Log ('engine: ' + $_.Exception.Message) 'ERROR'
}
foreach ($line in $Failures) { [Console]::Error.WriteLine($line) }
if ($Failures.Count -gt 0) { exit 1 }
exit 0
