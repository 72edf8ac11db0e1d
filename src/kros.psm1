# KrosOmegaTxt: the Omega side of the WellaZa engine – Omega TXT files in an import folder, the check
# whether an import may run now, and Omega's autoimport (Intro.exe) with its verdict from AkciaOmega.log.

$script:Cp1250 = [Text.Encoding]::GetEncoding(1250)

function Write-OmegaTxt([string]$OutDir, [string]$SubjectId, [string]$Text)
{
    [void][IO.Directory]::CreateDirectory($OutDir)
    $name = 'elnoza_' + ($SubjectId -replace '[^A-Za-z0-9_-]', '_') + '_' + (Get-Date -Format 'yyyyMMdd_HHmmss') + '.txt'
    $path = [IO.Path]::Combine($OutDir, $name)
    [IO.File]::WriteAllText($path, $Text, $script:Cp1250)
    return $path
}

function Get-OmegaTxtFiles([string]$OutDir)
{
    if ([string]::IsNullOrEmpty($OutDir) -or -not [IO.Directory]::Exists($OutDir)) { return @() }
    return @([IO.Directory]::GetFiles($OutDir, 'elnoza_*.txt') |
        Where-Object { [IO.Path]::GetExtension($_) -eq '.txt' } |
        Sort-Object { [IO.File]::GetLastWriteTimeUtc($_) }, { $_ })
}

function Get-OmegaLogFile([string]$TxtPath)
{
    return [IO.Path]::ChangeExtension($TxtPath, '.LOG')
}

# Moves the TXT file and its .LOG (when there is one) into OutDir\SPRACOVANE.
function Move-OmegaTxtProcessed([string]$TxtPath)
{
    $done = [IO.Path]::Combine([IO.Path]::GetDirectoryName($TxtPath), 'SPRACOVANE')
    [void][IO.Directory]::CreateDirectory($done)
    foreach ($file in @($TxtPath, (Get-OmegaLogFile $TxtPath)))
    {
        if (-not [IO.File]::Exists($file)) { continue }
        $target = [IO.Path]::Combine($done, [IO.Path]::GetFileName($file))
        if ([IO.File]::Exists($target)) { [IO.File]::Delete($target) }
        [IO.File]::Move($file, $target)
    }
}

# Files that Omega has already imported (a .LOG beside them, e.g. imported by hand) move into SPRACOVANE;
# returns the rest, oldest first.
function Get-PendingOmegaTxt([string]$OutDir)
{
    $pending = @()
    foreach ($file in Get-OmegaTxtFiles $OutDir)
    {
        if ([IO.File]::Exists((Get-OmegaLogFile $file))) { Move-OmegaTxtProcessed $file }
        else { $pending += $file }
    }
    return $pending
}

function Test-OmegaProcess([string[]]$Names)
{
    return @(Get-Process -Name $Names -ErrorAction SilentlyContinue).Count -gt 0
}

# Why an import into the firm can't run now ($null = it can), by the rules of OmegaInstall.ImportBlockedBy.
function Get-OmegaImportBlock([string]$DbPath, [string]$FirmName, [string]$SubjectName, [bool]$ImportWhileOpen)
{
    if (Test-OmegaProcess 'Intro') { return 'prebieha iný import do Omegy' }
    if ($ImportWhileOpen) { return $null }
    if ($DbPath -and [IO.Path]::GetExtension($DbPath) -eq '.mdf') { return $null }
    if (-not $DbPath -or -not [IO.File]::Exists($DbPath))
    {
        if (-not (Test-OmegaProcess 'Omega', 'Intro')) { return $null }
        if (-not $DbPath) { return 'Omega beží (párovanie ' + $SubjectName + ' nemá uloženú databázu firmy – zatvorte Omegu, alebo párovanie pridajte znova)' }
        return 'Omega beží (databáza firmy ' + $FirmName + ' už nie je na uloženej ceste – zatvorte Omegu, alebo párovanie pridajte znova)'
    }
    if ([IO.File]::Exists([IO.Path]::ChangeExtension($DbPath, '.ldb'))) { return 'firma ' + $FirmName + ' je v Omege otvorená, import prebehne po jej zatvorení' }
    return $null
}

