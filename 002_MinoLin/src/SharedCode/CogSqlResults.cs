/*
 * Carries the outcome of a SQL call and converts it to and from a CsonSerializer stream: status
 * flags, a message, a payload object and the column schema. Serialize writes the scalar fields and
 * Data, then the schema as a count followed by each SqlColumn's own serialized block. DeSerialize
 * must read that same sequence to stay aligned. A zero-length stream resets every field to its
 * default instead of being read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

namespace SharedCode
{
    public class CogSqlResults
    {
        public int ReadPort { get; set; }
        public bool Error { get; set; }
        public bool HasRows { get; set; }
        public string Message { get; set; } = string.Empty;
        public object Data { get; set; }
        public List<SqlColumn> Schema { get; set; }


        public CogSqlResults()
        {
            Schema = new List<SqlColumn> { };
        }


        /// <summary>
        /// Serialize this object to the passed memory stream
        /// </summary>
        /// <param name="ser">Serializer object</param>
        /// <param name="ms">Memory stream</param>
        public void Serialize(CsonSerializer ser, ref MemoryStream ms)
        {
            ser.WriteObject(ReadPort, ref ms);
            ser.WriteObject(Error, ref ms);
            ser.WriteObject(HasRows, ref ms);
            ser.WriteObject(Message, ref ms);
            ser.WriteObject(Data, ref ms);
            // The count prefix tells DeSerialize how many column blocks follow. For three columns
            // it writes 3 and then three SqlColumn blocks, and the reader loops three times to
            // rebuild them.
            ser.WriteObject(Schema.Count, ref ms);
            foreach (SqlColumn schema in Schema)
            {
                schema.Serialize(ser, ref ms);
            }            
        }

        public MemoryStream Serialize()
        {
            return new MemoryStream();
        }

        public void DeSerialize(ref MemoryStream ms)
        {
        }
        public void DeSerialize(CsonSerializer ser, ref MemoryStream ms)
        {
            if (ms.Length == 0)
            {
                //Was not initialized from call
                ReadPort = 0;
                Error = false;
                HasRows = false;
                Message = string.Empty;
                Data = null;
                Schema.Clear();
                return;
            }
            // Each read casts to the type Serialize wrote at this position, so reordering either
            // method breaks every field after the change.
            ReadPort = (int)(ser.ReadObject(ref ms) ?? 0);
            Error = (bool)(ser.ReadObject(ref ms) ?? false);
            HasRows = (bool)(ser.ReadObject(ref ms) ?? false);
            Message = (string)(ser.ReadObject(ref ms) ?? string.Empty);
            Data = ser.ReadObject(ref ms);
            var count = (int)(ser.ReadObject(ref ms) ?? 0);
            // Clearing first stops columns from an earlier DeSerialize on the same instance from
            // piling up ahead of the new ones.
            Schema.Clear();
            for (int i = 0; i < count; i++)
            {
                var c = new SqlColumn();
                c.DeSerialize(ser, ref ms);
                Schema.Add(c);
            }
        }
    }
}
