/*
 * Russian texts for licence errors; AgentsFromFileAlreadyActivated puts the given file name into
 * its message.
 */
namespace Vallalin.Common.Licensing.ValidationFailures;

public static class LicenseErrors
{
    public static string InvalidLicense => "Некорректный файл лицензии";

    public static string AgentsFromFileAlreadyActivated(string fileName) =>
        $"Устройства из файла {fileName} уже были активированы";
}
