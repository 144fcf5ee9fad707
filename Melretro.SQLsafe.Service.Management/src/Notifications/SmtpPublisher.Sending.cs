using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Service.Management;

using Contracts;

namespace Notifications
{
    internal sealed partial class SmtpPublisher
    {
        /// <summary>Takes the reports while the configuration has e-mail alerts turned on.</summary>
        public bool Accepts(ManagementServiceConfig config)
        {
            return config.SmtpSettings.SmtpEnabled;
        }

        /// <summary>Queues one message to each of the report's distinct addresses.</summary>
        public void Publish(ReportGroup report, string body)
        {
            foreach (string address in DistinctAddresses(report.Recipients))
                m_queue.Enqueue(new QueuedMessage(address, report.Subject, body));
        }

        /// <summary>The settings of the last failed attempt.</summary>
        private SmtpNotificationSettings m_failedSettings;

        /// <summary>
        /// Sends the queued messages with the service's current SMTP settings. A message that cannot
        /// be sent stays queued and is tried again once m_sleepUnsent seconds have passed since its
        /// last attempt, or at once when the settings have changed since; after a failed attempt the
        /// thread pauses m_sleepRetry seconds. Why a message could not be sent is logged at its first
        /// failed attempt.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                QueuedMessage message = m_queue.Dequeue(TimeSpan.FromSeconds(m_sleepUnsent));
                if (message == null)
                    continue;

                SmtpNotificationSettings settings = ServiceCore.Service.Configuration.SmtpSettings;
                if (message.attempts > 0 && settings == m_failedSettings && DateTime.Now - message.lastAttempt < TimeSpan.FromSeconds(m_sleepUnsent))
                {
                    m_queue.Enqueue(message);
                    Thread.Sleep(TimeSpan.FromSeconds(m_sleepRetry));
                    continue;
                }

                try
                {
                    SmtpClient client = settings.CreateClient();
                    if (client == null)
                        throw new InvalidOperationException(ManagementMessages.exception_FailedToCreateSmtpClient());

                    using (MailMessage mail = new MailMessage())
                    {
                        mail.From = new MailAddress(settings.MessageReplyToAddress, settings.MessageSenderName);
                        mail.To.Add(message.address);
                        mail.Subject = message.subject;
                        mail.Body = message.body;
                        mail.Priority = settings.MessagePriority;
                        client.Send(mail);
                    }
                }
                catch (Exception ex)
                {
                    message.attempts++;
                    message.lastAttempt = DateTime.Now;
                    m_failedSettings = settings;
                    string text = string.Format("An alert to {1} could not be sent (attempt {2}); it stays queued and is tried again in {3} seconds.  {4}  (Subject: {0})",
                        message.subject, message.address, message.attempts, m_sleepUnsent, ex.Message);
                    if (message.attempts == 1)
                        Logger.Warn(text);
                    else
                        Logger.Debug(text);
                    m_queue.Enqueue(message);
                    Thread.Sleep(TimeSpan.FromSeconds(m_sleepRetry));
                }
            }
        }

        private sealed partial class MessageQueue
        {
            public void Enqueue(QueuedMessage message)
            {
                lock (sync)
                {
                    queue.SyncValue.Enqueue(message);
                    Monitor.Pulse(sync);
                }
            }

            /// <summary>Takes the first message, waiting up to <paramref name="wait"/>; null if none came.</summary>
            public QueuedMessage Dequeue(TimeSpan wait)
            {
                lock (sync)
                {
                    Queue<QueuedMessage> messages = queue.SyncValue;
                    if (messages.Count == 0)
                        Monitor.Wait(sync, wait);
                    return messages.Count == 0 ? null : messages.Dequeue();
                }
            }
        }
    }
}
