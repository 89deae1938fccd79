using MelviLin.models.events;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelviLin.dal
{
    /// <summary>
    /// Reads and writes the cached events through one DatabaseContext; dispose it to close the
    /// connection.
    /// </summary>
    public class EventDataAdapter : IDisposable
    {
        private readonly DatabaseContext context = new DatabaseContext();

        public void Insert(AccessEvent accessEvent)
        {
            context.AccessEvent.Add(accessEvent);
            context.SaveChanges();
        }

        public void Insert(SecurityEvent securityEvent)
        {
            context.SecurityEvent.Add(securityEvent);
            context.SaveChanges();
        }

        /// <summary>
        /// Newest first, so that of several swipes of one badge the newest is read first.
        /// </summary>
        public List<AccessEvent> GetAccessEvents(int count)
        {
            return context.AccessEvent.OrderByDescending(e => e.Id).Take(count).ToList();
        }

        /// <summary>
        /// Oldest first.
        /// </summary>
        public List<SecurityEvent> GetSecurityEvents(int count)
        {
            return context.SecurityEvent.OrderBy(e => e.Id).Take(count).ToList();
        }

        public void Delete(List<AccessEvent> accessEvents)
        {
            context.AccessEvent.RemoveRange(accessEvents);
            context.SaveChanges();
        }

        public void Delete(List<SecurityEvent> securityEvents)
        {
            context.SecurityEvent.RemoveRange(securityEvents);
            context.SaveChanges();
        }

        public void Dispose()
        {
            context.Dispose();
        }
    }
}
