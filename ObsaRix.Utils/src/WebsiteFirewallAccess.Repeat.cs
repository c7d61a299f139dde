/*
 * Checks for and creates an inbound Windows Firewall rule that lets local-subnet devices reach a
 * website over TCP on a given port. Both public methods first validate the port. Each then builds
 * a PowerShell script with the port and the shared constants embedded, and runs it through
 * RunPowerShellAsync, which turns the process outcome into an exit code. CheckAsync runs without
 * elevation and reads rules through the firewall COM policy. EnsureAsync runs elevated: it deletes
 * rules under the fixed name and a port-specific legacy name, creates one new rule and reads it
 * back to verify it. Both scripts accept only a rule that is enabled, inbound, allow and TCP on
 * the port, limited to LocalSubnet sources, blocks edge traversal and covers exactly the Private
 * and Public profiles.
 */
using System;
using System.Threading.Tasks;

namespace ObsaRix.Utils;

public enum WebsiteFirewallRuleState
{
    Ready,
    Missing,
    CheckFailed
}

public enum WebsiteFirewallApplyState
{
    Success,
    PermissionDenied,
    Failed
}

public static class WebsiteFirewallAccess
{
    private const string FirewallRuleName = "CalteTra";
    /// <summary>
    /// Profile bits are Domain 1, Private 2 and Public 4, as the apply script maps them; masking
    /// with 0x7 drops any other bits before the comparison.
    /// </summary>
    private const int WindowsFirewallProfileMask = 0x7;
    /// <summary>
    /// Private (2) plus Public (4) gives 6; a rule that also covers Domain gives 7 and fails both
    /// scripts.
    /// </summary>
    private const int RequiredFirewallProfileMask = 0x6;
    /// <summary>
    /// The check script exits with this code when no rule matches; exit 2 from either script means
    /// the script threw.
    /// </summary>
    private const int FirewallRuleMissingExitCode = 3;

    /// <summary>
    /// Exit 0 gives Ready and exit 3 gives Missing; anything else, including -1 when the process
    /// could not start, gives CheckFailed.
    /// </summary>
    public static async Task<WebsiteFirewallRuleState> CheckAsync(int port)
    {
        ValidatePort(port);
        var result = await RunPowerShellAsync(BuildCheckScript(port), elevate: false);
        return result.ExitCode switch
        {
            0 => WebsiteFirewallRuleState.Ready,
            FirewallRuleMissingExitCode => WebsiteFirewallRuleState.Missing,
            _ => WebsiteFirewallRuleState.CheckFailed
        };
    }

    public static async Task<WebsiteFirewallApplyState> EnsureAsync(int port)
    {
        ValidatePort(port);
        var result = await RunPowerShellAsync(BuildApplyScript(port), elevate: true);
        // Checked before the exit code, because a declined or failed elevated launch also carries
        // exit code -1.
        if (result.PermissionDenied)
        {
            return WebsiteFirewallApplyState.PermissionDenied;
        }

        return result.ExitCode == 0
            ? WebsiteFirewallApplyState.Success
            : WebsiteFirewallApplyState.Failed;
    }

