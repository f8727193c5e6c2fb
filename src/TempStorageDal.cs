/*
 * Saves batches of audit events as XML files in a folder instead of a database. CreateRepository
 * makes the folder; SaveData does not create it, and only builds a file path there and hands the
 * events to XMLGenerator as a List<AuditEvent>. Each call writes to a newly named file.
 */
using System;
using System.Collections.Generic;
using ParserInterfaces;
using XMLManager;
using System.IO;
namespace DataAccessLayer
{
    public class TempStorageDal : IDalEvents
    {
        private String tempStorage;

        public TempStorageDal(String tempStoragePath)
        {
            tempStorage = tempStoragePath;
        }

        public bool SaveData(IEnumerable<AuditEvent> auditEvents)
        {

            // Ticks order the names; the Guid keeps two saves within one tick apart.
            String fileName = Path.Combine(tempStorage, "Sysazo_" + DateTime.Now.Ticks.ToString() + "_" + Guid.NewGuid().ToString("N") + ".xml");
            
            XMLGenerator xmlGenerator = new XMLGenerator();
            
            xmlGenerator.SaveXML(fileName, auditEvents, typeof(List<AuditEvent>));

            // Returns true whenever SaveXML returns normally.
            return true;
        }



        public void CreateRepository()
        {
            // Creates the folder only when it is missing, so calling this again is harmless.
            if (!Directory.Exists(tempStorage))
            {
                Directory.CreateDirectory(tempStorage);
            }
        }
    }
}
