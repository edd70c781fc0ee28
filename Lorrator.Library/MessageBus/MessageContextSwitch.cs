/*
 * Keeps message packages under Guid keys, starts and stops them as a group, and routes bus
 * messages through a BusRouter. Each constructor links the two both ways by storing itself in the
 * router's Package. RouteMessage lets dynamic binding choose the router's Visit overload from the
 * runtime type of the message's Destination, so every destination type needs a matching overload
 * on the router. Start and Stop act only on packages added before they are called.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using Lorrator.Library.Interfaces.Bus;
using Lorrator.Library.DataEntities.Messages.Bus;
using TP.Library.Helpers;

namespace Lorrator.Library.MessageBus
{
    public class MessageContextSwitch : IMessageContextSwitch
    {
        public bool TraceInformation { get; set; }

        private BusRouter router;

        private string name;
        

        /// <summary>
        /// Keys must be unique: Add throws ArgumentException for a repeated identifier. Null
        /// packages are accepted, and Start and Stop skip them.
        /// </summary>
        private Dictionary<Guid, IMessagePackage> messageBusSolderDictionary = new Dictionary<Guid, IMessagePackage>();
        /// <summary>
        /// Has an entry only for identifiers added with a non-empty subscription list; it holds the
        /// list returned by CloneHelper.DeepCopy, not the caller's list.
        /// </summary>
        private Dictionary<Guid, List<Type>> subscriptionDictionary = new Dictionary<Guid, List<Type>>();

        public MessageContextSwitch(BusRouter busRouter)
        {
            this.router = busRouter;
            busRouter.Package = this;
        }

        public MessageContextSwitch(BusRouter busRouter, string name)
        {
            this.router = busRouter;
            busRouter.Package = this;
            this.name = name;
        }

        public void Add(Guid identifier, IMessagePackage messageBusSolder)
        {
            messageBusSolderDictionary.Add(identifier, messageBusSolder);
        }

        /// <summary>
        /// The package is stored before the subscriptions, so a duplicate identifier throws before
        /// anything is added.
        /// </summary>
        public void Add(Guid identifier, IMessagePackage messageBusSolder, List<Type> subscriptions)
        {
            messageBusSolderDictionary.Add(identifier, messageBusSolder);

            if (subscriptions != null && subscriptions.Count != 0)
            {
                List<Type> subscriptionCopy = (List<Type>)CloneHelper.DeepCopy(subscriptions);
                subscriptionDictionary.Add(identifier, subscriptionCopy);
            }
        }

        /// <summary>
        /// Each non-null package is given this switch so it can route messages back through it; the
        /// order follows dictionary enumeration.
        /// </summary>
        public virtual void Start()
        {
            // Start message packages
            foreach (IMessagePackage messageBusSolder in messageBusSolderDictionary.Values)
            {
                if (messageBusSolder != null)
                {
                    messageBusSolder.Start(this);
                }
            }
        }

        public virtual void Stop()
        {
            // Stop packages in order of stop priority
            List<IMessagePackage> sortedPackages = messageBusSolderDictionary.Values.Where(p => p != null).ToList();
            
            // Sorted by ascending StopPriority, so the lowest value stops first; List.Sort is
            // unstable, so packages with equal priority stop in no fixed order.
            sortedPackages.Sort( (x,y) => x.StopPriority.CompareTo(y.StopPriority));

            foreach (IMessagePackage messageBusSolder in sortedPackages)
            {
                if (messageBusSolder != null)
                {
                    // A package that fails to stop is traced, and the rest are still stopped.
                    try
                    {
                        messageBusSolder.Stop();
                    }
                    catch (Exception error)
                    {
                        Trace.WriteLine(string.Format("Problem stopping {0}. {1}", messageBusSolder, error.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Routes the message.
        /// </summary>
        /// <param name="message">The message.</param>
        public void RouteMessage(GenericMessage message)
        {
            // A trace line looks like "<UTC time>: (No name)       : <destination type> : (Empty
            // payload)", with the name and type padded to 15 characters.
            if (TraceInformation)
            {
                string payload = (message.Payload == null) ? "(Empty payload)" : message.Payload.ToString();
                string messageBusName = (name == null) ? "(No name)" : name;
                Type destinationType = message.Destination.GetType();
                Trace.WriteLine(string.Format("{0}: {1,-15} : {2,-15} : {3}", DateTime.UtcNow, messageBusName, destinationType.Name, payload));
            }

            // Dynamic binding picks the Visit overload from the runtime types of both the router
            // and the destination; if no overload fits, the runtime binder throws here.
            dynamic switchRoute = router;
            switchRoute.Visit((dynamic)message.Destination, message);
        }

        /// <summary>
        /// Get a message bus solder
        /// </summary>
        /// <param name="identifier">The identifier.</param>
        /// <returns></returns>
        public IMessagePackage BusSolder(Guid identifier)
        {
            // Returns null for an unknown identifier.
            IMessagePackage messageBusSolder = null;
            messageBusSolderDictionary.TryGetValue(identifier, out messageBusSolder);
            return messageBusSolder;
        }

        /// <summary>
        /// Get a list of message bus solders
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<Guid, IMessagePackage>> MessageBusSolders()
        {
            // Returns a new list on each call, so callers can change it without touching the
            // switch.
            return messageBusSolderDictionary.ToList();
        }

        /// <summary>
        /// Gets the driver for the equipment; the base switch has none.
        /// </summary>
        /// <param name="equipmentIdentifier">The equipment identifier.</param>
        /// <returns></returns>
        public virtual IMessagePackage GetDriver(Guid equipmentIdentifier)
        {
            return null;
        }
    }
}
