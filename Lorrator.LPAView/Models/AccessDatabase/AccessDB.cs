/*
 * Reads test logs from an Access database file. It opens a connection for a given path, lists the
 * distinct machines in the Log table and returns result rows for a query. ResultsQuery calls back
 * into AddFilter and AddOrdering to turn each filter and ordering object into SQL fragments, and
 * the overload used is picked from the object's runtime type. Initialise must run before any other
 * member, because each of them uses databaseInterface, which stays null until then.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Lorrator.Library.Helpers;
using Lorrator.LPAView.Models.Database;
using Lorrator.StatusLibrary.DataEntities;
using TP.Library.Database;

namespace Lorrator.LPAView.Models.AccessDatabase
{
    /// <summary>
    /// Access implementation of ILPADatabase. Initialise must run first, because every other
    /// member uses databaseInterface.
    /// </summary>
    class AccessDB : ILPADatabase
    {
        /// <summary>
        /// Set only by Initialise; every query and every Format call in this class goes through it.
        /// </summary>
        private IDatabaseInterface databaseInterface;

        public IDatabaseInterface DatabaseInterface
        {
            get { return databaseInterface; }
        }

        internal void Initialise(string fullpath)
        {
            var dbname = new ServerDatabaseName
            {
                ServerName = fullpath,
                DatabaseType = ServerDatabaseName.DatabaseSupplier.Access
            };
            databaseInterface = DatabaseFactory.Produce(dbname);
            // Set right after the interface is produced, so it is in place before GetDevices or
            // Read open a reader.
            databaseInterface.ConnectionParams.Password = "DATABASE_PASSWORD_PLACEHOLDER";
        }

        /// <summary>
        /// Returns machine names in ascending order, one per distinct value, or null when
        /// ExecuteReader returns null; an empty list means the table had no rows.
        /// </summary>
        public List<string> GetDevices()
        {
            var sql = databaseInterface.Format(@"SELECT DISTINCT [Machine] FROM [Log] ORDER BY [Machine]");
            IDataReader dataReader = databaseInterface.ExecuteReader(sql);
            List<string> devices = null;
            if (dataReader != null)
            {
                devices = new List<string>();
                while (dataReader.Read())
                {
                    string machine = dataReader.GetString(0);
                    devices.Add(machine);
                }
                dataReader.Dispose();
            }

            return devices;
        }

        public void AddFilter(ref string topRowsText, ref string whereText, IDBFilter filter)
        {
            // The dynamic cast makes the overload be chosen from the filter's runtime type, so a
            // DBFilterDevice reaches the device overload; any other type falls to the Object
            // overload and leaves both texts unchanged.
            Filter((dynamic) filter, ref topRowsText, ref whereText);
        }

        internal void Filter(Object filter, ref string topRowsText, ref string whereText)
        {
        }

        /// <summary>
        /// Replaces rather than appends, so when two top-rows filters are given the later one wins.
        /// </summary>
        internal void Filter(DBFilterTopRows filter, ref string topRowsText, ref string whereText)
        {
            topRowsText = databaseInterface.Format("TOP {0}", filter.RowCount);
        }

        /// <summary>
        /// The first device filter starts the clause: with whereText empty, the result is " WHERE
        /// [Machine]=" followed by the Format-rendered device value.
        /// </summary>
        internal void Filter(DBFilterDevice filter, ref string topRowsText, ref string whereText)
        {
            if (String.IsNullOrEmpty(whereText))
            {
                whereText = " WHERE";
            }

            whereText = whereText + databaseInterface.Format(" [Machine]={0}", filter.Device);
        }

        public void AddOrdering(ref string orderByText, IDBOrdering ordering)
        {
            // Dispatches on the runtime type as AddFilter does; ordering types with no overload of
            // their own add nothing.
            Ordering((dynamic) ordering, ref orderByText);
        }

        internal void Ordering(Object ordering, ref string orderByText)
        {
        }

        /// <summary>
        /// Starts the clause on the first ordering and puts a comma before each later one, so the
        /// orderings keep their list order.
        /// </summary>
        internal void OrderingPrefix(ref string orderByText)
        {
            if (String.IsNullOrEmpty(orderByText))
            {
                orderByText = " ORDER BY ";
            }
            else
            {
                orderByText = orderByText + ", ";
            }
        }

        internal void OrderingPostfix(ref string orderByText, bool descending)
        {
            if (descending)
            {
                orderByText = orderByText + " DESC";
            }
        }

        /// <summary>
        /// With DateTime then TestNumber, both descending, starting from empty text, the two calls
        /// give " ORDER BY [DateTime] DESC, [TestNumber] DESC".
        /// </summary>
        internal void Ordering(DBOrderingDateTime ordering, ref string orderByText)
        {
            OrderingPrefix(ref orderByText);
            orderByText = orderByText + "[DateTime]";
            OrderingPostfix(ref orderByText, ordering.Descending);
        }

        internal void Ordering(DBOrderingTestNumber ordering, ref string orderByText)
        {
            OrderingPrefix(ref orderByText);
            orderByText = orderByText + "[TestNumber]";
            OrderingPostfix(ref orderByText, ordering.Descending);
        }


        public List<StatusResult> Read(List<IDBFilter> filters, List<IDBOrdering> ordering)
        {
            // Column positions matter: the loop below reads columns 0 to 12 by ordinal, so
            // reordering this list means changing those ordinals too.
            string partialQuery =
                @"[TestNumber], [DateTime], [TestRef], [RH], [Temperature], [TotalCount4], [TotalCount6], [TotalCount14], [TotalCount21], [TotalCount25], [TotalCount38], [TotalCount50], [TotalCount68], [ReferenceID] FROM [Log]";

            ResultsQuery query = new ResultsQuery(partialQuery, filters, ordering);

            IDataReader iDataReader = query.Read(this);

            List<StatusResult> results = null;

            if (iDataReader != null)
            {
                // One entry per TotalCount column in query order, and its length sizes Count, so
                // TotalCount4 lands in Count[0] and TotalCount68 in Count[7].
                int[] iso = new int[]{4, 6, 14, 21, 25, 38, 50, 68};

                results = new List<StatusResult>();
                while (iDataReader.Read())
                {
                    StatusResult statusresult = new StatusResult();

                    // Null TestNumber, DateTime and TestRef become 0, TimestampHelper.Epoch and an
                    // empty string; null RH and Temperature are left at whatever StatusResult's
                    // constructor set.
                    if (iDataReader.IsDBNull(0))
                    {
                        statusresult.TestNumber = 0;
                    }
                    else
                    {
                        statusresult.TestNumber = iDataReader.GetInt32(0);
                    }

                    if (iDataReader.IsDBNull(1))
                    {
                        statusresult.TestDateTime = TimestampHelper.Epoch;
                    }
                    else
                    {
                        statusresult.TestDateTime = iDataReader.GetDateTime(1);
                    }

                    if (iDataReader.IsDBNull(2))
                    {
                        statusresult.Reference = String.Empty;
                    }
                    else
                    {
                        statusresult.Reference = iDataReader.GetString(2);
                    }

                    if (!iDataReader.IsDBNull(3)) // RH
                    {
                        statusresult.RH = iDataReader.GetDouble(3);
                    }

                    if (!iDataReader.IsDBNull(4)) //  Temperature
                    {
                        statusresult.Temperature = iDataReader.GetDouble(4);
                    }


                    // Column 5 is the first TotalCount column; a null count leaves its slot at 0
                    // from the new array.
                    int index = 5;
                    int tableIndex = 0;

                    statusresult.Count = new int[iso.Length];

                    foreach (var channel in iso)
                    {
                        if (!iDataReader.IsDBNull(index))
                        {
                            statusresult.Count[tableIndex] = iDataReader.GetInt32(index);
                        }

                        tableIndex++;
                        index++;
                    }
                    results.Add(statusresult);
                }
                iDataReader.Dispose();
            }

            return results;
        }
    }
}
