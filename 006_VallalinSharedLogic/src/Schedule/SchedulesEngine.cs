/*
 * Runs stored schedules on their own timers. Each run executes the schedule's action on every host
 * and then polls a control check per host until the host confirms, fails or times out. RunAsync
 * starts a timer for each loaded schedule and then attaches the create, update and delete
 * handlers, which start, reconfigure or drop timers. On a tick, OnScheduleExecution runs the host
 * actions and files each host's result under a new confirmation timer in _confirmations. It then
 * waits on a semaphore that CloseHostConfirmation releases once the last host completes. Start and
 * finish events are raised per run and per host, and the schedule state is persisted as
 * InExecution, Scheduled or Stopped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vallalin.Common.ApiModels.Schedule;
using Vallalin.Common.Enums;
using Vallalin.Common.Profile;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Extensions;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.SharedLogic.Schedule.Events;
using Vallalin.SharedLogic.Schedule.ScheduledAction;
using Vallalin.SharedLogic.Schedule.Services;
using Vallalin.SharedLogic.Services;
using log4net;

namespace Vallalin.SharedLogic.Schedule
{
	public class SchedulesEngine
	{
		private readonly ILog _log = LogManager.GetLogger(typeof(SchedulesEngine));

		private readonly ScheduleService _scheduleService;
		private readonly ScheduledActionFactory _scheduledActionFactory;
		private readonly ProfileJsonDatabaseService _profileService;

		/// <summary>
		/// Maps each schedule's timer to its current entity, so a tick can find its schedule. An
		/// update replaces the entity under the same timer key instead of creating a new timer.
		/// </summary>
		private readonly ConcurrentDictionary<SequentialTimer, ScheduleEntity> _schedules;

		/// <summary>
		/// Keyed by schedule id, this holds the per-host results of the run in progress, each keyed
		/// by that host's confirmation timer. An entry exists only while a run is unfinished, and
		/// TryAdd on it keeps two runs of one schedule from overlapping.
		/// </summary>
		private readonly ConcurrentDictionary<int, ConcurrentDictionary<SequentialTimer, ScheduleExecutionResultPerHost>>
			_confirmations;

		/// <summary>
		/// Per schedule id, this holds the semaphore a running OnScheduleExecution waits on. It is
		/// released either by the last host confirmation or by an update or delete of the schedule.
		/// </summary>
		private readonly ConcurrentDictionary<int, SemaphoreSlim> _scheduleConfirmationAwaiters;

		/// <summary>
		/// These four delegates are raised through AsyncEventRaiser at run start, host start, host
		/// finish and run finish.
		/// </summary>
		public Func<ScheduleExecutionStartedEventArg, Task> ScheduleExecutionStarted;
		public Func<ScheduleExecutionPerHostStartedEventArg, Task> ScheduleExecutionPerHostStarted;
		public Func<ScheduleExecutionPerHostFinishedEventArg, Task> ScheduleExecutionPerHostFinished;
		public Func<ScheduleExecutionFinishedEventArg, Task> ScheduleExecutionFinished;

		public SchedulesEngine(ScheduleService scheduleService, ScheduledActionFactory scheduledActionFactory,
			ProfileJsonDatabaseService profileService, RedisPubSubRepository redisPubSubRepository)
		{
			_scheduleService = scheduleService;
			_scheduledActionFactory = scheduledActionFactory;
			_profileService = profileService;

			_schedules = new ConcurrentDictionary<SequentialTimer, ScheduleEntity>();
			_confirmations =
				new ConcurrentDictionary<int, ConcurrentDictionary<SequentialTimer, ScheduleExecutionResultPerHost>>();
			_scheduleConfirmationAwaiters = new ConcurrentDictionary<int, SemaphoreSlim>();

			// The subscription is made in the constructor, so date-time notifications reach
			// OnDateTimeChanged even before RunAsync has loaded any schedule.
			redisPubSubRepository.Sub<string>(DateTimeRedisNotificationChannels.DateTimeChanged, OnDateTimeChanged);
		}

		/// <summary>
		/// A schedule that fails to start is logged and skipped so the rest still start. The
		/// service handlers are attached only after every loaded schedule has been given a timer.
		/// </summary>
		public async Task RunAsync()
		{
			IList<ScheduleEntity> schedules = await _scheduleService.GetAllAsEntity().ConfigureAwait(false);

			foreach (ScheduleEntity schedule in schedules)
			{
				try
				{
					await RunSchedule(schedule).ConfigureAwait(false);
				}
				catch (Exception e)
				{
					_log.Error($"Can not run schedule with id = {schedule.Id}{Environment.NewLine}{e}");
				}
			}

			_scheduleService.ScheduleCreated += OnScheduleCreated;
			_scheduleService.ScheduleUpdated += OnScheduleUpdated;
			_scheduleService.ScheduleDeleted += OnScheduleDeleted;
		}

		/// <summary>
		/// The timer is registered in _schedules before its timeout is set, so the tick handler can
		/// always look the schedule up.
		/// </summary>
		private Task RunSchedule(ScheduleEntity schedule)
		{
			var scheduleTimer = new SequentialTimer();
			scheduleTimer.Tick += OnScheduleExecution;
			_schedules.TryAdd(scheduleTimer, schedule);
			return ConfigureSchedule(schedule, scheduleTimer);
		}

		/// <summary>
		/// The timeout is 5 seconds when ExecuteImmediately is set, otherwise the time until the
		/// next execution. With ExecuteImmediately set at startup, the first tick comes after 5
		/// seconds. The run then calls back here with fromScheduleExecutionFlow true, which clears
		/// the flag so the following tick uses the regular next execution time.
		/// </summary>
		private Task ConfigureSchedule(ScheduleEntity schedule, SequentialTimer scheduleTimer,
			bool fromScheduleExecutionFlow = false)
		{
			if (fromScheduleExecutionFlow)
				//execute schedule one time upon Vallalin restart if schedule for now was missed
				schedule.ExecuteImmediately = false;

			TimeSpan nextExecutionTimeout = schedule.ExecuteImmediately
				? TimeSpan.FromSeconds(5)
				: schedule.GetDifferenceBetweenNextExecutionTimeAndNow();

			scheduleTimer.ChangeTimeout(nextExecutionTimeout);

			// An infinite timeout (no further execution) or an explicitly stopped schedule is
			// persisted as Stopped; anything else is persisted as Scheduled.
			return nextExecutionTimeout == Timeout.InfiniteTimeSpan ||
				   schedule.GetState() == ScheduleState.Stopped
				? TryMarkScheduleAsStopped(schedule)
				: MarkScheduleAsScheduled(schedule);
		}

		/// <summary>
		/// Tick handler of a schedule timer. It performs one full run and re-arms the same timer
		/// when the run ends. A timer with no entry in _schedules does nothing.
		/// </summary>
		private async Task OnScheduleExecution(SequentialTimer scheduleTimer)
		{
			if (_schedules.TryGetValue(scheduleTimer, out ScheduleEntity schedule))
			{
				// A fresh dictionary per run is compared by reference later, to tell whether the
				// _confirmations entry still belongs to this run.
				var scheduleExecutionResultPerHosts = new ConcurrentDictionary<SequentialTimer, ScheduleExecutionResultPerHost>();

				//на случай , если предыдущее выполнение расписания еще не завершилось (ждет завершения проверки на хосте)
				//и пришло время следующего выполнения расписания
				if (_confirmations.TryAdd(schedule.Id, scheduleExecutionResultPerHosts))
				{
					// InExecution is persisted before any host action runs, because
					// OnHostConfirmationExecution accepts only schedules in that state.
					await MarkScheduleAsExecutingAndUpdateLastExecutionTime(schedule).ConfigureAwait(false);

					// The semaphore starts at 0 with a maximum of 1, so WaitAsync below blocks
					// until a single Release from the confirmation or termination path.
					using (SemaphoreSlim scheduleConfirmationAwaiter = new SemaphoreSlim(0, 1))
					{
						_scheduleConfirmationAwaiters.TryAdd(schedule.Id, scheduleConfirmationAwaiter);

						await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionStarted,
							new ScheduleExecutionStartedEventArg(schedule)).ConfigureAwait(false);

						// The lambda gets a fixed reference here, because the schedule variable is
						// reassigned through the out parameter further down.
						ScheduleEntity scheduleWithoutClosure = schedule;

						// The degree of parallelism is clamped to at least 1, so a schedule with 0
						// or a negative value still passes 1. The result holds one flag per host,
						// true when that host awaits a control check.
						var needToWaitConfirmationsList = await schedule.Hosts.SelectAsync(
							async host => await OnScheduleExecutionInternal(
								host,
								scheduleWithoutClosure,
								scheduleExecutionResultPerHosts
							).ConfigureAwait(false),
							Math.Max(scheduleWithoutClosure.DegreeOfParallelism, 1)
						).ConfigureAwait(false);

						bool needToWaitConfirmations = needToWaitConfirmationsList.Any(x => x);

						if (needToWaitConfirmations)
						{
							// Zero timeout fires the first control check of each pending host right
							// away, now that every host of this run has its entry.
							if (_confirmations.TryGetValue(schedule.Id, out var currentConfirmations) &&
								currentConfirmations == scheduleExecutionResultPerHosts)
							{
								foreach (KeyValuePair<SequentialTimer, ScheduleExecutionResultPerHost> confirmation in scheduleExecutionResultPerHosts)
								{
									// Hosts that already finished (no profile, no action, an
									// action error or no control action) are skipped; their timers
									// were disposed when their results were filed.
									if (!confirmation.Value.Completed)
										confirmation.Key.ChangeTimeout(TimeSpan.FromMilliseconds(0));
								}
							}

							// If an update or delete removed the entry before the check above, the
							// termination path has already released the semaphore, so this returns
							// at once.
							await scheduleConfirmationAwaiter.WaitAsync().ConfigureAwait(false);
						}
						else
						{
							// No host needs a control check, so the run ends here: the entry is
							// removed and the finished event is raised with the aggregated status.
							_confirmations.TryRemove(schedule.Id, out _);

							List<ScheduleExecutionResultPerHost> executionResultPerHosts =
								scheduleExecutionResultPerHosts.Values.ToList();

							ScheduleStatus scheduleStatus = AggregateScheduleStatusesFromAllHosts(executionResultPerHosts);

							await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionFinished,
								new ScheduleExecutionFinishedEventArg(schedule, scheduleStatus, executionResultPerHosts))
								.ConfigureAwait(false);
						}

						// In the waiting branch the releaser has already removed this entry, so
						// only this branch actually removes it here.
						_scheduleConfirmationAwaiters.TryRemove(schedule.Id, out _);
					}

					// The entity is read again because an update may have replaced it under the
					// same timer. After a delete the timer is gone, so no next execution is set.
					if (_schedules.TryGetValue(scheduleTimer, out schedule))
					{
						await ConfigureSchedule(schedule, scheduleTimer, true).ConfigureAwait(false);
					}
				}
				else
				{
					// A tick that arrives while the previous run of the same schedule still awaits
					// confirmations throws instead of starting a second run.
					throw new Exception(
						$"schedule with id {schedule.Id} tries to be executed, but previous before all confirmations are received");
				}
			}
		}

		/// <summary>
		/// Runs one host's action and files exactly one result for it under a new timer, whatever
		/// the outcome. It returns true only when the action succeeded and a control action exists,
		/// meaning the host still needs checking.
		/// </summary>
		private async Task<bool> OnScheduleExecutionInternal(HostEntity host, ScheduleEntity schedule,
			ConcurrentDictionary<SequentialTimer, ScheduleExecutionResultPerHost> scheduleExecutionResultPerHosts)
		{
			await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionPerHostStarted,
				new ScheduleExecutionPerHostStartedEventArg(schedule, host)).ConfigureAwait(false);

			bool needToWaitConfirmations = false;

			var confirmationTimer = new SequentialTimer();
			ProfileInfo profile = await _profileService.TryFindProfile(host.Model.Id, host.ProfileId, true).ConfigureAwait(false);

			if (profile != null)
			{
				IScheduledAction scheduledAction = _scheduledActionFactory.Create(host, schedule, profile);

				if (scheduledAction != null)
				{
					ScheduledActionResult scheduledActionResult;

					try
					{
						// Any exception from the action becomes an Error status with
						// ActionExecutionUnknownError, so it is handled like a reported failure.
						scheduledActionResult = await scheduledAction.Action().ConfigureAwait(false);
					}
					catch (Exception e)
					{
						scheduledActionResult = new ScheduledActionResult
						{
							ErrorResult = ScheduleExecutionResult.ActionExecutionUnknownError,
							ErrorStatus = ScheduleStatus.Error,
						};
						_log.Error(e);
					}

					if (scheduledActionResult.ErrorResult == null)
					{
						if (scheduledAction.ControlAction != null)
						{
							// When a control action exists, ValidateIntervalMins and
							// ValidateMaxTimeMins must have values, since .Value on a null throws.
							// The entry is filed as not completed, with the check interval and
							// maximum check time for this host.
							confirmationTimer.Tick += OnHostConfirmationExecution;

							//добавляем хост для последующей проверки, т.к. есть control скрипт
							scheduleExecutionResultPerHosts.TryAdd(confirmationTimer,
								new ScheduleExecutionResultPerHost(
									host,
									TimeSpan.FromMinutes(scheduledAction.ValidateIntervalMins.Value),
									TimeSpan.FromMinutes(scheduledAction.ValidateMaxTimeMins.Value),
									scheduledActionResult.AttachmentId,
									false,
									scheduledActionResult.CustomData)
							);

							// The first control check is started by OnScheduleExecution once every
							// host has run its action; later checks use the validation interval.

							needToWaitConfirmations = true;
						}
						else
						{
							//хост можно считать проверенным
							confirmationTimer.Dispose();

							var scheduleExecutionResultPerHost = new ScheduleExecutionResultPerHost(
								host,
								Timeout.InfiniteTimeSpan,
								Timeout.InfiniteTimeSpan,
								scheduledActionResult.AttachmentId,
								true,
								scheduledActionResult.CustomData);

							// With no control action to confirm the result, a Test command counts
							// as Success; every other command ends as Warning.
							scheduleExecutionResultPerHost.Status = schedule.GetCommand() != ScheduleCommand.Test
								? ScheduleStatus.Warning
								: ScheduleStatus.Success;

							scheduleExecutionResultPerHost.Result =
								schedule.GetCommand() != ScheduleCommand.Test
									? ScheduleExecutionResult.ControlActionIsNotDefined
									: ScheduleExecutionResult.ControlActionIsNotDefinedAndCommandIsTest;

							scheduleExecutionResultPerHosts.TryAdd(confirmationTimer, scheduleExecutionResultPerHost);

							await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionPerHostFinished,
								new ScheduleExecutionPerHostFinishedEventArg(schedule, scheduleExecutionResultPerHost))
								.ConfigureAwait(false);
						}
					}
					else
					{
						//хост можно считать проверенным
						confirmationTimer.Dispose();

						var scheduleExecutionResultPerHost = new ScheduleExecutionResultPerHost(
							host,
							Timeout.InfiniteTimeSpan,
							Timeout.InfiniteTimeSpan,
							scheduledActionResult.AttachmentId,
							true,
							scheduledActionResult.CustomData);

						// A result carrying ErrorResult is expected to carry ErrorStatus too,
						// because both are read with .Value.
						scheduleExecutionResultPerHost.Status = scheduledActionResult.ErrorStatus.Value;
						scheduleExecutionResultPerHost.Result = scheduledActionResult.ErrorResult.Value;
						scheduleExecutionResultPerHosts.TryAdd(confirmationTimer, scheduleExecutionResultPerHost);

						await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionPerHostFinished,
							new ScheduleExecutionPerHostFinishedEventArg(schedule, scheduleExecutionResultPerHost))
							.ConfigureAwait(false);
					}
				}
				else
				{
					//хост можно считать проверенным
					confirmationTimer.Dispose();

					var scheduleExecutionResultPerHost = new ScheduleExecutionResultPerHost(
						host,
						Timeout.InfiniteTimeSpan,
						Timeout.InfiniteTimeSpan,
						null,
						true);

					// A factory that returns no action for this host, schedule and profile ends
					// the host as Warning with ActionIsNotExecuted.
					scheduleExecutionResultPerHost.Status = ScheduleStatus.Warning;
					scheduleExecutionResultPerHost.Result = ScheduleExecutionResult.ActionIsNotExecuted;
					scheduleExecutionResultPerHosts.TryAdd(confirmationTimer, scheduleExecutionResultPerHost);

					await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionPerHostFinished,
						new ScheduleExecutionPerHostFinishedEventArg(schedule, scheduleExecutionResultPerHost))
						.ConfigureAwait(false);
				}
			}
			else
			{
				//хост можно считать проверенным
				confirmationTimer.Dispose();

				var scheduleExecutionResultPerHost =
					new ScheduleExecutionResultPerHost(host, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan, null, true);

				// A missing profile is the only case in this method that ends a host as Error
				// before any action runs.
				scheduleExecutionResultPerHost.Status = ScheduleStatus.Error;
				scheduleExecutionResultPerHost.Result = ScheduleExecutionResult.ProfileNotFound;
				scheduleExecutionResultPerHosts.TryAdd(confirmationTimer, scheduleExecutionResultPerHost);

				await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionPerHostFinished,
					new ScheduleExecutionPerHostFinishedEventArg(schedule, scheduleExecutionResultPerHost))
					.ConfigureAwait(false);
			}

			return needToWaitConfirmations;
		}

		/// <summary>
		/// Tick handler of a confirmation timer. It finds the run that owns the timer by scanning
		/// _confirmations, then the schedule entity with that id that is InExecution and still
		/// contains the host. If either is not found, nothing happens and the timer is not
		/// re-armed. Otherwise the action is rebuilt from the current profile so its ControlAction
		/// can run.
		/// </summary>
		private async Task OnHostConfirmationExecution(SequentialTimer confirmationTimer)
		{
			ScheduleExecutionResultPerHost scheduleExecutionResultPerHost = null;
			ScheduleEntity schedule = null;
			List<ScheduleExecutionResultPerHost> confirmationsPerSchedule = null;

			foreach (KeyValuePair<int, ConcurrentDictionary<SequentialTimer, ScheduleExecutionResultPerHost>> scheduleConfirmations
				in _confirmations)
			{
				if (scheduleConfirmations.Value.TryGetValue(confirmationTimer, out scheduleExecutionResultPerHost))
				{
					// The list is taken before the check so that CloseHostConfirmation can test
					// whether every host of this run is done.
					confirmationsPerSchedule = scheduleConfirmations.Value.Values.ToList();

					KeyValuePair<SequentialTimer, ScheduleEntity> pair = _schedules.FirstOrDefault(x =>
						x.Value.Id == scheduleConfirmations.Key &&
						x.Value.GetState() == ScheduleState.InExecution &&
						x.Value.Hosts.Any(y => y.Id == scheduleExecutionResultPerHost.Host.Id));

					if (pair.Equals(default(KeyValuePair<SequentialTimer, ScheduleEntity>)))
						//скорее всего прозошло обновление расписания согласно UI, в таком случае уже имеем пустые ссылки на SequentialTimer
						break;

					schedule = pair.Value;

					break;
				}
			}

			if (scheduleExecutionResultPerHost != null && schedule != null)
			{
				ProfileInfo profile = await _profileService.TryFindProfile(
					scheduleExecutionResultPerHost.Host.Model.Id,
					scheduleExecutionResultPerHost.Host.ProfileId,
					true)
					.ConfigureAwait(false);

				if (profile != null)
				{
					IScheduledAction scheduledAction =
						_scheduledActionFactory.Create(scheduleExecutionResultPerHost.Host, schedule, profile);

					if (scheduledAction != null)
					{
						if (scheduledAction.ControlAction != null)
						{
							bool? runControlActionResult = null;

							try
							{
								runControlActionResult = await scheduledAction.ControlAction().ConfigureAwait(false);
							}
							catch (Exception e)
							{
								_log.Error(e);
							}

							// A true result closes the host as Success. A false result or an
							// exception leaves the host open while checks remain within its
							// maximum check time.
							if (runControlActionResult.HasValue && runControlActionResult.Value)
							{
								//проверка прошла успешно
								await CloseHostConfirmation(confirmationTimer, scheduleExecutionResultPerHost, ScheduleStatus.Success,
										ScheduleExecutionResult.ActionResultSuccess, schedule, confirmationsPerSchedule)
									.ConfigureAwait(false);
							}
							else
							{
								TimeSpan nextExecutionTimeout =
									scheduleExecutionResultPerHost.GetDifferenceBetweenNextExecutionTimeAndNow();

								// An infinite span means no check time is left, and the host
								// closes as Error. The result is ActionResultWarning if the
								// control returned false, or ActionResultTimeout if it threw. A
								// finite span re-arms the timer for the next check.
								if (nextExecutionTimeout == Timeout.InfiniteTimeSpan)
								{
									ScheduleExecutionResult result = runControlActionResult.HasValue
										? ScheduleExecutionResult.ActionResultWarning
										: ScheduleExecutionResult.ActionResultTimeout;

									await CloseHostConfirmation(confirmationTimer, scheduleExecutionResultPerHost,
											ScheduleStatus.Error,
											result, schedule, confirmationsPerSchedule)
										.ConfigureAwait(false);
								}
								else
								{
									//ждем следующей проверки
									confirmationTimer.ChangeTimeout(nextExecutionTimeout);
								}
							}
						}
						else
						{
							//хост можно считать проверенным
							await CloseHostConfirmation(confirmationTimer, scheduleExecutionResultPerHost,
									ScheduleStatus.Warning,
									ScheduleExecutionResult.ControlActionIsNotDefined, schedule, confirmationsPerSchedule)
								.ConfigureAwait(false);
						}
					}
					else
					{
						//хост можно считать проверенным
						await CloseHostConfirmation(confirmationTimer, scheduleExecutionResultPerHost,
								ScheduleStatus.Warning,
								ScheduleExecutionResult.ActionIsNotSupported, schedule, confirmationsPerSchedule)
							.ConfigureAwait(false);
					}
				}
				else
				{
					//хост можно считать проверенным
					await CloseHostConfirmation(confirmationTimer, scheduleExecutionResultPerHost, ScheduleStatus.Error,
							ScheduleExecutionResult.ProfileNotFound, schedule, confirmationsPerSchedule)
						.ConfigureAwait(false);
				}
			}
		}

		/// <summary>
		/// Marks the host completed and retires its timer before raising the host finished event.
		/// When every result in the run is completed, the run's entry is removed, the run finished
		/// event is raised, and the awaiter is released last so OnScheduleExecution can resume and
		/// re-arm the schedule.
		/// </summary>
		private async Task CloseHostConfirmation(SequentialTimer confirmationTimer,
			ScheduleExecutionResultPerHost scheduleExecutionResultPerHost,
			ScheduleStatus scheduleStatusPerHost, ScheduleExecutionResult result, ScheduleEntity schedule,
			List<ScheduleExecutionResultPerHost> scheduleConfirmations)
		{
			scheduleExecutionResultPerHost.Status = scheduleStatusPerHost;
			scheduleExecutionResultPerHost.Result = result;
			scheduleExecutionResultPerHost.Completed = true;

			confirmationTimer.Tick -= OnHostConfirmationExecution;
			confirmationTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
			confirmationTimer.Dispose();

			await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionPerHostFinished,
				new ScheduleExecutionPerHostFinishedEventArg(schedule, scheduleExecutionResultPerHost)).ConfigureAwait(false);

			if (scheduleConfirmations.All(x => x.Completed))
			{
				ScheduleStatus scheduleStatus = AggregateScheduleStatusesFromAllHosts(scheduleConfirmations);
				_confirmations.TryRemove(schedule.Id, out _);

				await AsyncEventRaiser.SafeRaiseSequentiallyAsync(ScheduleExecutionFinished,
					new ScheduleExecutionFinishedEventArg(schedule, scheduleStatus, scheduleConfirmations)).ConfigureAwait(false);

				if (_scheduleConfirmationAwaiters.TryRemove(schedule.Id, out SemaphoreSlim scheduleConfirmationAwaiter))
				{
					scheduleConfirmationAwaiter.Release();
				}
			}
		}

		/// <summary>
		/// Error outranks Warning, which outranks Success. Statuses [Success, Warning, Success]
		/// give Warning, [Warning, Error] gives Error, and an empty list gives Success.
		/// </summary>
		private ScheduleStatus AggregateScheduleStatusesFromAllHosts(List<ScheduleExecutionResultPerHost> scheduleConfirmations)
		{
			ScheduleStatus scheduleStatus = ScheduleStatus.Success;

			if (scheduleConfirmations.Any(x => x.Status == ScheduleStatus.Error))
			{
				scheduleStatus = ScheduleStatus.Error;
			}
			else if (scheduleConfirmations.Any(x => x.Status == ScheduleStatus.Warning))
			{
				scheduleStatus = ScheduleStatus.Warning;
			}

			return scheduleStatus;
		}

		#region event handlers

		/// <summary>
		/// A newly created schedule gets its own timer, exactly like one loaded at startup.
		/// </summary>
		private Task OnScheduleCreated(ScheduleEntity schedule)
		{
			return RunSchedule(schedule);
		}

		/// <summary>
		/// The entity is swapped only if the stored value is still the one just found, a check made
		/// by TryUpdate. Any pending confirmations are cancelled, and the schedule is reconfigured
		/// on its existing timer. An unknown id does nothing.
		/// </summary>
		private Task OnScheduleUpdated(ScheduleEntity schedule)
		{
			KeyValuePair<SequentialTimer, ScheduleEntity> pair =
				_schedules.FirstOrDefault(x => x.Value.Id == schedule.Id);

			if (!pair.Equals(default(KeyValuePair<SequentialTimer, ScheduleEntity>)))
			{
				if (_schedules.TryUpdate(pair.Key, schedule, pair.Value))
				{
					TerminateAndRemoveScheduleConfirmations(schedule);

					return ConfigureSchedule(schedule, pair.Key);
				}
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Pending confirmations are cancelled first. Then the tick handler is detached, the timer
		/// is set to an infinite timeout, disposed and removed, so a run still waiting ends without
		/// re-arming.
		/// </summary>
		private Task OnScheduleDeleted(ScheduleEntity schedule)
		{
			KeyValuePair<SequentialTimer, ScheduleEntity> pair =
				_schedules.FirstOrDefault(x => x.Value.Id == schedule.Id);

			if (!pair.Equals(default(KeyValuePair<SequentialTimer, ScheduleEntity>)))
			{
				TerminateAndRemoveScheduleConfirmations(schedule);

				pair.Key.Tick -= OnScheduleExecution;
				pair.Key.ChangeTimeout(Timeout.InfiniteTimeSpan);
				pair.Key.Dispose();
				_schedules.TryRemove(pair.Key, out _);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// Unlike CloseHostConfirmation, this retires every confirmation timer of the run without
		/// raising any per-host or run finished events. Releasing the awaiter lets a waiting
		/// OnScheduleExecution reach its end.
		/// </summary>
		private void TerminateAndRemoveScheduleConfirmations(ScheduleEntity schedule)
		{
			if (_confirmations.TryRemove(schedule.Id, out ConcurrentDictionary<SequentialTimer, ScheduleExecutionResultPerHost> scheduleConfirmations))
			{
				foreach (KeyValuePair<SequentialTimer, ScheduleExecutionResultPerHost> scheduleConfirmation in scheduleConfirmations)
				{
					SequentialTimer confirmationTimer = scheduleConfirmation.Key;
					confirmationTimer.Tick -= OnHostConfirmationExecution;
					confirmationTimer.ChangeTimeout(Timeout.InfiniteTimeSpan);
					confirmationTimer.Dispose();
				}
			}

			if (_scheduleConfirmationAwaiters.TryRemove(schedule.Id, out SemaphoreSlim scheduleConfirmationAwaiter))
			{
				scheduleConfirmationAwaiter.Release();
			}
		}

		/// <summary>
		/// LastStartTime is stamped in UTC and the state set on the entity itself before the model
		/// is built and saved.
		/// </summary>
		private Task MarkScheduleAsExecutingAndUpdateLastExecutionTime(ScheduleEntity schedule)
		{
			schedule.LastStartTime = DateTime.UtcNow;
			schedule.SetState(ScheduleState.InExecution);

			ScheduleModel scheduleModel = schedule.ToModel();

			return _scheduleService.UpdateSilent(scheduleModel, true, true);
		}

		private Task MarkScheduleAsScheduled(ScheduleEntity schedule)
		{
			schedule.SetState(ScheduleState.Scheduled);

			ScheduleModel scheduleModel = schedule.ToModel();

			return _scheduleService.UpdateSilent(scheduleModel, false, true);
		}

		/// <summary>
		/// The state is checked and changed on the model built from the entity, and a write happens
		/// only when the model is not already Stopped. This path saves with Update, while the other
		/// two state changes use UpdateSilent.
		/// </summary>
		private Task TryMarkScheduleAsStopped(ScheduleEntity schedule)
		{
			ScheduleModel scheduleModel = schedule.ToModel();

			if (scheduleModel.State != ScheduleState.Stopped)
			{
				scheduleModel.State = ScheduleState.Stopped;

				return _scheduleService.Update(scheduleModel, false, true);
			}

			return Task.CompletedTask;
		}

		/// <summary>
		/// The message content is not read. Only schedules in Scheduled state get a new timeout; a
		/// schedule that is running is re-armed when its run ends.
		/// </summary>
		private async void OnDateTimeChanged(string obj)
		{
			foreach (KeyValuePair<SequentialTimer, ScheduleEntity> schedule in _schedules.Where(
				x => x.Value.GetState() == ScheduleState.Scheduled))
			{
				await ConfigureSchedule(schedule.Value, schedule.Key).ConfigureAwait(false);
			}
		}

		#endregion
	}
}
