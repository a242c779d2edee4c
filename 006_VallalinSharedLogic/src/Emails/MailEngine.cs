/*
 * Sends queued e-mails from the repository on one timer and purges old ones on another, with one
 * semaphore so the two jobs never overlap. SMTP settings are cached, and Redis notifications for
 * settings changes or a full backup restore clear the cache so the next tick reloads it. Each send
 * attempt updates the entity's status, try count and next retry time, and the changed entities are
 * saved after the batch. A static SendEmail sends a single message directly, outside the queue.
 */
using Vallalin.Common.ApiModels;
using Vallalin.Common.Enums;
using Vallalin.Common.Threading;
using Vallalin.Dal.DB.Entities;
using Vallalin.Dal.Redis;
using Vallalin.Dal.Redis.Repositories;
using Vallalin.Dal.Repositories;
using Vallalin.Dal.Repositories.EmailMessage;
using Vallalin.SharedLogic.Services;
using Vallalin.SharedLogic.SystemEvent.Trackers;
using log4net;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Vallalin.SharedLogic.Emails;

public class MailEngine : IDisposable
{
    /// <summary>
    /// Subscribes at construction so that settings changes made before Run is called still clear
    /// the cache.
    /// </summary>
    public MailEngine(SmtpSettingsService smtpSettingsService, EmailMessageRepository emailMessageRepository, AttachmentService attachmentService, RedisPubSubRepository redisPubSubRepository, EmailFailureTracker emailFailureTracker)
    {
        _smtpSettingsService = smtpSettingsService;
        _emailMessageRepository = emailMessageRepository;
        _attachmentService = attachmentService;
        _emailFailureTracker = emailFailureTracker;

        redisPubSubRepository.Sub<string>(SmtpSettingsNotificationChannels.SettingsChanged, OnSmtpSettingsChanged);
        redisPubSubRepository.Sub<string>(CacheInvalidationRedisChannels.BackupRestore, OnBackupRestore);
    }

    /// <summary>
    /// Timers are created only here, which is why DisposeTimer tolerates null timers when Run was
    /// never called.
    /// </summary>
    public void Run()
    {
        _sendEmailsTimer = new SequentialTimer();
        _deleteEmailsTimer = new SequentialTimer();

        RunTimer(_sendEmailsTimer, OnSendEmailsTimerTick, TimeSpan.FromSeconds(EmailConfig.TimerSendIntervalInSeconds));
        RunTimer(_deleteEmailsTimer, OnDeleteEmailsTimerTick, TimeSpan.FromHours(EmailConfig.TimerDeleteIntervalInHours));
    }

    public void Dispose()
    {
        DisposeTimer(_sendEmailsTimer, OnSendEmailsTimerTick);
        DisposeTimer(_deleteEmailsTimer, OnDeleteEmailsTimerTick);

        _semaphoreSlim.Dispose();
    }

    /// <summary>
    /// When sending is disabled the tick returns without touching the queue or the failure tracker.
    /// </summary>
    private async Task OnSendEmailsTimerTick(SequentialTimer arg)
    {
        SmtpSettingsModel settings = await GetSmtpSettings().ConfigureAwait(false);
        if (settings.EnableSmtp)
        {
            try
            {
                await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

                var emails = await _emailMessageRepository.GetEmailsToBeSent(EmailConfig.CreateDateTimeoutToBeSentInHours).ConfigureAwait(false);
                if (emails.Any())
                {
                    // One SMTP connection and one login serve the whole batch. A connect or
                    // authentication failure throws before any e-mail is processed, so no entity
                    // state changes on that tick.
                    using (var client = new SmtpClient())
                    {
                        await client.ConnectAsync(settings.Address, settings.Port, settings.EnableSsl).ConfigureAwait(false);
                        await client.AuthenticateAsync(settings.Username, settings.Password).ConfigureAwait(false);

                        foreach (var email in emails)
                        {
                            await ProcessEmail(email, client, settings).ConfigureAwait(false);
                        }

                        await client.DisconnectAsync(true).ConfigureAwait(false);
                    }

                    // Saves the status, try count and timing fields that ProcessEmail set on each
                    // entity, after the connection is closed.
                    await _emailMessageRepository.Update(emails).ConfigureAwait(false);
                }
            }
            finally
            {
                _semaphoreSlim.Release();

                // Runs whether or not the batch threw, after the semaphore is released.
                await _emailFailureTracker.Process().ConfigureAwait(false);
            }
        }
    }

