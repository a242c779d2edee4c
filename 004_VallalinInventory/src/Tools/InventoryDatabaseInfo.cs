/*
 * Holds an encryptor, a manifest and a list of model/profile entries with their JSON file paths,
 * and finds entries by a combined Model:Profile name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.Inventory.Tools
{
    public class InventoryDatabaseInfo
    {
        public Vallalin.Common.Cryptography.IEncryptor Encryptor { get; }
        public Vallalin.Inventory.Database.InventoryManifest Manifest { get; }

        public List<InventoryDatabaseItem> Items = new List<InventoryDatabaseItem>();

        public InventoryDatabaseInfo(
            Vallalin.Common.Cryptography.IEncryptor encryptor
            , Vallalin.Inventory.Database.InventoryManifest manifest
        )
        {
            Encryptor = encryptor;
            Manifest = manifest;
        }

        public InventoryDatabaseItem? FindByProfileName(string name)
        {
            // Splits "Model:Profile" and compares both parts case-insensitively. A name without a
            // colon uses the whole name for both parts, extra middle parts are ignored, and more
            // than one match makes SingleOrDefault throw.
            var spl = name.Split(":");
            var modelName = spl.First().ToLower();
            var profileName = spl.Last().ToLower();
            var ret = Items.Where(i => i.ModelName.ToLower() == modelName && i.ProfileName.ToLower() == profileName);
            return ret.SingleOrDefault();
        }
    }

    public class InventoryDatabaseItem
    {
        public string ModelName;
        public string ProfileName;
        public string ModelJsonPath;
        public string ProfileJsonPath;

        public override string ToString()
        {
            return ModelName + ":" + ProfileName;
        }
    }
}
