/*
 * Declares one async operation that delivers a UserNotification to recipients chosen by the
 * implementation.
 */
using System.Threading.Tasks;
using Vallalin.Common.ApiModels;
using Vallalin.Dal.DB.Entities;

namespace Vallalin.SharedLogic.Services;

public interface IUserNotifier
{
    Task NotifyAll(UserNotification notification);
}