    /// <summary>
    /// Throws before any process starts, so an invalid port never reaches a script.
    /// </summary>
    private static void ValidatePort(int port)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), port, "网站端口必须位于1至65535之间。");
        }
    }

    /// <summary>
    /// Scans every rule through the HNetCfg.FwPolicy2 COM object, where Direction 1, Action 1 and
    /// Protocol 6 mean inbound, allow and TCP. LocalPorts is compared as a comma-split list, so a
    /// rule listing "80, 443" matches port 443. An empty remote-address list is rejected.
    /// </summary>
    private static string BuildCheckScript(int port) =>
        $@"try {{
    $policy = New-Object -ComObject HNetCfg.FwPolicy2

    foreach ($rule in $policy.Rules) {{
        if ([string]$rule.Name -ne '{FirewallRuleName}' -or
            -not $rule.Enabled -or
            [int]$rule.Direction -ne 1 -or
            [int]$rule.Action -ne 1 -or
            [int]$rule.Protocol -ne 6) {{
            continue
        }}

        $localPorts = @(([string]$rule.LocalPorts -split ',') | ForEach-Object {{ $_.Trim() }})
        if ($localPorts -notcontains '{port}') {{ continue }}

        $remoteAddresses = @(([string]$rule.RemoteAddresses -split ',') |
            ForEach-Object {{ $_.Trim() }} |
            Where-Object {{ $_ }})
        $unsupportedAddresses = @($remoteAddresses |
            Where-Object {{ $_ -notin @('LocalSubnet', 'LocalSubnet4', 'LocalSubnet6') }})
        if ($remoteAddresses.Count -eq 0 -or $unsupportedAddresses.Count -gt 0) {{ continue }}
        if ([bool]$rule.EdgeTraversal) {{ continue }}
        $profileMask = ([int]$rule.Profiles) -band {WindowsFirewallProfileMask}
        if ($profileMask -ne {RequiredFirewallProfileMask}) {{ continue }}

        # 【防火墙专用公用规则】1.0 只接受固定名称、Private+Public、LocalSubnet和禁用边缘遍历的规则。
        exit 0
    }}

    exit {FirewallRuleMissingExitCode}
}}
catch {{
    exit 2
}}";

    /// <summary>
    /// Old rules are removed first, so repeated runs leave a single rule. The new rule is read back
    /// through the NetSecurity cmdlets, and the script exits 0 only if every field matches,
    /// otherwise 4.
    /// </summary>
    private static string BuildApplyScript(int port)
    {
        var ruleName = FirewallRuleName;
        // The port is part of the name, so only the legacy rule for this same port is removed.
        var legacyRuleName = $"易等 NAS 网站（TCP {port}）";

        return $@"$ErrorActionPreference = 'Stop'
try {{
    $ruleName = '{ruleName}'
    $legacyRuleName = '{legacyRuleName}'

    Get-NetFirewallRule -DisplayName $ruleName -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
    Get-NetFirewallRule -DisplayName $legacyRuleName -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue
    # 【防火墙专用公用规则】2.0 固定创建CalteTra规则，同时覆盖Private和Public，来源仍限制为LocalSubnet。
    New-NetFirewallRule -DisplayName $ruleName `
        -Description '允许专用和公用网络中的本地子网设备访问易等 NAS 网站' `
        -Direction Inbound `
        -Action Allow `
        -Enabled True `
        -Profile Private,Public `
        -Protocol TCP `
        -LocalPort {port} `
        -RemoteAddress LocalSubnet `
        -EdgeTraversalPolicy Block | Out-Null

    $rule = Get-NetFirewallRule -DisplayName $ruleName -ErrorAction Stop
    $portFilter = $rule | Get-NetFirewallPortFilter -ErrorAction Stop
    $addressFilter = $rule | Get-NetFirewallAddressFilter -ErrorAction Stop
    $profileText = $rule.Profile.ToString()
    $profileValue = 0
    if ($profileText -eq 'Any') {{ $profileValue = {WindowsFirewallProfileMask} }}
    else {{
        try {{ $profileValue = [int]$rule.Profile }} catch {{ }}
        if ($profileText -match 'Domain') {{ $profileValue = $profileValue -bor 1 }}
        if ($profileText -match 'Private') {{ $profileValue = $profileValue -bor 2 }}
        if ($profileText -match 'Public') {{ $profileValue = $profileValue -bor 4 }}
    }}
    $remoteAddresses = @(([string]($addressFilter.RemoteAddress -join ',') -split ',') |
        ForEach-Object {{ $_.Trim() }} |
        Where-Object {{ $_ }})
    $unsupportedAddresses = @($remoteAddresses |
        Where-Object {{ $_ -notin @('LocalSubnet', 'LocalSubnet4', 'LocalSubnet6') }})

    if ($rule.Enabled.ToString() -eq 'True' -and
        $rule.Direction.ToString() -eq 'Inbound' -and
        $rule.Action.ToString() -eq 'Allow' -and
        $portFilter.Protocol.ToString() -eq 'TCP' -and
        $portFilter.LocalPort.ToString() -eq '{port}' -and
        $remoteAddresses.Count -gt 0 -and
        $unsupportedAddresses.Count -eq 0 -and
        $rule.EdgeTraversalPolicy.ToString() -eq 'Block' -and
        $profileValue -eq {RequiredFirewallProfileMask}) {{
        exit 0
    }}
    exit 4
}}
catch {{
    exit 2
}}";
    }

    private static async Task<(int ExitCode, bool PermissionDenied)> RunPowerShellAsync(string script, bool elevate)
    {
        // -EncodedCommand takes Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // multi-line script needs no quoting.
        var encodedScript = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        // The runas verb takes effect only with UseShellExecute enabled, so the elevated path goes
        // through the shell and the check path starts the process directly.
        var startInfo = new System.Diagnostics.ProcessStartInfo
        {
            FileName = "powershell.exe",
            UseShellExecute = elevate,
            CreateNoWindow = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            Verb = elevate ? "runas" : string.Empty
        };

        startInfo.ArgumentList.Add("-NoLogo");
        startInfo.ArgumentList.Add("-NoProfile");
        startInfo.ArgumentList.Add("-NonInteractive");
        startInfo.ArgumentList.Add("-ExecutionPolicy");
        startInfo.ArgumentList.Add("Bypass");
        startInfo.ArgumentList.Add("-EncodedCommand");
        startInfo.ArgumentList.Add(encodedScript);

        try
        {
            using var process = System.Diagnostics.Process.Start(startInfo);
            // Process.Start can return null without throwing, and that case is treated as a failed
            // run.
            if (process is null)
            {
                return (-1, false);
            }

            await process.WaitForExitAsync();
            return (process.ExitCode, false);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is raised when the elevation prompt is cancelled, so it is
            // reported as PermissionDenied.
            return (-1, true);
        }
        catch
        {
            // Any other start failure yields -1; for elevated runs it also counts as permission
            // denied, and for checks it becomes CheckFailed.
            return (-1, elevate);
        }
    }
}
