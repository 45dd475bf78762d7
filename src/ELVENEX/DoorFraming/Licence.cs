/*
 * Decides whether the add-in may run by trying, in order, a release gate, a suite licence, a
 * signed licence file stored on this computer, a subscription and, only when asked, a one-time
 * online trial; the first check that passes wins and its status text is returned. A licence file
 * is a JSON envelope holding a base64 payload and a base64 RSA signature, verified against a PEM
 * public key embedded in the assembly. The signed payload must then name the expected product and
 * this computer's device id, and be within its issue and expiry times. The offline dialog shows
 * the current status and saves a loaded file to the fixed path only after it validates.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Text.Json;
using Microsoft.Win32;
using Licensing;
using Strings;


namespace ELVENEX.DoorFraming
{
    public static class Licence
    {
        public const string Product = "ELVENEX.DOORFRAMING.REVIT2026";

        /// <summary>
        /// Read by OfflineCheck and written by the dialog's load button, so both always use this
        /// same location under the local application data folder.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    StringTable.GetString221(),
                    StringTable.GetString222(),
                    StringTable.GetString223());


        /// <summary>
        /// Recomputed on every get: a registry value is prefixed with a constant, hashed with
        /// SHA-256 and rendered as 64 lowercase hex characters. Validate compares the payload's
        /// device field against this exact text, so changing the prefix or the casing would reject
        /// every licence file already issued.
        /// </summary>
        public static string DeviceId
        {
            get
            {
                // Convert.ToString turns a missing value (null) into an empty string, which the
                // check below rejects.
                var machineGuid = Convert.ToString(
                    Registry.GetValue(StringTable.GetString224(), StringTable.GetString7(), null));

                if (string.IsNullOrWhiteSpace(machineGuid))
                    throw new InvalidOperationException(StringTable.GetString8());

                return Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(StringTable.GetString225() + machineGuid)))
                    .ToLowerInvariant();
            }
        }

        /// <summary>
        /// Never throws; any failure inside Validate, including a DeviceId error, becomes a false
        /// result with the exception's message. A missing file or folder gets its own fixed message
        /// instead.
        /// </summary>
        private static bool OfflineCheck(out string status)
        {
            try
            {
                status = Validate(File.ReadAllText(FilePath));
                return true;
            }
            catch (FileNotFoundException)
            {
                status = StringTable.GetString226();
                return false;
            }
            catch (DirectoryNotFoundException)
            {
                status = StringTable.GetString226();
                return false;
            }
            catch (Exception ex)
            {
                status = ex.Message;
                return false;
            }
        }



        public static bool Check(out string status) =>
            Check(false, out status);

        /// <summary>
        /// Order matters: a failed release gate stops everything, and a passing suite licence skips
        /// the file and subscription checks. The status reported is the one from the check that
        /// decided the result.
        /// </summary>
        internal static bool Check(bool allowSingleTrial, out string status)
        {
            if (!Release.Check(out status))
                return false;

            if (TORNERA.Shared.SuiteLicence.Check(StringTable.GetString20(), out status))
                return true;

            if (OfflineCheck(out status))
                return true;

            if (SubscriptionStore.Check(out status))
                return true;

            // Reached only through internal callers; the public overload always passes false.
            if (allowSingleTrial)
                return LicenceClient.TryCheckLicence(StringTable.GetString20(), DeviceId, out status, true);

            return SubscriptionStore.Empty(out status);
        }

        /// <summary>
        /// Reports every failure by throwing rather than returning false: malformed JSON, missing
        /// properties, bad base64, a signature mismatch or failed field checks.
        /// </summary>
        public static string Validate(string text)
        {
            using var doc = JsonDocument.Parse(text);

            var payload = doc.RootElement.GetProperty(StringTable.GetString39()).GetString();
            var payloadBytes = Convert.FromBase64String(payload);
            var signature = doc.RootElement.GetProperty(StringTable.GetString40()).GetString();
            var signatureBytes = Convert.FromBase64String(signature);

            using var rsa = RSA.Create();

            var assembly = typeof(Licence).Assembly;
            // Single throws unless exactly one embedded resource ends with the suffix.
            var keyName = assembly
                .GetManifestResourceNames()
                .Single(x => x.EndsWith(StringTable.GetString490()));

            using var key = assembly.GetManifestResourceStream(keyName);
            using var reader = new StreamReader(key);
            rsa.ImportFromPem(reader.ReadToEnd());

            // The signature covers the raw decoded payload bytes, and fields are parsed only from
            // those bytes after it verifies.
            if (!rsa.VerifyData(
                payloadBytes,
                signatureBytes,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1))
            {
                throw new InvalidOperationException(StringTable.GetString227());
            }

            using var data = JsonDocument.Parse(payloadBytes);
            var root = data.RootElement;

            var product = root.GetProperty(StringTable.GetString44()).GetString();
            if (product != StringTable.GetString228())
                throw new InvalidOperationException(StringTable.GetString229());

            var device = root.GetProperty(StringTable.GetString46()).GetString();
            if (device != DeviceId)
                throw new InvalidOperationException(StringTable.GetString230());

            var issuedAt = root.GetProperty(StringTable.GetString50()).GetDateTimeOffset();
            var expiresAt = root.GetProperty(StringTable.GetString13()).GetDateTimeOffset();

            // Allows five minutes of clock skew. For example, with issuedAt at 12:00, a clock
            // reading 11:56 passes and 11:54 throws.
            if (DateTimeOffset.UtcNow < issuedAt.AddMinutes(-5))
                throw new InvalidOperationException(StringTable.GetString231());

            // Expiry is exclusive: at exactly expiresAt the licence is already rejected.
            if (DateTimeOffset.UtcNow >= expiresAt)
                throw new InvalidOperationException(StringTable.GetString232() + expiresAt.ToString(StringTable.GetString16()));

            return StringTable.GetString233() + root.GetProperty(StringTable.GetString234()).GetString()  + StringTable.GetString235()+
                expiresAt.ToString(StringTable.GetString16()) + StringTable.GetString236();
        }


        public static void Show() =>
            SubscriptionStore.Show();

        internal static void ShowOffline()
        {
            using var form = new Form
            {
                Text = StringTable.GetString237(),
                Width = 650,
                Height = 350,
                StartPosition = FormStartPosition.CenterScreen,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false
            };

            // The boolean result is ignored; only the status text fills the label.
            OfflineCheck(out var status);

            var label = new Label { Text = status, Left = 18, Top = 18, Width = 590, Height = 75 };
            var deviceIdBox = new TextBox { Text = DeviceId, ReadOnly = true, Left = 18, Top = 125, Width = 590 };
            var copyLabel = new Label { Text = StringTable.GetString238(), Left = 18, Top = 95, Width = 590, Height = 25 };

            var copyButton = new Button { Text = StringTable.GetString70(), Left = 18, Top = 170, Width = 160 };
            copyButton.Click += (_, _) =>
                Clipboard.SetText(DeviceId);

            var loadButton = new Button { Text = StringTable.GetString239(), Left = 195, Top = 170, Width = 160 };
            loadButton.Click += (_, _) =>
            {
                using var dialog = new OpenFileDialog
                {
                    Filter = StringTable.GetString491(),
                    Title = StringTable.GetString492()
                };

                if (dialog.ShowDialog(form) != DialogResult.OK)
                    return;

                // The file is validated before it is stored, so an invalid file never overwrites
                // the saved one. On error the message box reports it and the label keeps its old
                // text.
                try
                {
                    var text = File.ReadAllText(dialog.FileName);
                    var licenceStatus = Validate(text);

                    // Needed on the first load, when the folder may not exist yet; it does nothing
                    // if the folder is already there.
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    File.WriteAllText(FilePath, text);

                    label.Text = licenceStatus;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(form, ex.Message, StringTable.GetString486());
                }
            };

            var useSubscriptionLabel = new Label
            {
                Text = StringTable.GetString240(),
                Left = 18,
                Top = 225,
                Width = 590,
                Height = 50
            };


            form.Controls.AddRange([label, copyLabel, deviceIdBox, copyButton, loadButton, useSubscriptionLabel]);
            // Blocks until the user closes the dialog; the using declaration then disposes the
            // form.
            form.ShowDialog();
        }
      
    }
}
