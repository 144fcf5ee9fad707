using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;
using Melretro.SQLsafe.Service.Management;

namespace Notifications
{
    internal sealed partial class SmtpPublisher
    {
        /// <summary>
        /// Sends the queued messages with the service's current SMTP settings. A message that cannot
        /// be sent goes back to the end of the queue and is tried again after m_sleepRetry seconds;
        /// while nothing is queued the thread waits up to m_sleepUnsent seconds.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                QueuedMessage message = m_queue.Dequeue(TimeSpan.FromSeconds(m_sleepUnsent));
                if (message == null)
                    continue;

                try
                {
                    SmtpNotificationSettings settings = ServiceCore.Service.Configuration.SmtpSettings;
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
                    Logger.DebugFormat("Could not send an alert to {0} (attempt {1}).  {2}", message.address, message.attempts, ex.Message);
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