function Read-Appended([string]$Path, [long]$From)
{
    if (-not [IO.File]::Exists($Path)) { return '' }
    $fs = New-Object IO.FileStream($Path, [IO.FileMode]::Open, [IO.FileAccess]::Read, ([IO.FileShare]::ReadWrite -bor [IO.FileShare]::Delete))
    try
    {
        if ($fs.Length -lt $From) { $From = 0 }
        $buffer = New-Object byte[] ($fs.Length - $From)
        [void]$fs.Seek($From, [IO.SeekOrigin]::Begin)
        $read = 0
        while ($read -lt $buffer.Length)
        {
            $n = $fs.Read($buffer, $read, $buffer.Length - $read)
            if ($n -le 0) { break }
            $read += $n
        }
        return $script:Cp1250.GetString($buffer, 0, $read)
    }
    finally { $fs.Dispose() }
}

# Runs a program and waits for it; returns its exit code, or $null when it still runs after the timeout.
function Invoke-Program([string]$File, [string]$Arguments, [string]$WorkingDirectory, [int]$TimeoutMs)
{
    $psi = New-Object Diagnostics.ProcessStartInfo($File, $Arguments)
    $psi.UseShellExecute = $false
    $psi.CreateNoWindow = $true
    if ($WorkingDirectory) { $psi.WorkingDirectory = $WorkingDirectory }
    $p = [Diagnostics.Process]::Start($psi)
    try
    {
        if (-not $p.WaitForExit($TimeoutMs)) { return $null }
        return $p.ExitCode
    }
    finally { $p.Dispose() }
}

# Imports one TXT file through Omega's autoimport and judges the lines Intro.exe appends to AkciaOmega.log
# with the markers of OmegaInstall.Classify. Returns @{ Ok; Message }.
function Invoke-OmegaAutoImport([string]$OmegaDir, [string]$TxtPath, [string]$FirmId, [string]$User, [bool]$Prepocty)
{
    $tmp = [IO.Path]::Combine([IO.Path]::GetTempPath(), 'WellaZa-' + [Guid]::NewGuid().ToString('N').Substring(0, 12))
    [void][IO.Directory]::CreateDirectory($tmp)
    $cfg = [IO.Path]::Combine($tmp, 'autoimport.cfg')
    $recalc = 'NIE'
    if ($Prepocty) { $recalc = 'ÁNO' }
    [IO.File]::WriteAllText($cfg, "AKCIA = AUTOIMPORT`r`nCESTA = " + [IO.Path]::GetFullPath($TxtPath) + "`r`nFIRMA = " + $FirmId +
        "`r`nMENO = " + $User + "`r`nPREPOČTY = " + $recalc + "`r`nPREPISAT = 0`r`n", (New-Object Text.UTF8Encoding($true)))
    $log = [IO.Path]::Combine($OmegaDir, 'AkciaOmega.log')
    $from = 0
    if ([IO.File]::Exists($log)) { $from = (New-Object IO.FileInfo($log)).Length }
    $code = Invoke-Program ([IO.Path]::Combine($OmegaDir, 'Intro.exe')) ('"' + $cfg + '"') $OmegaDir 600000
    if ($null -eq $code) { return @{ Ok = $false; Message = 'Intro.exe neskončil do 10 minút' } }
    [IO.Directory]::Delete($tmp, $true)
    # Omega may write the log a moment after Intro.exe ends.
    $appended = ''
    for ($i = 0; $i -lt 12; $i++)
    {
        $appended = Read-Appended $log $from
        if ($appended -match 'Neexistujúci užívateľ|Chyba v súbore|Import bol úspešne ukončený') { break }
        Start-Sleep -Milliseconds 250
    }
    if ($appended -match 'Neexistujúci užívateľ') { return @{ Ok = $false; Message = 'používateľ ' + $User + ' v Omege neexistuje' } }
    if ($appended -match 'Import bol úspešne ukončený') { return @{ Ok = $true; Message = '' } }
    $lines = @($appended -split "`r?`n" | ForEach-Object { $_.Trim() } | Where-Object { $_ })
    for ($i = 0; $i -lt $lines.Count; $i++)
    {
        if ($lines[$i] -match 'Chyba v súbore')
        {
            $detail = $lines[$i]
            if ($i + 1 -lt $lines.Count) { $detail = $lines[$i + 1] }
            return @{ Ok = $false; Message = 'Omega odmietla súbor: ' + $detail }
        }
    }
    if ($lines.Count -eq 0) { return @{ Ok = $false; Message = 'Omega nezapísala výsledok do AkciaOmega.log (Intro.exe skončil s kódom ' + $code + ')' } }
    return @{ Ok = $false; Message = 'import sa nepodaril: ' + $lines[$lines.Count - 1] }
}

Export-ModuleMember -Function Write-OmegaTxt, Move-OmegaTxtProcessed, Get-PendingOmegaTxt, Get-OmegaImportBlock, Invoke-Program, Invoke-OmegaAutoImport