    private async Task OnDeleteEmailsTimerTick(SequentialTimer arg)
    {
        try
        {
            await _semaphoreSlim.WaitAsync().ConfigureAwait(false);

            var emailsToBeDeleted = await _emailMessageRepository.GetEmailsToBeDeleted(EmailConfig.CreateDateTimeoutToBeDeletedInHours).ConfigureAwait(false);
            if (emailsToBeDeleted.Any())
            {
                await _emailMessageRepository.Delete(emailsToBeDeleted).ConfigureAwait(false);
            }
        }
        finally
        {
            _semaphoreSlim.Release();
        }
    }

    /// <summary>
    /// Sends one message immediately with the given settings, bypassing the queue, entity state and
    /// failure tracker. An authentication error mentioning "Unrecognized authentication type" is
    /// only logged, and sending is still attempted without a login. Other errors are logged and
    /// rethrown in the form ProcessSmtpClientException gives them.
    /// </summary>
    public static async Task SendEmail(SmtpSettingsModel settings, MimeMessage emailMessage)
    {
        using var client = new SmtpClient();

        try
        {
            await client.ConnectAsync(settings.Address, settings.Port, settings.EnableSsl).ConfigureAwait(false);

            await client.AuthenticateAsync(settings.Username, settings.Password).ConfigureAwait(false);
        }
        catch (AuthenticationException e)
        {
            // Suppress Office365 specific exceptions
            if (e.Message.Contains("Unrecognized authentication type"))
            {
                _log.Error("Supressed error: " + e.Message);
            }
            else
            {
                _log.Error(e);
                throw ProcessSmtpClientException(e);
            }
        }
        catch (Exception e)
        {
            _log.Error(e);
            throw ProcessSmtpClientException(e);
        }

        try
        {
            await SendEmailInternal(client, emailMessage).ConfigureAwait(false);
            await client.DisconnectAsync(true).ConfigureAwait(false);
        }
        catch(Exception e)
        {
            _log.Error(e);
            throw ProcessSmtpClientException(e);
        }
    }

    /// <summary>
    /// Maps known socket error texts and any authentication failure to short host, port or
    /// credential messages. Any other exception is returned unchanged. The matching depends on the
    /// exact English message wording.
    /// </summary>
    private static Exception ProcessSmtpClientException(Exception e)
    {
        if (e is SocketException)
        {
            if (e.Message.Contains("No such host is known"))
            {
                return new Exception("Incorrect SMTP Host");
            }

            if (e.Message.Contains("A socket operation was attempted to an unreachable network"))
            {
                return new Exception("Incorrect SMTP Port");
            }

            return e;
        }

        if (e is AuthenticationException)
        {
            return new Exception("Incorrect SMTP Username or password");
        }

        return e;
    }

    private static async Task SendEmailInternal(SmtpClient client, MimeMessage emailMessage)
    {
        await client.SendAsync(emailMessage);
    }

    /// <summary>
    /// The recipient address is used as both display name and address. A failed attachment load
    /// counts as a failed attempt and nothing is sent. A missing attachment (null) sends the mail
    /// without it.
    /// </summary>
    private async Task ProcessEmail(EmailMessageEntity email, SmtpClient smtpClient, SmtpSettingsModel settings)
    {
        bool isSent = false;

        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(settings.SenderName, settings.SenderAddress));
        message.To.Add(new MailboxAddress(email.MailTo, email.MailTo));
        message.Subject = email.Subject;

        var builder = new BodyBuilder();

        if (email.IsBodyHtml)
        {
            builder.HtmlBody = email.Body;
            
        }
        else
        {
            builder.TextBody = email.Body;
        }

        if (email.AttachmentId != null)
        {
            try
            {
                var attachment = await _attachmentService.Get(email.AttachmentId.Value).ConfigureAwait(false);
                if (attachment != null)
                {
                    builder.Attachments.Add(attachment.FileName, attachment.Content, ContentType.Parse(attachment.ContentType));
                }
            }
            catch (Exception e)
            {
                _log.Error(e);
                UpdateEmailState(email, false);
                return;
            }
        }

