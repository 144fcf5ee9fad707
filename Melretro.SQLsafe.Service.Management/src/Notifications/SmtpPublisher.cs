/*
 * Queues alert messages and sends them by SMTP on its own background thread, which starts as soon
 * as the object is constructed. A queue wrapper holds the pending messages, and each message
 * tracks its delivery attempts. A helper removes duplicate addresses, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Management;

using Callbacks;
using Contracts;

namespace Notifications
{
    internal sealed partial class SmtpPublisher : IOperationSink
    {
        private readonly MessageQueue m_queue;
        /// <summary>
        /// The two sleep settings are volatile, so a change made on another thread is seen by the
        /// worker thread.
        /// </summary>
        private volatile int m_sleepRetry;
        private volatile int m_sleepUnsent;
        private readonly Thread m_thread;

        public SmtpPublisher()
        {
            m_queue = new MessageQueue();
            m_sleepRetry = 1;
            m_sleepUnsent = 60;

            m_thread = new Thread(Run);
            m_thread.Name = "SmtpPublisherWorker";
            // As a background thread it does not keep the process alive when the service exits.
            m_thread.IsBackground = true;
            m_thread.Start();
        }

        private static IEnumerable<string> DistinctAddresses(IEnumerable<string> source)
        {
            // Only the first spelling of an address is kept. A null address makes ContainsKey
            // throw.
            Dictionary<string, string> seenAddresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string currentAddress in source)
            {
                if (seenAddresses.ContainsKey(currentAddress))
                    continue;
                seenAddresses.Add(currentAddress, currentAddress);
                yield return currentAddress;
            }
        }

        #region Messages

        private sealed class QueuedMessage
        {
            public readonly string address;
            public readonly string subject;
            public readonly string body;
            /// <summary>
            /// Volatile, so reads on other threads see the latest count.
            /// </summary>
            public volatile int attempts;
            public DateTime lastAttempt;

            public QueuedMessage(string address, string subject, string body)
            {
                this.address = address;
                this.subject = subject;
                this.body = body;
                attempts = 0;
                // MinValue marks a message that has not been tried yet.
                lastAttempt = DateTime.MinValue;
            }
        }

        #endregion Messages

        private sealed partial class MessageQueue
        {
            #region Fields

            private readonly Sync<Queue<QueuedMessage>> queue;
            /// <summary>
            /// A lock object separate from the Sync wrapper's own.
            /// </summary>
            private readonly object sync;

            #endregion Fields

            #region Constructors

            public MessageQueue()
            {
                queue = new Sync<Queue<QueuedMessage>>(new Queue<QueuedMessage>());
                sync = new object();
            }

            #endregion Constructors
        }
    }
}
