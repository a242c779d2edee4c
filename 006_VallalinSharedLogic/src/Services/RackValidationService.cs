using Vallalin.Common.Enums;
using Vallalin.Common.Types;
using Vallalin.Dal.DB.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Vallalin.SharedLogic.Services
{
    /// <summary>
    /// Checks that non-deleted, non-module hosts in one rack do not take the same place.
    /// </summary>
    public static class RackValidationService
    {
        /// <summary>
        /// Returns false on the first collision found, true when none.
        /// </summary>
        public static bool ValidateHosts(HashSet<HostEntity> hosts)
        {
            // Hosts without a model are kept here; later filters test Host.Model for null.
            var hostsWithoutBlades = hosts.Where(x => (x.Model == null || x.Model.FormFactor != FormFactor.Module) && !x.IsDeleted).ToList();

            //если лезвия либо сервера занимают один юнит, то они должны отличаться слотом
            var bladesBelongingToVirtualRack = hostsWithoutBlades.Where(x => x.Model != null
                                                                             && x.Model.IsBlade
                                                                             ).GroupBy(x => x.PositionInRack).ToList();
            
            // Blades sharing a rack position must each have a different slot; two null slots also
            // collide.
            foreach (var list in bladesBelongingToVirtualRack)
            {
                var slots = list.Select(x => x.Slot).ToList();
                if (slots.GroupBy(x => x)
                    .Where(g => g.Count() > 1).ToList().Any())
                {
                    return false;
                }
            }

            //одиночные сервера (не лезвия), у которых не задано расположение в юните,
            //не должны находиться в одном юните
            var hostsNotInRacksAndHorizontal = hostsWithoutBlades.Where(x => (x.Model == null
                                                                              || !x.Model.IsBlade)
                                                                             && x.PositionInUnit == null)
                .Select(x => x.PositionInRack).ToList();
            // Hosts with no position in the unit fill the whole unit, so two at one rack position
            // collide.
            if (hostsNotInRacksAndHorizontal.GroupBy(x => x).Where(g => g.Count() > 1).ToList().Any())
            {
                return false;
            }

            //для хостов не лезвий и не лезвийных хостов, расположение в юните
            var hostsNotBladesAndVertical = hostsWithoutBlades.Where(x => (x.Model == null
                                                                           || !x.Model.IsBlade)
                                                                          && x.PositionInUnit != null)
                .GroupBy(x => x.PositionInRack).ToList();
            foreach (var listWithPositionInUnitNotNull in hostsNotBladesAndVertical)

            {
                // Duplicates are found through PositionInUnit equality: fewer unique values than
                // hosts means two share a place.
                var hostsPositionsInUnit = new HashSet<PositionInUnit>(listWithPositionInUnitNotNull.Select(x => x.GetPositionInUnit().Value));
                //сравниваем количество хостов в списке и сет уникальных значений, типа PositionInUnit
                //если количество элементов в списке != количеству элементов в списке уникаьных позиций
                //значит есть хозты с одинаким значением PositionInUnit и слотом и валидация не проходит
                if (hostsPositionsInUnit.Count < listWithPositionInUnitNotNull.Count())
                {
                    return false;
                }
            }

            //валидация с хостами, которые не вставляются в юнит
            var groupHostValues = new List<long?>();
            // Each of the three groups must use different rack positions, e.g. a blade group and a
            // full-unit host both at 5 fail.
            groupHostValues.AddRange(bladesBelongingToVirtualRack.Select(x => x.Key));
            groupHostValues.AddRange(hostsNotInRacksAndHorizontal);
            groupHostValues.AddRange(hostsNotBladesAndVertical.Select(x => x.Key));
            //если что-то повторяется, валидация не проходит
            if (groupHostValues.GroupBy(x => x)
                .Where(g => g.Count() > 1).ToList().Any())
            {
                return false;
            }

            return true;
        }
    }
}
