/*
 * Holds query result rows as a sequence of serialized object arrays in one MemoryStream, and
 * carries them with error and status fields through CsonSerializer. Add appends a row at Data's
 * current position, and Read decodes the next row from that same shared position. Once the stream
 * is rewound, rows come back in the order they were added. Serialize writes the status fields and
 * then the whole stream. DeSerialize reads them in the same order and rewinds Data, ready for
 * Read.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.CompilerServices;

namespace SharedCode
{
    public class CogSqlDataSet
    {
        public string ErrorMsg { get; set; } = string.Empty;
        public MemoryStream Data;


        private readonly CsonSerializer _ser;
        public CogSqlDataSet()
        {
            Data = new MemoryStream(15) { Position = 0 };
            _ser = new CsonSerializer();
            RowCount = 0;
            Readpos = 0;
            Finished = false;
        }

        public bool Error { get; set; }

        public int RowCount { get; set; }

        public bool Finished { get; set; }

        private int Readpos { get; set; }

        public virtual object[] Read()
        {
            if (Data.Position >= Data.Length)
            {
                return null;
            }
            return (object[])_ser.ReadObject(ref Data);
        }
        /// <summary>
        /// Swaps DBNull.Value entries for null inside the caller's own array before writing it. A
        /// null row is still written and still counted in RowCount.
        /// </summary>
        public virtual void Add(ref object[] data)
        {
            if (data != null)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] == DBNull.Value)
                    {
                      
                        data[i] = null;
                    }
                }

            }
            _ser.WriteObject(data, ref Data);
            RowCount++;
        }
        public void Serialize(CsonSerializer cs, ref MemoryStream ms)
        {
            cs.WriteObject(Error, ref ms);
            cs.WriteObject(ErrorMsg, ref ms);
            cs.WriteObject(RowCount, ref ms);
            cs.WriteObject(Finished, ref ms);
            // Rewinds Data so it is written from its first row. The field order here must match
            // DeSerialize exactly.
            Data.Position = 0;
            cs.WriteObject(Data, ref ms);
        }
        public void DeSerialize(CsonSerializer cs, ref MemoryStream ms)
        {
            Readpos = 0;
            Error = (bool)(cs.ReadObject(ref ms) ?? false);
            ErrorMsg = (string)(cs.ReadObject(ref ms) ?? string.Empty);
            RowCount = (int)(cs.ReadObject(ref ms) ?? 0);
            Finished = (bool)(cs.ReadObject(ref ms) ?? false);
            Data = (MemoryStream)(cs.ReadObject(ref ms) ?? Stream.Null);
            Data.Position = 0;
        }
    }
}
