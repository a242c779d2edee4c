namespace Vallalin.Inventory.Database
{
    /// <summary>
    /// Пример: в файле
    /// \NPS_11.1.1_PACK001_2020.04.01\installator_package\inventory\manifest.json
    /// лежит путь "pathToInstall": "2020.4.1\\manifest.json"
    /// Тогда в первом приближении, корректное расположение инвентори-утилиты может быть
    /// \NPS_11.1.1_PACK001_2020.04.01\%ToolsFolder.Value%\2020.4.1\Vallalin.Inventory.exe
    /// </summary>
    public static class InventoryToolsFolder
    {
        /// <summary>
        /// This is a public mutable static, so any assignment changes the folder name for every
        /// later reader in the process.
        /// </summary>
        public static string Value = "Tools";
    }
}
