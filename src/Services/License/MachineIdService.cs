/*
 * Supplies a stable per-user device id that LicenseService sends with every license request. The
 * id is kept in two copies: machine.json in AppData and a string value in the current user's
 * registry. GetMachineId trusts the file first and mirrors it into the registry. If only the
 * registry copy survives, it restores the file from it. A new GUID is created only when neither
 * copy exists and no license.json is present. If a license file exists but both copies are gone,
 * it logs and throws rather than invent an id the server would not recognise.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Solraro.App.Services.License;

public class MachineIdService
{
    private const string MachineFileName = "machine.json";
    private const string MachineTempFileName = "machine.json.tmp";
    private const string LicenseFileName = "license.json";
    private const string LicenseFolderName = "Solraro";
    private const string RegistrySubKey = @"Software\Solraro";
    private const string RegistryValueName = "MachineId";

    public string GetMachineId()
    {
        var filePath = GetMachineFilePath();

        // 0) File: autorità esistente
        var fromFile = TryReadMachineFile(filePath);
        if (!string.IsNullOrWhiteSpace(fromFile))
        {
            // The registry copy is best effort; failures are ignored and the file stays the
            // authority.
            EnsureRegistryValue(fromFile);
            return fromFile;
        }

        // 1) Registro: recupera (copia) se presente
        var fromRegistry = TryReadRegistry();
        if (!string.IsNullOrWhiteSpace(fromRegistry))
        {
            // Unlike the registry write, this file write can throw to the caller.
            WriteMachineFileAtomic(filePath, fromRegistry);
            return fromRegistry;
        }

        // 2) File assente e registro assente
        if (LicenseFileExists())
        {
            // In licenza ma ID perso completamente: evitare nuovo device id silenzioso
            var error = "MachineId non recuperabile: license.json è presente (macchina già attivata) ma mancano sia machine.json sia HKCU\\Software\\Solraro\\MachineId. Generare un nuovo GUID scollegherebbe la licenza dal server: operazione interrotta.";
            LicenseLogger.Log($"machine_id_recovery_failed: {error}");
            throw new InvalidOperationException(error);
        }

        // Primo avvio: nessun ID
        var machineId = Guid.NewGuid().ToString("N");
        WriteMachineFileAtomic(filePath, machineId);
        EnsureRegistryValue(machineId);
        return machineId;
    }

    private static string? TryReadMachineFile(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            var payload = JsonSerializer.Deserialize<MachinePayload>(json);
            // A blank id counts as absent, so lookup continues with the registry.
            return string.IsNullOrWhiteSpace(payload?.MachineId) ? null : payload.MachineId;
        }
        catch
        {
            return null;
        }
    }

    private static string? TryReadRegistry()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            // A value stored with a non-string type reads as null here and is treated as absent.
            var value = key?.GetValue(RegistryValueName) as string;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }

    private static void EnsureRegistryValue(string machineId)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistrySubKey);
            var existing = key?.GetValue(RegistryValueName) as string;
            // Writes only when the value differs, so an unchanged id causes no registry write.
            if (!string.Equals(existing, machineId, StringComparison.Ordinal))
            {
                key?.SetValue(RegistryValueName, machineId, Microsoft.Win32.RegistryValueKind.String);
            }
        }
        catch
        {
        }
    }

    private static void WriteMachineFileAtomic(string path, string machineId)
    {
        var folder = GetLicenseFolderPath();
        Directory.CreateDirectory(folder);

        var tempPath = Path.Combine(folder, MachineTempFileName);
        var payload = new MachinePayload { MachineId = machineId };
        var json = JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true });
        // Writing to a temporary file first and then replacing or moving it avoids leaving a
        // half-written machine.json; any leftover temp file is overwritten.
        File.WriteAllText(tempPath, json);

        if (File.Exists(path))
        {
            // Sostituzione atomica su percorso finale (stesso volume AppData)
            File.Replace(tempPath, path, null);
        }
        else
        {
            File.Move(tempPath, path);
        }
    }

    /// <summary>
    /// Uses the same folder and file name as LicenseService, so an existing key marks the machine
    /// as already activated.
    /// </summary>
    private static bool LicenseFileExists()
    {
        var path = Path.Combine(GetLicenseFolderPath(), LicenseFileName);
        return File.Exists(path);
    }

    private static string GetLicenseFolderPath()
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, LicenseFolderName);
    }

    private static string GetMachineFilePath()
    {
        return Path.Combine(GetLicenseFolderPath(), MachineFileName);
    }

    private sealed class MachinePayload
    {
        public string? MachineId { get; set; }
    }
}
