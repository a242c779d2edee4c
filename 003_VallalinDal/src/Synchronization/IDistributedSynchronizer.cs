/*
 * Declares a disposable synchronizer that runs async actions per named resource and resets state
 * by tag.
 */
using System;
using System.Threading.Tasks;

namespace Vallalin.Dal.Synchronization;

public interface IDistributedSynchronizer : IDisposable
{
	Task<T> Execute<T>(string resource, Func<Task<T>> action, Func<T> onCannotExecute = null, string tag = null);
	Task Reset(string tag = null);
}
