/*
 * Identifies a record's enclosing container by its URI only.
 */
using System;

namespace MIVITIX_CM_Common
{
    public class CmContainer
    {
        public Int64 Uri { get; set; }
    }
}
