/*
 * Probes a set of IP addresses for agents, and asks chosen agents to register with a server. Both
 * jobs run with bounded parallelism and report each item through callbacks supplied by the caller.
 * Each job has its own CancellationTokenSource, a keep-alive timer and an overall timeout timer.
 * The keep-alive timer cancels the job unless KeepAliveSearch or KeepAliveAdd re-arms it in time.
 * The timeout timer cancels the job and then calls the caller's timeout callback. Starting a job
 * cancels and disposes the previous token source of that kind, and both of its timers are disarmed
 * once its loop finishes.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.AgentDiscovery;
using Vallalin.Common.HttpClients.AgentDiscovery;
using Vallalin.Common.HttpClients.Data.Response;
using Vallalin.Common.Threading;
using Vallalin.Common.Types;
using Vallalin.Common.Utils;
using Vallalin.Dal.DB.Entities;
using log4net;
using Agent = Vallalin.Common.HttpClients.Data.Response.Agent;
using AgentAddResult = Vallalin.Common.ApiModels.AgentDiscovery.AgentAddResult;

namespace Vallalin.SharedLogic.Services;

public class AgentDiscoveryService : IDisposable {
	/// <summary>
	/// Used only by the add job, to learn whether an agent's Guid already belongs to a known host.
	/// </summary>
	private readonly HostService _hostService;

	/// <summary>
	/// Each timer's Tick handler is wired in the constructor and unwired in DisposeTimer.
	/// </summary>
	private readonly SequentialTimer _keepAliveAddTimer;
	private readonly SequentialTimer _addTimeoutTimer;
	private readonly SequentialTimer _keepAliveSearchTimer;
	private readonly SequentialTimer _searchTimeoutTimer;

	/// <summary>
	/// These fields are replaced atomically by UpdateCancellationTokenSource; lambdas must use
	/// their captured snapshot, not the field.
	/// </summary>
	private CancellationTokenSource _searchCts;
	private CancellationTokenSource _addCts;

	/// <summary>
	/// These fields are set at the start of each job and read only by the timeout tick handlers, so
	/// a later call overwrites the earlier callback.
	/// </summary>
	private Func<Task> _agentsAddTimeoutCallback;
	private Func<Task> _agentsSearchTimeoutCallback;

	public AgentDiscoveryService(HostService hostService) {
		_hostService = hostService;
		_keepAliveAddTimer = new SequentialTimer();
		_keepAliveAddTimer.Tick += OnKeepAliveAddTimerTick;

		_keepAliveSearchTimer = new SequentialTimer();
		_keepAliveSearchTimer.Tick += OnKeepAliveSearchTimerTick;

		_addTimeoutTimer = new SequentialTimer();
		_addTimeoutTimer.Tick += OnAddTimeoutTimerTick;

		_searchTimeoutTimer = new SequentialTimer();
		_searchTimeoutTimer.Tick += OnSearchTimeoutTimerTick;
	}

	/// <summary>
	/// Cancellation checks make an address return early without reporting progress. Ping failure,
	/// found, not found and exceptions each advance the shared counter once. For example, with
	/// three addresses where one ping fails, one agent is found and one throws, progress reports 1,
	/// 2 and 3 in completion order.
	/// </summary>
	public async Task StartSearch(IReadOnlyCollection<string> agentIpAddresses, Func<AgentSearchResult, Task> agentFoundCallback, Func<int, Task> searchProgressCallback, Func<Task> timeout) {
		_agentsSearchTimeoutCallback = timeout;
		KeepAliveSearch();
		_searchTimeoutTimer.ChangeTimeout(TimeSpan.FromMinutes(AgentDiscoveryConfig.AgentsSearchTimeoutInMinutes));

		// The token source is captured locally so running lambdas keep checking this search's
		// token even after a later StartSearch swaps the field.
		UpdateCancellationTokenSource(ref _searchCts, new CancellationTokenSource());
		var cts = Volatile.Read(ref _searchCts);

		// This counter is shared by all parallel items, so Interlocked.Increment gives each report
		// a distinct running total.
		int processed = 0;

		await agentIpAddresses.ForEachAsync(
			async agentIp => {
				try {
					string interruptedMsg = $"search agent IP={agentIp} is interrupted";

					// Cancellation is checked around every awaited network step, so a stopped
					// search starts no new request for this address.
					if (cts.IsCancellationRequested) {
						Log.Info(interruptedMsg);
						return;
					}

					// A cheap port probe runs first, so unreachable hosts never reach the HTTP
					// client.
					bool ping = await PortChecker.IsPortOpenAsync(agentIp, AgentDiscoveryConfig.AgentPort, AgentDiscoveryConfig.AgentPortCheckTimeoutInSeconds).ConfigureAwait(false);

					if (cts.IsCancellationRequested) {
						Log.Info(interruptedMsg);
						return;
					}

					if (!ping) {
						Log.Info($"search agent IP={agentIp} is not available - ping failed");

						int localProcessed = Interlocked.Increment(ref processed);

						await searchProgressCallback.Invoke(localProcessed).ConfigureAwait(false);
						return;
					}

					Agent agent;

					using (var agentDiscoveryClient = new AgentDiscoveryClient(agentIp)) {
						agent = await agentDiscoveryClient.Search(cts.Token).ConfigureAwait(false);
					}

					if (cts.IsCancellationRequested) {
						Log.Info(interruptedMsg);
						return;
					}

					if (agent != null) {
						Log.Info($"search agent IP={agentIp} is found");
						await agentFoundCallback.Invoke(new AgentSearchResult { IpAddress = agentIp, ComputerName = agent.Name, Os = agent.OsVersion, Settings = agent.Settings, Guid = agent.Guid }).ConfigureAwait(false);

						int localProcessed = Interlocked.Increment(ref processed);

						await searchProgressCallback.Invoke(localProcessed).ConfigureAwait(false);
					} else {
						int localProcessed = Interlocked.Increment(ref processed);

						await searchProgressCallback.Invoke(localProcessed).ConfigureAwait(false);

						Log.Info(interruptedMsg);
					}
				} catch (Exception e) {
					// Any failure still advances progress, so a thrown request does not leave the
					// count short.
					int localProcessed = Interlocked.Increment(ref processed);

					await searchProgressCallback.Invoke(localProcessed).ConfigureAwait(false);
					Log.Error(e);
				}
			},
			AgentDiscoveryConfig.DegreeOfParallelism
		).ConfigureAwait(false);

		// Both timers are disarmed after the loop, so neither a keep-alive stop nor the timeout
		// callback fires after a search that has finished.
		_keepAliveSearchTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
		_searchTimeoutTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
	}

	/// <summary>
	/// Cancels only; both search timers stay armed until they fire or the loop ends.
	/// </summary>
	public void StopSearch() {
		_searchCts?.Cancel();
	}

	/// <summary>
	/// The 5 extra seconds are grace for the caller. With a setting of 30, the search stops 35 s
	/// after the last call.
	/// </summary>
	public void KeepAliveSearch() {
		_keepAliveSearchTimer.ChangeTimeout(TimeSpan.FromSeconds(AgentDiscoveryConfig.AgentsKeepAliveSearchTimeoutInSeconds + 5));
	}

	/// <summary>
	/// Every agent is reported InQueue first and then gets a final status. A failed agent is
	/// reported as Error, or as Interrupted after a cancellation.
	/// </summary>
	public async Task StartAdd(string serverAddress, IEnumerable<AgentAddModel> agentsToBeAdded, Func<AgentAddResult, Task> agentAddCompletedCallback, Func<Task> timeout) {
		_agentsAddTimeoutCallback = timeout;
		KeepAliveAdd();
		_addTimeoutTimer.ChangeTimeout(TimeSpan.FromMinutes(AgentDiscoveryConfig.AgentsAddTimeoutInMinutes));

		// Same snapshot pattern as the search job, so in-flight items follow this add job's token
		// only.
		UpdateCancellationTokenSource(ref _addCts, new CancellationTokenSource());
		var cts = Volatile.Read(ref _addCts);

		await agentsToBeAdded.ForEachAsync(
			async agent => {
				string interruptedMsg = $"add agent IP={agent.IpAddress} Guid={agent.Guid} is interrupted";
				try {
					// A cancellation seen here reports Interrupted without an InQueue status
					// first.
					if (cts.IsCancellationRequested) {
						Log.Info(interruptedMsg);
						await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = AgentAddStatus.Interrupted }).ConfigureAwait(false);
						return;
					}

					await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = AgentAddStatus.InQueue }).ConfigureAwait(false);
					Log.Info($"add agent IP={agent.IpAddress} Guid={agent.Guid} is started");

					bool ping = await PortChecker.IsPortOpenAsync(agent.IpAddress, AgentDiscoveryConfig.AgentPort, AgentDiscoveryConfig.AgentPortCheckTimeoutInSeconds).ConfigureAwait(false);

					if (cts.IsCancellationRequested) {
						Log.Info(interruptedMsg);
						await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = AgentAddStatus.Interrupted }).ConfigureAwait(false);
						return;
					}

					// An agent whose port is closed is reported NotAvailable and never contacted
					// over HTTP.
					if (!ping) {
						Log.Info($"add agent IP={agent.IpAddress} Guid={agent.Guid} is not available - ping failed");
						await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = AgentAddStatus.NotAvailable }).ConfigureAwait(false);
						return;
					}

					if (cts.IsCancellationRequested) {
						Log.Info(interruptedMsg);
						await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = AgentAddStatus.Interrupted }).ConfigureAwait(false);
						return;
					}

					bool agentFound = false;
					// An existing host for this Guid turns a successful add into Reassigned
					// instead of Added.
					HostEntity host = await _hostService.GetHostByGuid(agent.Guid).ConfigureAwait(false);
					if (host != null) {
						agentFound = true;
					}

					Common.HttpClients.Data.Response.AgentAddResult agentAddResult;

					// The token lets a stop request abort the remote call.
					using (var agentDiscoveryClient = new AgentDiscoveryClient(agent.IpAddress)) {
						agentAddResult = await agentDiscoveryClient.Add(serverAddress, cts.Token).ConfigureAwait(false);
					}

					AgentAddStatus status = GetAgentAddStatus(agentAddResult, agentFound);

					await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = status }).ConfigureAwait(false);

					Log.Info($"add agent IP={agent.IpAddress} Guid={agent.Guid} is finished with status {status:G}");
				} catch (Exception e) {
					// The callback is guarded separately so a throwing callback is logged instead
					// of escaping the item body. The status chosen depends on whether cancellation
					// has been requested at that moment.
					Log.Error(e);
					try {
						await agentAddCompletedCallback.Invoke(new AgentAddResult { Guid = agent.Guid, Status = cts.IsCancellationRequested ? AgentAddStatus.Interrupted : AgentAddStatus.Error }).ConfigureAwait(false);
					} catch (Exception callbackException) {
						Log.Error(callbackException);
					}
				}
			},
			AgentDiscoveryConfig.DegreeOfParallelism
		).ConfigureAwait(false);

		// This keeps the timeout callback from firing after every agent has been handled.
		_keepAliveAddTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
		_addTimeoutTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
	}

	/// <summary>
	/// Unlike StopSearch, this also disarms both add timers, so a keep-alive stop never triggers
	/// the add timeout callback.
	/// </summary>
	public void StopAdd() {
		_addCts?.Cancel();
		_keepAliveAddTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
		_addTimeoutTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
	}

	public void KeepAliveAdd() {
		_keepAliveAddTimer.ChangeTimeout(TimeSpan.FromSeconds(AgentDiscoveryConfig.AgentsKeepAliveAddTimeoutInSeconds + 5));
	}

	/// <summary>
	/// Handlers are detached before each timer is disposed, so a pending tick cannot call back into
	/// a disposed service.
	/// </summary>
	public void Dispose() {
		_searchCts?.Dispose();
		_addCts?.Dispose();

		DisposeTimer(_keepAliveAddTimer, OnKeepAliveAddTimerTick);
		DisposeTimer(_addTimeoutTimer, OnAddTimeoutTimerTick);
		DisposeTimer(_keepAliveSearchTimer, OnKeepAliveSearchTimerTick);
		DisposeTimer(_searchTimeoutTimer, OnSearchTimeoutTimerTick);
	}

	/// <summary>
	/// Result is compared case-insensitively. For example, "Success" with a known host gives
	/// Reassigned. Any other text falls back to the agent's InternalStatus, and Error is returned
	/// when that is absent.
	/// </summary>
	private AgentAddStatus GetAgentAddStatus(Common.HttpClients.Data.Response.AgentAddResult agentAddResult, bool agentFound) {
		var agentAddStatus = AgentAddStatus.Error;
		if (string.Equals(agentAddResult.Result, "SUCCESS", StringComparison.InvariantCultureIgnoreCase)) {
			agentAddStatus = agentFound ? AgentAddStatus.Reassigned : AgentAddStatus.Added;
		} else if (string.Equals(agentAddResult.Result, "SERVER_NOT_AVAILABLE", StringComparison.InvariantCultureIgnoreCase)) {
			agentAddStatus = AgentAddStatus.ServerNotAvailable;
		} else if (agentAddResult.InternalStatus.HasValue) {
			agentAddStatus = agentAddResult.InternalStatus.Value;
		}

		return agentAddStatus;
	}

	/// <summary>
	/// The swap is atomic, so concurrent starts each get a distinct source. The old source is
	/// cancelled so its in-flight items stop at their next check. An already-disposed old source
	/// raises ObjectDisposedException, which is ignored.
	/// </summary>
	private void UpdateCancellationTokenSource(ref CancellationTokenSource cancellationTokenSource, CancellationTokenSource newCancellationTokenSource = null) {
		try {
			var oldCancellationTokenSource = Interlocked.Exchange(ref cancellationTokenSource, newCancellationTokenSource);

			if (oldCancellationTokenSource != null) {
				oldCancellationTokenSource.Cancel();
				oldCancellationTokenSource.Dispose();
			}
		} catch (ObjectDisposedException) { }
	}

	/// <summary>
	/// A keep-alive expiry only cancels; the caller's timeout callback is not invoked.
	/// </summary>
	private Task OnKeepAliveSearchTimerTick(SequentialTimer arg) {
		StopSearch();
		Log.Warn("Agent search is stopped because of keep alive timeout exceed");
		return Task.CompletedTask;
	}

	private Task OnKeepAliveAddTimerTick(SequentialTimer arg) {
		StopAdd();
		Log.Warn("Agent adding is stopped because of keep alive timeout exceed");
		return Task.CompletedTask;
	}

	/// <summary>
	/// An overall timeout cancels and then notifies the caller, if a callback was given.
	/// </summary>
	private Task OnSearchTimeoutTimerTick(SequentialTimer arg) {
		StopSearch();
		Log.Warn("Agent search is stopped because of timeout exceed");
		return _agentsSearchTimeoutCallback != null ? _agentsSearchTimeoutCallback.Invoke() : Task.CompletedTask;
	}

	private Task OnAddTimeoutTimerTick(SequentialTimer arg) {
		StopAdd();
		Log.Warn("Agent adding is stopped because of timeout exceed");
		return _agentsAddTimeoutCallback != null ? _agentsAddTimeoutCallback.Invoke() : Task.CompletedTask;
	}

	/// <summary>
	/// Unsubscribes, then disarms, then disposes; the timer is stopped before it is released.
	/// </summary>
	private void DisposeTimer(SequentialTimer timer, Func<SequentialTimer, Task> callback) {
		timer.Tick -= callback;
		timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
		timer.Dispose();
	}

	private static readonly ILog Log = LogManager.GetLogger(typeof(QuasaVo.Processor.HostDataProcessor));
}
