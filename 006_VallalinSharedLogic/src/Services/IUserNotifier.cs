using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Common.ApiModels.Constants;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Repositories.Configurations;

namespace Vallalin.SharedLogic.Services;

public interface IUserNotifier
{
    /// <summary>
    /// Sends the same notification to every user.
    /// </summary>
    Task NotifyAll(UserNotification notification);
}
