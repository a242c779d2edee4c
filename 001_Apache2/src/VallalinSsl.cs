/*
 * Installs a server certificate, private key and CA bundle for Apache. It copies the three files
 * into a certificates directory, writes an SSL config from an embedded template that names their
 * file names, then restarts Apache through apachectl. InstallCertificateAsync runs these steps in
 * that order, and any failure is logged and rethrown wrapped in an ApplicationException. On
 * Windows the paths become relative paths under "etc/" and the restart is skipped.
 * GetInstalledCertificatePathAsync reads the certificate path back from the written config.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Apache2
{
    public class VallalinSsl
    {
        /// <summary>
        /// These are the default Linux locations; the constructor replaces both on Windows, which
        /// is why they are readonly fields rather than constants.
        /// </summary>
        private readonly string _certificatesPath = "/etc/ssl/vallalin/";
        private readonly string _sslConfigPath = "/etc/apache2/vallalin-ssl.conf";

        private readonly log4net.ILog _log = log4net.LogManager.GetLogger(typeof(VallalinSsl));

        public VallalinSsl()
        {
            // On Windows the paths are relative to the current working directory, and both
            // directories are created up front so the later copy and write find them; the Linux
            // directories are not created here.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                _certificatesPath = "etc/ssl/vallalin";
                _sslConfigPath = "etc/apache2/vallalin-ssl.conf";
                Directory.CreateDirectory("etc/ssl/vallalin");
                Directory.CreateDirectory("etc/apache2");
            }
        }

        public async Task InstallCertificateAsync(
            string certificatePath,
            string privateKeyPath,
            string caBundlePath,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(certificatePath);
            ArgumentNullException.ThrowIfNull(privateKeyPath);
            ArgumentNullException.ThrowIfNull(caBundlePath);

            try
            {
                // Cancellation is checked only once, before any file is touched; the token is not
                // passed to the later steps, and an OperationCanceledException from here is also
                // wrapped by the catch below.
                cancellationToken.ThrowIfCancellationRequested();

                // The files are copied before the config that refers to them is written, and
                // Apache is restarted only after both steps succeed.
                CopyCertificates(certificatePath, privateKeyPath, caBundlePath);
                await UpdateSslConfigAsync(certificatePath, privateKeyPath, caBundlePath);
                RestartApache();
            }
            catch (Exception ex)
            {
                var msg = "Error occured on server certificate updating.";
                _log.Error(msg, ex);
                throw new ApplicationException(msg, ex);
            }
        }

        public async Task<string?> GetInstalledCertificatePathAsync(
            CancellationToken cancellationToken = default)
        {
            // This reads the config written by UpdateSslConfigAsync, and File.ReadAllLinesAsync
            // throws if that file does not exist yet.
            var lines = await File.ReadAllLinesAsync(_sslConfigPath, cancellationToken);

            // Only the first matching line counts, and lines are not trimmed first, so an indented
            // directive is not matched.
            var data = lines.FirstOrDefault(l => l.StartsWith("SSLCertificateFile"));

            if (data == null) return null;

            // Example: "SSLCertificateFile /etc/ssl/vallalin/a.crt" yields "/etc/ssl/vallalin/a.crt".
            var certificatePath = data.Replace("SSLCertificateFile", "").Trim();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Leading slashes are removed so that "/etc/ssl/vallalin/a.crt" becomes the
                // relative "etc/ssl/vallalin/a.crt" used on Windows.
                certificatePath = certificatePath.TrimStart('/');
            }

            return certificatePath;
        }

        private async Task UpdateSslConfigAsync(
            string certificatePath,
            string privateKeyPath,
            string caBundlePath)
        {
            _log.Info("Updating vallalin ssl config.");

            // Only bare file names go into the config; the directories come from the template
            // text.
            var certificateFile = Path.GetFileName(certificatePath);
            var privateKeyFile = Path.GetFileName(privateKeyPath);
            var caBundleFile = Path.GetFileName(caBundlePath);

            var sslConfig = await GetSslConfigAsync(
                certificateFile,
                privateKeyFile,
                caBundleFile);

            await File.WriteAllTextAsync(_sslConfigPath, sslConfig.ToString());

            _log.Info("Vallalin ssl config is updated.");
        }

        private void CopyCertificates(string certificatePath, string privateKeyPath, string caBundlePath)
        {
            _log.Info("Copying certificates.");

            var certificateFile = Path.GetFileName(certificatePath);
            var privateKeyFile = Path.GetFileName(privateKeyPath);
            var caBundleFile = Path.GetFileName(caBundlePath);

            // With overwrite set to true, earlier files of the same name are replaced, and if two
            // inputs share a file name the later copy wins.
            File.Copy(certificatePath, Path.Combine(_certificatesPath, certificateFile), true);
            File.Copy(privateKeyPath, Path.Combine(_certificatesPath, privateKeyFile), true);
            File.Copy(caBundlePath, Path.Combine(_certificatesPath, caBundleFile), true);

            _log.Info("Certificates is copied.");
        }

        private async Task<string> GetSslConfigAsync(string certificateFile, string privateKeyFile, string caBundleFile)
        {
            _log.Info($"Generating vallalin ssl config for '{certificateFile}, {privateKeyFile}, {caBundleFile}'");

            var assembly = typeof(VallalinSsl).Assembly;

            // First throws when no embedded resource name ends with "vallalin-ssl.conf".
            var resource = assembly.GetManifestResourceNames().First(r => r.EndsWith("vallalin-ssl.conf"));

            string template;
            using (var s = assembly.GetManifestResourceStream(resource)!)
            using (var sr = new StreamReader(s))
            {
                template = await sr.ReadToEndAsync();
            }

            // Replace substitutes every occurrence of each placeholder in the template.
            var content = template
                .Replace("{server-certificate-file}", certificateFile)
                .Replace("{server-private-key-file}", privateKeyFile)
                .Replace("{ca-bundle-file}", caBundleFile);

            _log.Info($"Vallalin ssl config for '{certificateFile}, {privateKeyFile}, {caBundleFile}' is generated.");

            return content;
        }

        public void RestartApache()
        {
            // On Windows the method returns at once, so no restart happens there.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            _log.Info("Restarting Apache.");

            // RunCommand throws on a non-zero exit code, and InstallCertificateAsync's catch logs
            // and wraps that exception.
            var result = RunCommand("sudo apachectl restart");

            _log.Info($"Apache is restarted with output{Environment.NewLine}{result}.");
        }

        private string RunCommand(string command)
        {
            using var process = new System.Diagnostics.Process();

            // The command is split on single spaces, so "sudo apachectl restart" gives FileName
            // "sudo" and Arguments "apachectl restart".
            var commandParts = command.Trim().Split(" ").ToList();

            if (!commandParts.Any())
            {
                throw new ApplicationException("no command to run");
            }

            process.StartInfo.FileName = commandParts.First();
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;

            commandParts.RemoveAt(0);

            if (commandParts.Any())
            {
                process.StartInfo.Arguments = string.Join(' ', commandParts);
            }

            if (!process.Start())
            {
                throw new ApplicationException("unable to run: " + command);
            }

            // Output is read before WaitForExit, so a full pipe buffer cannot stall the child
            // while the parent waits.
            var result = GetOutput(process);

            process.WaitForExit();

            if (process.ExitCode != 0)
            {
                throw new ApplicationException(
                    $"'{command}' exited with code {process.ExitCode}: {result}");
            }

            return result;
        }

        private string GetOutput(Process process)
        {
            // Standard error is read asynchronously while standard output is read synchronously,
            // so neither stream can fill up and block the process.
            var errorTask = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            var error = errorTask.Result;

            // Standard error is returned only when standard output is empty.
            if (string.IsNullOrEmpty(output))
                output = error;

            return output;
        }
    }
}
