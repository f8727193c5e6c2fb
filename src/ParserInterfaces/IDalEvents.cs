using System.Collections.Generic;

namespace ParserInterfaces
{
    /// <summary>
    /// A store for audit events: CreateRepository prepares it, SaveData writes one batch.
    /// </summary>
    public interface IDalEvents
    {
        void CreateRepository();

        bool SaveData(IEnumerable<AuditEvent> auditEvents);
    }
}
