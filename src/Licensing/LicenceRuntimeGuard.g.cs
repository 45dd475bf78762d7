namespace Licensing;

using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

internal static class LicenceClient
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(10) };

    internal static string ComputeMachineHash(string input)
    {
        using RegistryKey? key = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(Strings.StringTable.GetString6());
        if (key?.GetValue(Strings.StringTable.GetString7()) is not string secret || string.IsNullOrWhiteSpace(secret))
        {
            throw new InvalidOperationException(Strings.StringTable.GetString8());
        }
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(
            Strings.StringTable.GetString9() + input + Strings.StringTable.GetString10() + secret));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    internal static JsonElement RequestLicence(string action, string product, string fingerprint)
    {
        using StringContent content = new(
            JsonSerializer.Serialize(new
            {
                action = action,
                product = product,
                fingerprint = fingerprint,
            }),
            Encoding.UTF8,
            Strings.StringTable.GetString11());
        using HttpResponseMessage response = Client.PostAsync(
                Strings.StringTable.GetString12(), content)
            .GetAwaiter()
            .GetResult();
        response.EnsureSuccessStatusCode();
        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        using JsonDocument document = JsonDocument.Parse(body);
        return document.RootElement.Clone();
    }

    internal static bool IsLicenceValid(JsonElement licence, DateTimeOffset now, out string message)
    {
        DateTimeOffset expiry = DateTimeOffset.FromUnixTimeSeconds(
            licence.GetProperty(Strings.StringTable.GetString13()).GetInt64());
        if (!licence.GetProperty(Strings.StringTable.GetString14()).GetBoolean() || expiry <= now)
        {
            message = Strings.StringTable.GetString18();
            return false;
        }
        message = Strings.StringTable.GetString15() +
            expiry.ToString(Strings.StringTable.GetString16()) + Strings.StringTable.GetString17();
        return true;
    }

    internal static bool TryCheckLicence(string product, string fingerprint, out string message, bool interactive = false)
    {
        try
        {
            JsonElement licence = RequestLicence(Strings.StringTable.GetString19(), product, fingerprint);
            if (IsLicenceValid(licence, DateTimeOffset.UtcNow, out message))
            {
                return true;
            }
            if (!interactive || licence.GetProperty(Strings.StringTable.GetString13()).GetInt64() != 0)
            {
                return false;
            }
            string productName = product == Strings.StringTable.GetString20() ? Strings.StringTable.GetString26()
                : product == Strings.StringTable.GetString21() ? Strings.StringTable.GetString25()
                : product == Strings.StringTable.GetString22() ? Strings.StringTable.GetString24() : Strings.StringTable.GetString23();
            System.Windows.Forms.DialogResult result =
                System.Windows.Forms.MessageBox.Show(Strings.StringTable.GetString27() + productName + Strings.StringTable.GetString28(),
                    Strings.StringTable.GetString29(),
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Information,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);
            if (result != System.Windows.Forms.DialogResult.Yes)
            {
                message = Strings.StringTable.GetString30();
                return false;
            }
            return IsLicenceValid(RequestLicence(Strings.StringTable.GetString31(), product,
                fingerprint), DateTimeOffset.UtcNow, out message);
        }
        catch (Exception)
        {
            message = Strings.StringTable.GetString32();
            return false;
        }
    }
}
