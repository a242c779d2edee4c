/*
 * Polling task for one host address: it runs, updates the host, holds child tasks, and supports
 * cancellation and disposal.
 */
using Vallalin.SharedLogic.Polling;
using System;
using System.Collections.Generic;

namespace Vallalin.Collector.Polling.CollectorTasks;

interface ICollectorTask : IDisposable
{
    int Id { get; }
    void AttachChildren(IEnumerable<ICollectorTask> children);
    Task<CollectedHostResult> Run();
    Task UpdateHost();
    string IpAddress { get; }
    void Cancel();
}
