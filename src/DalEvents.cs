/*
 * Stores parsed audit events in SQL Server and prepares the repository they go into.
 * CreateRepository has AdoDal create the database, tables and views, then seeds the severity
 * lookup with High, Medium and Low. SaveData writes each event twice: a MainEvent that refers to
 * lookup rows by id, and a MainEventTha that keeps the raw text values. Lookup names not yet
 * stored, except severity, are inserted as the events are processed. Any failure is rethrown as
 * SysazoCustomException wrapping the innermost exception.
 */
using Errors;
using ParserInterfaces;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace DataAccessLayer
{
    public class DalEvents : IDalEvents
    {
        #region Data Members
        
        /// <summary>
        /// Creates the database and its objects; the EF lookup wrappers below all share the
        /// connection string built from the same dbInfo.
        /// </summary>
        private AbstractAdoDal adoDal;

        private EfDal<SampleTable> compDal;
        private EfDal<SampleTable> objectDal;
        private EfDal<SampleTable> userDal;
        private EfDal<SampleTable> operationDal;        
        private EfDal<SampleTable> severityDal;
        private EfDal<SampleTable> compNameDal;

        private DatabaseInfo dbInfo;
        private string connectionString;
        #endregion

        #region Constructor
        /// <summary>
        /// Nothing touches the database here; CreateRepository must run before SaveData so that the
        /// tables and severity rows exist.
        /// </summary>
        public DalEvents(DatabaseInfo databaseInfo)
        {
            dbInfo = databaseInfo;
            connectionString = ConnectionStringBuilder.BuildWithDatabase(dbInfo);

            adoDal = new AdoDal(dbInfo);
            compDal = new ComponentDal(connectionString);
            objectDal = new ObjectTypeDal(connectionString);
            userDal = new UserDal(connectionString);
            operationDal = new OperationDal(connectionString);
            severityDal = new SeverityDal(connectionString);
            compNameDal = new ComponentNameDal(connectionString);
        }
        #endregion

        #region IDalEvents Members
        public void CreateRepository()
        {
            try
            {
                //// create database first
                adoDal.CreateDatabase();
                //// adding severity records
                List<SampleTable> severities = severityDal.Search().ToList();
                // Each severity name is added only when missing, so running CreateRepository again
                // does not create duplicates; the single Save after the checks stores whatever was
                // added.
                if (severities.FirstOrDefault(row => row.Name == "High") == null)
                {
                    SampleTable severityEntity = new SampleTable();
                    severityEntity.Name = "High";
                    severityDal.Add(severityEntity);
                }
                if (severities.FirstOrDefault(row => row.Name == "Medium") == null)
                {
                    SampleTable severityEntity = new SampleTable();
                    severityEntity.Name = "Medium";
                    severityDal.Add(severityEntity);
                }
                if (severities.FirstOrDefault(row => row.Name == "Low") == null)
                {
                    SampleTable severityEntity = new SampleTable();
                    severityEntity.Name = "Low";
                    severityDal.Add(severityEntity);
                }
                severityDal.Save();
            }
            catch (Exception exc)
            {
                throw new SysazoCustomException("Error in accessing the database", SysazoCustomException.GetInnermostException(exc));
            }
        }

        public bool SaveData(IEnumerable<AuditEvent> auditEvents)
        {
            var auditEventsCount = auditEvents.Count();
            var status = true;
            try
            {
                // The two event wrappers are created per call and collect rows until the Save
                // calls after the loop.
                EfDal<MainEvent> eventDal = new EventDal(connectionString);
                EfDal<MainEventTha> eventThaDal = new EventThaDal(connectionString);
                foreach (AuditEvent evt in auditEvents)
                {
                    MainEvent mainEvent = new MainEvent();
                    mainEvent._When = evt.When;
                    mainEvent._Where = evt.Where;
                    mainEvent.ObjectName = evt.ObjectName;
                    mainEvent.What = evt.What;

                    MainEventTha mainEventTha = new MainEventTha();
                    mainEventTha._When = evt.When;
                    mainEventTha._Where = evt.Where;
                    mainEventTha.ObjectName = evt.ObjectName;
                    mainEventTha.What = evt.What;
                    mainEventTha.Component = evt.Component;
                    mainEventTha.ObjectType = evt.ObjectType;
                    mainEventTha.Who = evt.Who;
                    mainEventTha.Operation = evt.Operation;
                    mainEventTha.ServerName = evt.ServerName;
                    mainEventTha.Severity = evt.Severity;
                    // Both alert fields start as the literal text "N/A" for every stored event.
                    mainEventTha.Alert_Status = "N/A";
                    mainEventTha.status_Alert = "N/A";

                    // Id 0 is kept when the event has no component; the same default applies to
                    // each lookup below.
                    var compId = 0;
                    if (evt.Component != null)
                    {   
                        // Lookup pattern shared by the next five blocks: search by exact name; if
                        // none is found, add the name, Save, then read the row back by name to get
                        // its Id. For example, a new component name triggers one insert and one
                        // extra search before compId is known.
                        var entity = compDal.Search().FirstOrDefault(row => row.Name == evt.Component);
                        if (entity == null)
                        {
                            entity = new SampleTable();
                            entity.Name = evt.Component;
                            compDal.Add(entity);
                            compDal.Save();
                            // First is used rather than FirstOrDefault because the row was just
                            // saved, so a missing row throws and goes to the catch block.
                            entity = compDal.Search().First(row => row.Name == evt.Component);
                        }
                        compId = entity.Id;
                    }
                    // MainEvent stores only the lookup id, while MainEventTha above keeps the
                    // component text itself.
                    mainEvent.ComponentTypeId = compId;

                    var objectTypeId = 0;
                    if (evt.ObjectType != null)
                    {
                        var entity = objectDal.Search().FirstOrDefault(row => row.Name == evt.ObjectType);
                        if (entity == null)
                        {
                            entity = new SampleTable();
                            entity.Name = evt.ObjectType;
                            objectDal.Add(entity);
                            objectDal.Save();
                            entity = objectDal.Search().First(row => row.Name == evt.ObjectType);
                        }
                        objectTypeId = entity.Id;
                    }
                    mainEvent.ObjectTypeId = objectTypeId;

                    var userId = 0;
                    if (evt.Who != null)
                    {
                        var entity = userDal.Search().FirstOrDefault(row => row.Name == evt.Who);
                        if (entity == null)
                        {
                            entity = new SampleTable();
                            entity.Name = evt.Who;
                            userDal.Add(entity);
                            userDal.Save();
                            entity = userDal.Search().First(row => row.Name == evt.Who);
                        }
                        userId = entity.Id;
                    }
                    mainEvent.UserId = userId;

                    var operationId = 0;
                    if (evt.Operation != null)
                    {
                        var entity = operationDal.Search().FirstOrDefault(row => row.Name == evt.Operation);
                        if (entity == null)
                        {
                            entity = new SampleTable();
                            entity.Name = evt.Operation;
                            operationDal.Add(entity);
                            operationDal.Save();
                            entity = operationDal.Search().First(row => row.Name == evt.Operation);
                        }
                        operationId = entity.Id;
                    }
                    mainEvent.OperationId = operationId;

                    var serverNameId = 0;
                    if (evt.ServerName != null)
                    {
                        // Server names are stored in the lookup handled by compNameDal, and the
                        // result fills ServerNameId.
                        var entity = compNameDal.Search().FirstOrDefault(row => row.Name == evt.ServerName);
                        if (entity == null)
                        {
                            entity = new SampleTable();
                            entity.Name = evt.ServerName;
                            compNameDal.Add(entity);
                            compNameDal.Save();
                            entity = compNameDal.Search().First(row => row.Name == evt.ServerName);
                        }
                        serverNameId = entity.Id;
                    }
                    mainEvent.ServerNameId = serverNameId;

                    // Severity is never added here; a name other than High, Medium or Low, or none,
                    // finds no row and takes the default id 0, as the other lookups do.
                    var severity = severityDal.Search().FirstOrDefault(row => row.Name == evt.Severity);                    
                    mainEvent.SeverityId = severity != null ? severity.Id : 0;

                    // Events are only queued here; lookup rows, however, were already saved inside
                    // the loop by their own Save calls.
                    eventDal.Add(mainEvent);
                    eventThaDal.Add(mainEventTha);
                }

                // Both event sets are written only after the whole loop has run, so an exception
                // during mapping stores none of the events from this call.
                eventDal.Save();
                eventThaDal.Save();
            }
            catch (Exception ex)
            {
                // On failure the method throws, so callers never receive false from it; true is
                // returned only after both Save calls succeed.
                status = false;
                throw new SysazoCustomException("Error in saving the data to the database", SysazoCustomException.GetInnermostException(ex));
            }
            return status;
        }
        #endregion
    }
}
