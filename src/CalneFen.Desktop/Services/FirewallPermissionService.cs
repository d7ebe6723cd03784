/*
 * Checks for and adds an inbound allow rule for this executable on the private firewall profile by
 * running netsh. HasPrivateLanPermission only reads and never prompts. RequestPrivateLanPermission
 * starts netsh elevated, so Windows shows its consent prompt, and it reports refusal or failure as
 * exceptions.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace CalneFen.Desktop.Services;

/// <summary>
/// The Windows firewall rule that lets phones on the private network reach this program (phone transfer).
/// Adding it needs administrator consent; Windows asks for it.
/// </summary>
public static class FirewallPermissionService
{
    private const string RuleName = "DokumentenPilot Handy-Übertragung";

    public static bool HasPrivateLanPermission()
    {
        try
        {
            using var netsh = Process.Start(new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{RuleName}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            if (netsh is null) return false;
            // The output is read to the end before waiting, so a full pipe cannot keep netsh from
            // exiting.
            var output = netsh.StandardOutput.ReadToEnd();
            netsh.WaitForExit();
            // Both checks are needed: netsh exits non-zero when no rule matches, and the name in
            // the output confirms that the rule found is this one.
            return netsh.ExitCode == 0 && output.Contains(RuleName, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // If netsh cannot be started, the permission counts as missing instead of failing the
            // caller.
            return false;
        }
    }

    public static void RequestPrivateLanPermission()
    {
        var program = Environment.ProcessPath ?? throw new InvalidOperationException("Der Programmpfad ist unbekannt.");
        // The rule is bound to the running executable's path, so it covers only this program.
        var arguments = $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow program=\"{program}\" enable=yes profile=private";
        try
        {
            using var netsh = Process.Start(new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden
            }) ?? throw new InvalidOperationException("Die Windows-Firewall konnte nicht aufgerufen werden.");
            netsh.WaitForExit();
            if (netsh.ExitCode != 0) throw new InvalidOperationException($"Die Windows-Firewall hat die Freigabe abgelehnt (Code {netsh.ExitCode}).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new OperationCanceledException("Die Administratorfreigabe für die Windows-Firewall wurde abgelehnt.");
        }
    }
}
