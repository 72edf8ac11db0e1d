# Stand-in for DPAPI inside PowerShell 7 on Linux, where ProtectedData is not supported. Dot-sourced by
# stubs/powershell.exe before the script runs: it points the type names [Security.Cryptography.ProtectedData]
# and [System.Security.Cryptography.ProtectedData] at a class whose Protect/Unprotect hand the bytes to
# Mono's own ProtectedData through the helper built from stubs/dpapi.cs ($env:WELLAZA_DPAPI_HELPER), so
# what the program protected under Mono reads back here, and the other way.
class WellaZaProtectedData
{
    static [string] $Helper = $env:WELLAZA_DPAPI_HELPER

    static [byte[]] Protect([byte[]] $data, [byte[]] $entropy, $scope)
    {
        return [WellaZaProtectedData]::Run('protect', $data, $entropy)
    }

    static [byte[]] Unprotect([byte[]] $data, [byte[]] $entropy, $scope)
    {
        return [WellaZaProtectedData]::Run('unprotect', $data, $entropy)
    }

    static [byte[]] Run([string] $verb, [byte[]] $data, [byte[]] $entropy)
    {
        $arguments = @([WellaZaProtectedData]::Helper, $verb)
        if ($entropy) { $arguments += [Convert]::ToBase64String($entropy) }
        $out = [Convert]::ToBase64String($data) | & mono @arguments
        if ($LASTEXITCODE -ne 0) { throw "DPAPI stand-in: $verb failed" }
        return [Convert]::FromBase64String(($out -join ''))
    }
}

$accelerators = [psobject].Assembly.GetType('System.Management.Automation.TypeAccelerators')
foreach ($name in 'Security.Cryptography.ProtectedData', 'System.Security.Cryptography.ProtectedData')
{
    [void]$accelerators::Remove($name)
    $accelerators::Add($name, [WellaZaProtectedData])
}
