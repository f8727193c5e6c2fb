/*
 * Reads the sign-in details and an XML list of audit events from the arguments, then runs each
 * data-layer job in turn through Run: creating the repository, saving the events, printing what
 * Search returns, writing the events to an XML folder and, when a table is named, inserting them
 * through AdoDal. Run prints a job's SysazoCustomException and moves on to the next job, while any
 * other exception ends the program.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DataAccessLayer;
using Errors;
using ParserInterfaces;

namespace Example
{
    /// <summary>
    /// Calls every job of the data access layer on a file of events, as a caller of the library does.
    /// Arguments: server database user password events.xml xml-folder [table-for-AdoDal, such as tblEventTha]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With fewer than six arguments, args[4] or args[5] throws an
            // IndexOutOfRangeException, which Run does not catch; without a seventh argument
            // TableName stays null, and the AdoDal job is skipped.
            DatabaseInfo info = new DatabaseInfo { ServerName = args[0], DatabaseName = args[1], UserName = args[2], Password = args[3], TableName = args.Length > 6 ? args[6] : null };
            List<AuditEvent> events;
            using (FileStream stream = File.OpenRead(args[4]))
            {
                events = (List<AuditEvent>)new XmlSerializer(typeof(List<AuditEvent>)).Deserialize(stream);
            }

            Run("CreateRepository", () => new DalEvents(info).CreateRepository());
            Run("SaveData", () => new DalEvents(info).SaveData(events));
            Run("Search", () =>
            {
                using (AuditEventDal dal = new AuditEventDal(ConnectionStringBuilder.BuildWithDatabase(info)))
                {
                    foreach (AuditEvent evt in dal.Search().OrderBy(e => e.Id))
                    {
                        Console.WriteLine("{0} {1:yyyy-MM-dd HH:mm:ss} {2} {3} {4} {5} {6} {7} on {8} from {9}: {10}", evt.Id, evt.When, evt.Severity, evt.Component, evt.ServerName, evt.Who, evt.Operation, evt.ObjectType, evt.ObjectName, evt.Where, evt.What);
                    }
                }
            });
            Run("TempStorageDal", () =>
            {
                TempStorageDal tempStorage = new TempStorageDal(args[5]);
                tempStorage.CreateRepository();
                // The new file is found by comparing the folder's listing before and after
                // SaveData, so Single throws if no file or more than one file appeared.
                string[] before = Directory.GetFiles(args[5]);
                tempStorage.SaveData(events);
                Console.WriteLine("XML written to " + Directory.GetFiles(args[5]).Except(before).Single());
            });
            if (info.TableName != null)
            {
                Run("AdoDal", () =>
                {
                    new AdoDal(info).SaveData(events);
                    Console.WriteLine(events.Count + " events written to " + info.TableName);
                });
            }
        }

        static void Run(string job, Action action)
        {
            try
            {
                action();
            }
            catch (SysazoCustomException e)
            {
                Console.WriteLine(job + " failed: " + e.Message + ": " + e.InnerException?.Message);
            }
        }
    }
}
