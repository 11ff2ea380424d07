/*
 * One additional field of a record type, keyed by SearchClauseName in custom-field calls.
 */
using System;

namespace MIVITIX_CM_Common
{
    public class CmFieldDef
    {
        public Int64 Uri { get; set; }
        public string Name { get; set; }
        public string SearchClauseName { get; set; }
    }
}
