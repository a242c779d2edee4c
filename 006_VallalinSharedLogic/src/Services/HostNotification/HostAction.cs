using Autofac;
using Vallalin.Common.Wibs.Json;
using Vallalin.Dal.DB.Contexts;
using Vallalin.Dal.DB.Entities.Notification;
using Vallalin.Dal.Repositories.Configurations;
using Vallalin.SharedLogic.Conatainers;
using Vallalin.SharedLogic.Types;
using Microsoft.EntityFrameworkCore;
using SnmpSharpNet;

namespace Vallalin.SharedLogic.Services.HostNotification;

/// <summary>
/// UpdatedForce is an update that sets itself apart from a plain Updated.
/// </summary>
public enum HostAction
{
    Added,
    Removed,
    Updated,
    UpdatedForce
}
