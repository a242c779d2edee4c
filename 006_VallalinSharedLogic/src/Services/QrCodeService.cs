/*
 * Builds printable QR code labels for hosts and resolves a scanned QR code back to host ids, with
 * OBAC permission checks both ways. For generation, the requested size is checked against a
 * format-specific limit, hosts are loaded and checked, and each host becomes one PNG image. That
 * image puts a QR code encoding the host's serial number or MAC side by side with a text block of
 * model name, serial and host name. The images are then packed into a single PDF or into a zip of
 * PNG files. For lookup, the QR text is parsed into a kind and value that select a host search,
 * and the caller must hold operator or admin permission on every host found.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.User;
using Vallalin.Common.Enums;
using Vallalin.Common.Exceptions;
using Vallalin.Common.Obac;
using Vallalin.Common.Utils;
using Vallalin.Common.Utils.QRCode;
using Vallalin.SharedLogic.Permissions;
using Selrelio.OBAC.Core.Config;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Vallalin.Dal.Comparers;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Services
{
    public class QrCodeService
    {
        //https://codereview.stackexchange.com/questions/3035/what-are-good-dimensions-for-printing-qr-codes/3037#3037
        private const int QR_CODE_SIZE_LIMIT_IN_MM = 150;
        /// <summary>
        /// The PDF size is in millimetres (limit 150) and the PNG size is in pixels (limit 600); a
        /// value equal to the limit is accepted.
        /// </summary>
        private const int QR_CODE_SIZE_LIMIT_IN_PX = 600;

        private readonly HostService _hostService;
        private readonly IObacConfiguration _obacConfiguration;


        /// <summary>
        /// Joins key and value with the separator constant that QrCodeDataParser defines, so
        /// generated QR text uses the same key/value layout that GetHostIdsByQrCode parses.
        /// </summary>
        private static string GetQrCodeText(string key, string value) => key + QrCodeDataParser.KeyValueSeparator + value;

        public QrCodeService(HostService hostService, IObacConfiguration obacConfiguration)
        {
            _hostService = hostService;
            _obacConfiguration = obacConfiguration;
        }

        /// <summary>
        /// Метод для генерации QR кодов
        /// </summary>
        /// <param name="hostIds">Id хостов</param>
        /// <param name="fileFormat">формат файла</param>
        /// <param name="size">Размер QR кода</param>
        /// <param name="dpi">Разрешение</param>
        /// <param name="user">Пользователь</param>
        /// <returns></returns>
        public async Task<VallalinFile> GetQrCodeFile(int[] hostIds, QrCodeFileFormat fileFormat, int size, int dpi, UserModel user)
        {
            VallalinFile file = null!;

            // The unit of size depends on format, so each format is compared with its own limit;
            // for example, 200 fails for PDF (over 150 mm) but passes for PNG.
            if (fileFormat == QrCodeFileFormat.Pdf && size > QR_CODE_SIZE_LIMIT_IN_MM)
            {
                throw new VallalinBadRequestException($"Размер QR кодов не может быть больше чем {QR_CODE_SIZE_LIMIT_IN_MM} мм");
            }
            else if (fileFormat == QrCodeFileFormat.Png && size > QR_CODE_SIZE_LIMIT_IN_PX)
            {
                throw new VallalinBadRequestException($"Размер QR кодов не может быть больше чем {QR_CODE_SIZE_LIMIT_IN_PX} px");
            }


            // Throws on the first id that is missing or not permitted, so no file is produced for
            // a partly valid selection.
            var hosts = await GetHosts(hostIds, user).ConfigureAwait(false);
            var hostAndQrCodes = GenerateQrCodes(hosts, fileFormat, size, dpi);

            switch (fileFormat)
            {
                case QrCodeFileFormat.Pdf:
                    // The PDF receives only the image bytes, so host identity is not carried into
                    // it.
                    file = CreatePdfFile(hostAndQrCodes.Select(x => x.Value).ToList());
                    break;
                case QrCodeFileFormat.Png:
                    // The zip keeps the host, using its id as each PNG file name.
                    file = await CreateZipWithPngFiles(hostAndQrCodes).ConfigureAwait(false);
                    break;
            }

            return file;
        }

        public async Task<IEnumerable<int>> GetHostIdsByQrCode(string qrCode, UserModel user)
        {
            var data = QrCodeDataParser.Parse(qrCode);
            var hosts = new List<HostEntity>();

            // Each supported kind selects one host search; any other kind throws
            // NotSupportedException.
            switch (data.Kind)
            {
                case QrCodeKind.SerialNumber:
                    var hostsBySerNum = await _hostService.GetBySerialNum(data.Value);
                    hosts.AddRange(hostsBySerNum);
                    break;
                case QrCodeKind.Mac:
                    var hostsByMac = await _hostService.GetByMac(data.Value);
                    hosts.AddRange(hostsByMac);
                    break;
                case QrCodeKind.Mac2:
                    var hostsByMac2 = await _hostService.GetByMac2(data.Value);
                    hosts.AddRange(hostsByMac2);
                    break;
                default:
                    throw new NotSupportedException($"Not supported Qr code key: {data.Kind:G}");
            }

            // All-or-nothing: operator permission is tried first and admin only when it fails, and
            // one host lacking both rejects the whole call.
            foreach (var host in hosts)
            {
                var hasPermissions = await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService,
                        ObacPermissions.PermissionDeviceOperator)
                    .ConfigureAwait(false);

                if (!hasPermissions)
                    hasPermissions = await _obacConfiguration.HasPermissionOnHost(user.Id, host,
                            _hostService,
                            ObacPermissions.PermissionDeviceAdmin)
                        .ConfigureAwait(false);


                if (!hasPermissions)
                {
                    throw new VallalinPermissionException("Permission denied on host");
                }
            }

            // If the search matched no hosts, the loop does nothing and an empty list is returned
            // rather than an error.
            return hosts.Select(x => x.Id).ToList();
        }

        private async Task<List<HostEntity>> GetHosts(int[] hostIds, UserModel user)
        {
            var hosts = new List<HostEntity>();

            foreach (var hostId in hostIds)
            {
                var host = await _hostService.GetHostById(hostId).ConfigureAwait(false);

                // An id with no host throws a not-found error; an id with a host but no permission
                // throws a permission error.
                if (host != null)
                {
                    var hasPermissions = await _obacConfiguration.HasPermissionOnHost(user.Id, host, _hostService,
                            ObacPermissions.PermissionDeviceOperator)
                        .ConfigureAwait(false);

                    if (!hasPermissions)
                        hasPermissions = await _obacConfiguration.HasPermissionOnHost(user.Id, host,
                                _hostService,
                                ObacPermissions.PermissionDeviceAdmin)
                            .ConfigureAwait(false);

                    if (hasPermissions)
                    {
                        hosts.Add(host);
                    }
                    else
                    {
                        throw new VallalinPermissionException("Permission denied on host");
                    }
                }
                else
                {
                    throw new VallalinNotFoundException($"Host with id {hostId} not found");
                }
            }

            return hosts;
        }

        private static Dictionary<HostEntity, byte[]> GenerateQrCodes(List<HostEntity> hosts, QrCodeFileFormat fileFormat, int size, int dpi)
        {
            // Keyed through HostEntityComparer, so Add throws ArgumentException if two hosts in
            // the list compare equal.
            var result = new Dictionary<HostEntity, byte[]>(new HostEntityComparer());

            //Конвертируем размер для pdf файла
            AdjustSize(ref size, fileFormat, dpi);

            // For example, 50 mm at 300 dpi becomes round(15000 / 25.4) = 591 px, then the text
            // width is min(2362 − 591, 591) = 591 px.
            var textImageWidth = GetTextImageWidth(size, dpi);

            var hostAndText = GenerateTextAndCalculateFontSize(hosts, size, textImageWidth, out var fontSize);

            foreach (var host in hosts)
            {
                // Picks the serial number, MAC or MAC2 payload for this host, or throws if it has
                // none.
                var qrData = CreateStringDataForQrCode(host);
                using var qrImage = QrCodeGenerator.PngFromStringData(qrData);
                // The QR image is scaled to size, which is pixels by this point in both formats.
                using var resizedQrImage = SkiaImageUtils.Resize(qrImage, size);

                var text = hostAndText[host];
                using var fileFont = SkiaImageUtils.GetDefaultFont();
                {
                    // Text is drawn black on white into a block textImageWidth wide and size high,
                    // with the font size fitted to this host's text.
                    using var textImage = SkiaImageUtils.DrawTextWithDynamicFontSize(text, fileFont, SKColors.Black, SKColors.White, textImageWidth, size);

                    // Places the QR image and the text block side by side, QR first, and stores
                    // the result as PNG bytes under the host.
                    using var mergedImage = SkiaImageUtils.MergeImagesHorizontally(resizedQrImage, textImage);
                    result.Add(host, SkiaImageUtils.ToPngByteArray(mergedImage));
                }
            }

            return result;
        }

        /// <summary>
        /// В данном методе попутно генерируется текст на тау основе свойств хоста, расчитывается минимальный размер шрифта для хоста 
        /// и возвращается генерируются строки и возвращается словарь с результатами
        /// </summary>
        /// <param name="hosts">список хостов</param>
        /// <param name="textImageWidth">ширина в пикселях</param>
        /// <param name="fontSize">минимальный размер шрифта</param>
        /// <returns></returns>
        private static Dictionary<HostEntity, string> GenerateTextAndCalculateFontSize(List<HostEntity> hosts, int size, int textImageWidth, out float fontSize)
        {
            // fontSize starts at float.MaxValue so the first host's fitted size replaces it; it
            // ends as the smallest fitted size across hosts, or stays float.MaxValue when the list
            // is empty.
            var result = new Dictionary<HostEntity, string>(new HostEntityComparer());

            fontSize = float.MaxValue;

            foreach (var host in hosts)
            {
                using var testFont = SkiaImageUtils.GetDefaultFont();
                var text = CreateTextForQrCode(host);
                // AdjustFont returns a separate font sized for this text in textImageWidth by
                // size; it is disposed once its Size has been read.
                using (var f = SkiaImageUtils.AdjustFont(testFont, text, textImageWidth, size))
                {
                    if (f.Size < fontSize)
                    {
                        fontSize = f.Size;
                    }
                }
                
                result.Add(host, text);
            }

            return result;
        }

        private static string CreateStringDataForQrCode(HostEntity host)
        {
            string stringData;

            // Priority is serial number, then MAC, then MAC2; an empty string counts as absent, so
            // a host with serial "" and a MAC gets the MAC key.
            if (!string.IsNullOrEmpty(host.SerialNumber))
            {
                stringData = GetQrCodeText(QrCodeDataParser.SerialNumKey, host.SerialNumber);
            }
            else if (!string.IsNullOrEmpty(host.Mac))
            {
                stringData = GetQrCodeText(QrCodeDataParser.MacKey, host.Mac);
            }
            else if (!string.IsNullOrEmpty(host.Mac2))
            {
                stringData = GetQrCodeText(QrCodeDataParser.Mac2Key, host.Mac2);
            }
            else
            {
                throw new VallalinBadRequestException("Can not generate QR code - Serial Number, Mac and Mac2 are not available");
            }

            return stringData;
        }

        /// <summary>
        /// The file name and content type are fixed; page layout of the QR images is left to
        /// PdfGenerator.
        /// </summary>
        private VallalinFile CreatePdfFile(List<byte[]> qrCodes)
        {
            const string contentType = "application/pdf";
            const string fileName = "СМД QR codes.pdf";

            var pdfBytes = PdfGenerator.GenerateWithQrCode(qrCodes);

            return new VallalinFile(fileName, pdfBytes, contentType);
        }

        /// <summary>
        /// Создание .zip архива с .png файлами
        /// </summary>
        /// <param name="hostAndQrCodes">Словарь, в котором будет хост и qr код</param>
        /// <returns></returns>
        private async Task<VallalinFile> CreateZipWithPngFiles(Dictionary<HostEntity, byte[]> hostAndQrCodes)
        {
            // A fresh GUID names the temporary folder (relative to the working directory), so
            // concurrent requests do not write into the same folder.
            var directoryName = Guid.NewGuid().ToString();
            var zipFileName = "СМД QR codes.zip";
            var zipFileFullName = directoryName + "_" + zipFileName;
            
            try
            {
                //создаем директорию на локальном диске
                Directory.CreateDirectory(directoryName);

                //сохраняем png файлы как поток байтов
                foreach (var hostAndQrCode in hostAndQrCodes)
                {
                    // Each PNG is named by host id, for example 42.png.
                    await File.WriteAllBytesAsync(Path.Combine(directoryName, $"{hostAndQrCode.Key.Id}.png"),
                            hostAndQrCode.Value)
                        .ConfigureAwait(false);
                }

                //архивируем директорию, куда сохранили png файлы
                ZipFile.CreateFromDirectory(directoryName, zipFileFullName);
                var fileName = zipFileName;
                // The zip is read fully into memory before the finally block deletes it from disk.
                var content = await File.ReadAllBytesAsync(zipFileFullName);

                return new VallalinFile(fileName, content, "application/zip");
            }
            finally
            {
                // Runs on success and on failure, removing the PNG folder with its contents and
                // the zip; File.Delete does not throw when the zip was never created.
                if (Directory.Exists(directoryName))
                {
                    Directory.Delete(directoryName, true);
                }

                File.Delete(zipFileFullName);
            }
        }

        /// <summary>
        /// Blank-or-whitespace values are skipped here, unlike the empty check used for the QR
        /// payload. For example, model "M1", serial "123" and no host name give "M1", a blank line,
        /// then "SN:123".
        /// </summary>
        private static string CreateTextForQrCode(HostEntity host)
        {
            var sb = new StringBuilder();

            sb.Append(host.Model.Name);

            if (!string.IsNullOrWhiteSpace(host.SerialNumber))
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.Append($"SN:{host.SerialNumber}");
            }

            if (!string.IsNullOrWhiteSpace(host.Name))
            {
                sb.AppendLine();
                sb.AppendLine();
                sb.Append(host.Name);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Метод для переконвертации размера из миллиметров в пиксели
        /// </summary>
        /// <param name="size">Размер в миллиметрах</param>
        /// <param name="fileFormat"></param>
        /// <param name="dpi">Количество точек на дюйм</param>
        /// <returns></returns>
        private static void AdjustSize(ref int size, QrCodeFileFormat fileFormat, int dpi)
        {
            // PDF sizes arrive in millimetres and become pixels; for example, 50 mm at 300 dpi
            // gives round(15000 / 25.4) = 591. PNG sizes are already pixels and stay unchanged.
            if (fileFormat == QrCodeFileFormat.Pdf)
            {
                //https://en.wikipedia.org/wiki/Dots_per_inch
                //формула:
                size = (int)Math.Round((dpi * size / 25.4));
                //25.4 — коэффициент перевода дюймов в мм (1 дюйм = 25.4 мм)
            }
        }

        /// <summary>
        /// Метод для переконвертации размера из пикселей в мм
        /// </summary>
        /// <param name="pixels">размер в пикселях</param>
        /// <param name="dpi">Количество точек на дюйм</param>
        /// <returns></returns>
        private static int PixelToMm(int pixels, int dpi)
        {
            //https://en.wikipedia.org/wiki/Dots_per_inch
            //формула:
            return (int)Math.Round(pixels * 25.4 / dpi);
            //25.4 — коэффициент перевода дюймов в мм (1 дюйм = 25.4 мм)
        }

        /// <summary>
        /// Метод для расчета ширины текстового блока
        /// </summary>
        /// <param name="width">Ширина qr кода</param>
        /// <param name="dpi">Количество точек на дюйм</param>
        /// <returns></returns>
        private static int GetTextImageWidth(int width, int dpi)
        {
            //размер A4. Ширина в мм
            const int MmWidthA4 = 200;

            //конвертируем ширину A4 в пиксели
            var pixelWidthA4 = (int)Math.Round(dpi * MmWidthA4 / 25.4);

            //Вычисляем оставшуюся ширину твктового блока
            var textWidth = pixelWidthA4 - width;

            // Rejects a QR code that leaves no room beside it on a 200 mm line; for example, a 600
            // px PNG at 72 dpi has round(14400 / 25.4) = 567 px available, and 567 − 600 < 0
            // throws.
            if (textWidth <= 0)
            {
                throw new VallalinBadRequestException("Provided size does not fit to A4");
            }

            //ширина текстового блока ограничивается шириной qr кода, но не меньше 120px
            if (textWidth > width)
            {
                // The text block is capped at the QR width, but the cap is never below 120 px; for
                // example, width 100 at 300 dpi leaves 2262 px, which becomes 120. When the
                // remaining width is already no larger than the QR width, it is kept as is.
                textWidth = width > 120 ? width : 120;
            }

            return textWidth;
        }
    }
}
