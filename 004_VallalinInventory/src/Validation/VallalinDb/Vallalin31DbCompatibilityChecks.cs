/*
 * Maps profile variables, blocks and form factors onto database model fields and checks whether
 * profile settings can be expressed in them. A variable's nature decides the value-ok checks,
 * since only DYNAMIC variables are inspected for status transformers. Parameter records are built
 * per variable, or per list index for list-block variables. Form-factor strings are parsed into
 * size, blade and half-unit flags, which are compared with or written into a model entity;
 * software host types are exempt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vallalin.Dal.DB;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.DB.Enums;
using Vallalin.Inventory.Data;
using Vallalin.Common.Profile;
using Vallalin.Common.Types;
using Vallalin.Inventory.DeviceModels.VarTransformation;
using Vallalin.Inventory.Parsing;
using Vallalin.Inventory.Validation.VallalinDb.Inspections;

namespace Vallalin.Inventory.Validation.VallalinDb
{
    public class Vallalin31DbCompatibilityChecks
    {
        /// <summary>
        /// Order matters here. Status_source "ok" returns STATIC before the scope check, so an
        /// inventory variable with "ok" passes. Otherwise inventory scope demands master_config,
        /// which maps to INVENTORY_AND_ADDITIONAL, and anything else, including a null variable or
        /// source, is DYNAMIC.
        /// </summary>
        public static string GetVariableNature(VariableInfo var)
        {
            if (var?.Source?.StatusSource == "ok")
                return Nature.STATIC.ToString();

            if (var?.Scope == VariableScope.INVENTORY && var?.Source?.StatusSource != "master_config")
                throw new ApplicationException($"var {var.Id}/{var.Name}: inventory variable scope must have status_source=master_config");

            return var?.Source?.StatusSource == "master_config"
                ? Nature.INVENTORY_AND_ADDITIONAL.ToString()
                : Nature.DYNAMIC.ToString();
        }

        public static bool GetUseDifferentMapping(VariableInfo var)
        {
            return var.Block is ListBlockInfo;
        }

        public static bool IsBlockStatusCompatible(string blockStatus)
        {
            return blockStatus == "calculated" || blockStatus == "ok";
        }

        public static bool GetMayBeProcessedField(string blockStatus) => blockStatus == "calculated";

        /// <summary>
        /// Compares against the enum name as a string. A dynamic variable is compatible with no
        /// transformer or with exactly one ValueTransformation; two or more transformers never are.
        /// </summary>
        public static bool IsValueOkCompatible(VariableInfo var)
        {
            if (GetVariableNature(var) != "DYNAMIC")
                return true;
            if (var.Source.StatusTransformers.Length == 0)
                return true;
            if (var.Source.StatusTransformers.Length > 1)
                return false;
            return var.Source.StatusTransformers[0] is ValueTransformation;
        }

        /// <summary>
        /// The cast throws when the first transformer is not a ValueTransformation, so
        /// IsValueOkCompatible must hold before this is called.
        /// </summary>
        public static string GetCompatibleValueOk(VariableInfo var)
        {
            if (GetVariableNature(var) != "DYNAMIC")
                return null;

            if (!var.Source.StatusTransformers.Any()) 
                return null;

            var map = (ValueTransformation) var.Source.StatusTransformers[0];
            return map.OkValue;
        }

        /// <summary>
        /// Profile, block and variable ids must all be set, or a ParseException is thrown. An
        /// override source replaces the variable's own source for OriginalSource.
        /// </summary>
        public static DeviceModelParameterInfo GenerateDMPForVariable(VariableInfo var, int? listIndex = null, int startIndex = 1, string? stringIndex = null, VariableSource sourceToOverride = null)
        {
            if (!var.Block.Profile.ProfileId.HasValue)
                throw new ParseException("cannot create DMP for profile with no Id");
            if (!var.Block.Id.HasValue)
                throw new ParseException("cannot create DMP for block " + var?.Block?.Name + " with no Id");
            if (!var.Id.HasValue)
                throw new ParseException("cannot create DMP for variable " + var?.Name + " with no Id");

            VariableSource source = sourceToOverride ?? var?.Source;

            return new DeviceModelParameterInfo
            {
                VarId = var.Id.Value,
                BlockId = var.Block.Id.Value,
                Index = listIndex,
                StringIndex = stringIndex,
                OriginalSource = source?.Source
            };
        }

        /// <summary>
        /// Worked cases: "0.5U" gives one unit marked half, and "2u" gives 2 units. "1.5u" and
        /// strings without a trailing u throw ParseException, and a non-numeric prefix makes
        /// decimal.Parse throw. Blade and module names are compared after lowercasing, and both
        /// count as one unit.
        /// </summary>
        private static DeviceModelEntity ParseFormFactor(string formFactorRaw)
        {
            string formFactor = formFactorRaw.ToLower();

            if (formFactor == FormFactor.BladeServer)
            {
                return new DeviceModelEntity()
                {
                    SizeUnits = 1,
                    IsBlade = true
                };
            }
            else if (formFactor == FormFactor.Module)
            {
                return new DeviceModelEntity()
                {
                    SizeUnits = 1
                };
            }

            else if (formFactor.EndsWith("u", StringComparison.InvariantCulture))
            {
                formFactor = formFactor.Substring(0, formFactor.Length - 1);

                decimal units = decimal.Parse(formFactor, CultureInfo.InvariantCulture);

                if (decimal.Equals(units, 0.5m))
                {
                    return new DeviceModelEntity()
                    {
                        SizeUnits = 1,
                        IsHalfUnit = true
                    };
                }

                if ((units - (int)units) == decimal.Zero)
                {
                    return new DeviceModelEntity()
                    {
                        SizeUnits = (int)units
                    };
                }

                throw new ParseException("form faxctor " + formFactorRaw + " is not well-formed");
            }

            throw new ParseException("form faxctor " + formFactorRaw + " is not well-formed");
        }

        public static bool IsFormFactorEquals(DeviceModelEntity dbModel, string formFactor)
        {
            // Software host types match any form factor without parsing, so their string is never
            // checked; other types throw on a malformed string.
            if (dbModel.HostType.Name == HostTypeNames.Software)
            {
                return true;
            }
            var parsed = ParseFormFactor(formFactor);
            var ret = dbModel.SizeUnits == parsed.SizeUnits &&
                dbModel.IsBlade == parsed.IsBlade &&
                dbModel.IsHalfUnit == parsed.IsHalfUnit;
            return ret;
        }

        public static void UpdateFormFactor(DeviceModelEntity m, string formFactor)
        {
            // Software host types keep their stored size fields unchanged.
            if (m.HostType.Name != HostTypeNames.Software)
            {
                var parsed = ParseFormFactor(formFactor);
                m.SizeUnits = parsed.SizeUnits;
                m.IsHalfUnit = parsed.IsHalfUnit;
                m.IsBlade = parsed.IsBlade;
            }
        }

        public static List<DeviceModelParameterInfo> GenerateDMPListForVariable(VariableInfo var)
        {
            // The variable must sit in a list block, or the cast throws. One record is made per
            // index, each taking the source of that index's inventory item; for example,
            // StartIndex 1 and Count 3 give indexes 1, 2 and 3.
            var block = (ListBlockInfo)var.Block;
            var dmps = new List<DeviceModelParameterInfo>();
            foreach (int i in Enumerable.Range(block.StartIndex, block.Count))
            {
                DeviceModelParameterInfo dmp = GenerateDMPForVariable(var, i, block.StartIndex, sourceToOverride: block.InventoryItems[i][var.Name].Source);
                dmps.Add(dmp);
            }
            return dmps;
        }
    }
}
