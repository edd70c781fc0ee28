using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Lorrator.LPAUI;
using Lorrator.LPAUI.Models;
using Lorrator.LPAView.Models.AccessDatabase;
using Lorrator.LPAView.Models.Database;
using Lorrator.StatusLibrary.DataEntities;

namespace Lorrator.LPAView.Models
{
    /// <summary>
    /// Caches the device list and each device's latest results read from an Access database.
    /// </summary>
    public class ResultModel : INotifyPropertyChanged
    {
        string computerName;

        public List<string> Devices { get; private set; }

        Dictionary<string, List<StatusResult>> deviceResults = new Dictionary<string, List<StatusResult>>();

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Constructors

        public ResultModel()
        {
        }

        #endregion

        #region Public Methods

        public void Initialise()
        {
        }

        #endregion

        #region Private Functions

        void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// An unknown device gets a new empty list, which is not added to the cache.
        /// </summary>
        public List<StatusResult> Results(string device)
        {
            List<StatusResult> results;
            if (!deviceResults.TryGetValue(device, out results))
            {
                results = new List<StatusResult>();
            }

            return results;
        }

        /// <summary>
        /// Returns OK without opening anything when databaseServer is non-empty. Only Access file
        /// paths are checked and loaded.
        /// </summary>
        public OpenDatabaseResult OpenDatabase(string computerRunningService, string databaseServer, string database)
        {
            OpenDatabaseResult result = OpenDatabaseResult.OK;

            // We only support accessing the database remotely for access databases
            if (string.IsNullOrEmpty(databaseServer))       // Access Database
            {
                // The machine name is looked up once and reused on later calls.
                if (computerName == null)
                {
                    computerName = Environment.MachineName;
                }

                bool resolveNetwork = false;
                // Allow access to the database if it is on the local machine and LPAService is running on this machine
                // Allow access to the database over network if the database is based on the same file-path as where it is running
                // Otherwise inform the user that the database is inaccessible
                if (computerRunningService != computerName)
                {
                    // A drive-letter path reported by another computer only works here if that
                    // letter is a mapped network drive.
                    if (database[1] == ':')
                    {
                        var drive = new DriveInfo(database.Substring(0, 1));
                        // If it is not a network drive, we must be on the local computer and we cannot access it
                        if (drive.DriveType != DriveType.Network)
                        {
                            result = OpenDatabaseResult.AccessDBInaccessible;
                        }
                    }
                    else
                    {
                        //  It is a network path, we need to resolve this using the network drive
                        resolveNetwork = true;
                    }
                }
                else if (!Char.IsLetter(database[0]))
                {
                    // Here we have found that LPAService is running on this machine, but the database path is a network path,
                    // Therefore we need to resolve the network path
                    resolveNetwork = true;
                }

                if (resolveNetwork)
                {
                    // Only UNC paths, which start with two backslashes, can be reached across the
                    // network.
                    if (!database.StartsWith(@"\\"))
                    {
                        result = OpenDatabaseResult.AccessDBInaccessible;
                    }
                    else
                    {
                        if (!File.Exists(database))
                        {
                            result = OpenDatabaseResult.AccessDBInaccessible;
                        }
                    }
                }

                // Loading is skipped when any path check failed, so the cache keeps its previous
                // contents.
                if (result == OpenDatabaseResult.OK)
                {
                    result = InitialiseAccessDatabase(database);
                }
            }
            return result;
        }

        public enum OpenDatabaseResult
        {
            OK,
            AccessDBInaccessible,
        }

        /// <summary>
        /// Any exception while reading becomes AccessDBInaccessible. By then Devices may already
        /// hold the new list.
        /// </summary>
        private OpenDatabaseResult InitialiseAccessDatabase(string database)
        {
            OpenDatabaseResult result = OpenDatabaseResult.OK;

            AccessDB accessDB = new AccessDB();
            accessDB.Initialise(database);

            try
            {
                Devices = accessDB.GetDevices();
                if (Devices == null)
                {
                    Devices = new List<string>();
                }

                ILPADatabase iLPADatabase = accessDB;

                var orderings = new List<IDBOrdering>() { new DBOrderingDateTime() { Descending = true }, new DBOrderingTestNumber() { Descending = true } };

                foreach (var device in Devices)
                {
                    // Reads up to 10 rows per device, newest first by date and then by test
                    // number.
                    var filters = new List<IDBFilter>() { new DBFilterTopRows() { RowCount = 10 }, new DBFilterDevice() { Device = device } };
                    List<StatusResult> results = iLPADatabase.Read(filters, orderings);
                    deviceResults[device] = results;
                }
            }
            catch
            {
                result = OpenDatabaseResult.AccessDBInaccessible;
            }

            return result;
        }
    }
}
