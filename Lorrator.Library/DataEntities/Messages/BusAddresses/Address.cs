using System;
using System.Reflection;
using System.Collections.Generic;

namespace Lorrator.Library.DataEntities.Messages.BusAddresses
{
    /// <summary>
    /// A bus destination, identified by its GUID.
    /// </summary>
    [Serializable]
    public abstract class Address
    {
        private static List<Type> derived;
        public Guid AddressID { get; set; }

        public Address(Guid addressID)
        {
            AddressID = addressID;
        }

        /// <summary>
        /// This method will find ALL the concrete classes that are derived from Address, 
        /// This is used by the DataContractSerializer to lookup the valid data types 
        /// that will be sent on the bus.
        /// </summary>
        public static List<Type> Derived()
        {
            // Builds the list lazily without a lock. Two threads starting together may each build
            // their own list.
            if(derived == null)
            {
                List<Type> types = new List<Type>();
                // Only types in this assembly are found, so subclasses defined elsewhere are not
                // picked up for serialisation.
                foreach(Type type in Assembly.GetExecutingAssembly().GetTypes())
                {
                    if(type.IsSubclassOf(typeof(Address)))
                    {
                        types.Add(type);
                    }
                }
                // Published only once it is complete.
                derived = types;
            }
            return derived;
        }
    }
}
