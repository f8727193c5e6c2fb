using System;

namespace ParserInterfaces
{
    /// <summary>
    /// One audit event. AuditEventDal maps it onto viewEvent, so every property is one of the
    /// view's columns, and Id is its key.
    /// </summary>
    public class AuditEvent
    {
        public long Id { get; set; }

        public String Component { get; set; }

        public String ObjectName { get; set; }

        public String ObjectType { get; set; }

        public String Who { get; set; }

        public DateTime When { get; set; }

        public String Operation { get; set; }

        public String What { get; set; }

        public String Where { get; set; }

        public String Severity { get; set; }

        public String ServerName { get; set; }
    }
}