        message.Body = builder.ToMessageBody();

        try
        {
            await SendEmailInternal(smtpClient, message).ConfigureAwait(false);
            isSent = true;
            _log.Info($"Email to {email.MailTo} with id {email.Id} is sent");
        }
        catch (Exception e)
        {
            // Send errors are only logged here, so one failing recipient does not stop the rest of
            // the batch.
            e = ProcessSmtpClientException(e);
            _log.Error(e);
        }

        UpdateEmailState(email, isSent);
    }

    /// <summary>
    /// A success also increments TryCount. Each failure below the limit increments TryCount and
    /// waits 2^TryCount × 200 seconds: from 0 the next try is after 400 s, then 800, 1600, 3200 and
    /// 6400. With the default limit of 5, the failure at TryCount 5 sets Failed without scheduling
    /// another try.
    /// </summary>
    private void UpdateEmailState(EmailMessageEntity email, bool isSent)
    {
        var date = DateTime.UtcNow;

        if (isSent)
        {
            email.Status = EmailMessageStatus.Sent.ToString();
            email.SentTime = date;

            email.NextTryTime = null;
            email.TryCount++;

            _emailFailureTracker.AddSuccess();
        }
        else
        {
            if (email.TryCount < EmailConfig.SendTryCount)
            {
                email.TryCount += 1;
                email.NextTryTime = date.AddSeconds(Convert.ToDouble(Math.Pow(2, email.TryCount) * 200));
            }
            else
            {
                email.Status = EmailMessageStatus.Failed.ToString();
            }

            _emailFailureTracker.AddFailure();
        }

        email.LastTryTime = date;
    }

    private void RunTimer(SequentialTimer timer, Func<SequentialTimer, Task> handler, TimeSpan interval)
    {
        timer.Tick += handler;
        timer.ChangeTimeout(interval);
    }

    /// <summary>
    /// Stops the timer before unsubscribing and disposing it, so no tick is scheduled while it is
    /// torn down.
    /// </summary>
    private void DisposeTimer(SequentialTimer timer, Func<SequentialTimer, Task> handler)
    {
        if (timer != null)
        {
            timer.ChangeTimeout(Timeout.InfiniteTimeSpan);
            timer.Tick -= handler;
            timer.Dispose();
        }
    }

    /// <summary>
    /// Loads settings only when the cache is empty. A reset by the handlers below between the check
    /// and the return can make this return null.
    /// </summary>
    private async ValueTask<SmtpSettingsModel> GetSmtpSettings()
    {
        if (_cachedSmtpSettings == null)
        {
            var settings = await _smtpSettingsService.GetSettings(true).ConfigureAwait(false);
            Interlocked.Exchange(ref _cachedSmtpSettings, settings);
        }

        return _cachedSmtpSettings;
    }

    private void OnSmtpSettingsChanged(string obj)
    {
        Interlocked.Exchange(ref _cachedSmtpSettings, null);
    }

    /// <summary>
    /// Only a message that parses case-insensitively as BackupType.All clears the cache. Other
    /// backup types and unparsable text are ignored.
    /// </summary>
    private void OnBackupRestore(string obj)
    {
        if (obj != null && Enum.TryParse(typeof(BackupType), obj, true, out var parsedBackupType) &&
            parsedBackupType is BackupType backupType &&
            backupType == BackupType.All)
        {
            Interlocked.Exchange(ref _cachedSmtpSettings, null);
        }
    }
    private static readonly ILog _log = LogManager.GetLogger(typeof(MailEngine));

    /// <summary>
    /// Count 1 makes send and delete ticks mutually exclusive.
    /// </summary>
    private readonly SemaphoreSlim _semaphoreSlim = new(1, 1);

    private readonly SmtpSettingsService _smtpSettingsService;
    private readonly EmailMessageRepository _emailMessageRepository;

    private readonly AttachmentService _attachmentService;
    private readonly EmailFailureTracker _emailFailureTracker;

    private SequentialTimer _sendEmailsTimer;
    private SequentialTimer _deleteEmailsTimer;

    private SmtpSettingsModel _cachedSmtpSettings = null;
}
