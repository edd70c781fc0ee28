/*
 * Tags one LogInfo record with an identifier, a reference string and a uint timestamp.
 */
using System;

namespace Lorrator.Library.DataEntities.Messages.Database
{
    [Serializable]
    public class LogInfoUpload
    {
        public uint Identifier { get; set; }

        public string Reference { get; set; }

        public uint TimeStamp { get; set; }

        public LogInfo LogInfo { get; set; }
    }
}
