/*
 * Dispatches events synchronously. Each send records the event under its runtime type, then takes
 * a snapshot of the responders. Each responder is handled outside the lock, so a responder may
 * register or unregister others while a send is under way. One registered during a send does not
 * hear it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalveVio.Core.Events
{
    /// <summary>
    /// Hands every sent event to each registered responder, in the order they registered, and
    /// remembers the last event sent of each type.
    /// </summary>
    public class EventsManager : MonoBehaviour
    {
        private static EventsManager _instance;
        public static EventsManager Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<EventsManager>();
                }
                return _instance;
            }
        }

        /// <summary>
        /// Also serves as the lock for both collections.
        /// </summary>
        private readonly List<IEventResponder> responders = new List<IEventResponder>();
        /// <summary>
        /// Keyed by the event's exact runtime type, so an event is found only under its own class,
        /// not under a base class.
        /// </summary>
        private readonly Dictionary<Type, BaseEvent> lastSentEvents = new Dictionary<Type, BaseEvent>();

        /// <summary>
        /// A second register of the same responder keeps its first place; unregistering one not
        /// held does nothing.
        /// </summary>
        public void RegisterResponder(IEventResponder responder, bool register = true)
        {
            lock (responders)
            {
                if (!register)
                {
                    responders.Remove(responder);
                }
                else if (!responders.Contains(responder))
                {
                    responders.Add(responder);
                }
            }
        }

        public void SendEvent(BaseEvent baseEvent)
        {
            IEventResponder[] toNotify;
            lock (responders)
            {
                lastSentEvents[baseEvent.GetType()] = baseEvent;
                toNotify = responders.ToArray();
            }

            foreach (IEventResponder responder in toNotify)
            {
                // A responder removed by an earlier one during this send no longer hears it.
                bool stillRegistered;
                lock (responders)
                {
                    stillRegistered = responders.Contains(responder);
                }
                if (stillRegistered)
                {
                    responder.HandleEvent(baseEvent);
                }
            }
        }

        public T GetLastSentEvent<T>() where T : BaseEvent
        {
            lock (responders)
            {
                // Null until an event of exactly type T has been sent.
                return lastSentEvents.TryGetValue(typeof(T), out BaseEvent sent) ? (T)sent : null;
            }
        }
    }
}
