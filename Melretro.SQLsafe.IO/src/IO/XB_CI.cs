using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Melretro.SQLsafe.IO
{
    public class XB_CI
    {
        internal byte[] accumulator;
        internal int accumulated;

        #region Serialized data
        internal byte BackupType;

        internal byte[] SCIN; // messy to use byte[] where bitvector would do  

        internal List<byte[]> SFGIs; // should probaby be List<BitVector32> but those are
        internal List<byte[]> SFINs; // fixed length bit vectors thus no variable (which complicates encodings)
        #endregion // Serialized data

        #region Stateless Static Members

        internal static byte[] EMPTY_BYTE_ARRAY = new byte[0];

        #endregion // Stateless Static Members

        public XB_CI()
        {
            this.SFGIs = new List<byte[]>();
            this.SFINs = new List<byte[]>();
        }

        #region VrContent Serialization

        /// <summary>
        /// Kind of messy to take a careful detour here through the general purpose VrContentMapper &c., but
        /// currently this is how we can screw together the left-over pieces of this format that is not entirely 
        /// off the beaten track. We have to do this serialization manually to support FormatNBX and in a way that
        /// classes in IO can use, as opposed to e.g. treating this as plain old stream input.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        public bool Write(Stream stream)
        {
            // NOTE:
            // The semantics of length concatenation, if we get (long) lengths, is that the length of concatenation
            // may 'wrap'.
            //
            // In addition, Length does not include the Length of Length.
            //
            // So we don't write any single structure w/ a stream length > uint.MaxValue
            // If we wish to serialise a structure with Length > uint.MaxValue, we will need to
            // frame it partially ourselves. (Not write an entire structure-with-length-now-maxout.)
            //
            //
            // So -- case in point, BitVectors are made to support lengths > 4GB, but we can't write
            // a BitVector of any lesigimately over 4GB.
            //
            // The semantics, actually, means that a 1Petabyte (a fairly large, but more to the point,
            // indentifyable number.) BitVector, written in a stream, would be read by all following
            // read operations out of sync by 4,294,967,296 
            //
            // We don't find it harmful to do this, as long as we take precautions.
            //

            VrContentMapper.Write(stream, SCIN.Length);
            // SCIN must be non-null. Its body is written even at length 0, unlike the list entries
            // below.
            VrContentMapper.Write(stream, SCIN);

            // Each list is a count followed, per entry, by a length and, only for a non-zero
            // length, the bytes. A reader must skip the body for zero-length entries or it falls
            // out of step.
            VrContentMapper.Write(stream, SFGIs.Count);
            if (SFGIs.Count != 0)
            {
                foreach (var l in SFGIs)
                {
                    VrContentMapper.Write(stream, l.Length);
                    if (l.Length != 0)
                    {
                        VrContentMapper.Write(stream, l);
                    }
                }
            }

            VrContentMapper.Write(stream, SFINs.Count);
            if (SFINs.Count != 0)
            {
                foreach (var l in SFINs)
                {   
                    VrContentMapper.Write(stream, l.Length);
                    if (l.Length != 0)
                    {
                        VrContentMapper.Write(stream, l);
                    }
                }
            }

            return true;
        }

        #endregion // VrContent Serialization

        #region List helpers

        /// <summary>
        /// Pads with EMPTY_BYTE_ARRAY up to index, then stores value. For example, index 3 on an
        /// empty list adds four placeholders and replaces the last. The shared placeholder has no
        /// elements, so one slot cannot change it through another.
        /// </summary>
        public void Set(List<byte[]> list, int index, byte[] value)
        {
            if (null == list)
            {
                list = new List<byte[]>();
            }

            if (list.Count <= index)
            {
                do
                {
                    list.Add(EMPTY_BYTE_ARRAY);
                }
                while (list.Count <= index);
            }

            list[index] = value;
        }

        public void Add(List<byte[]> list, byte[] value)
        {
            if (null == list)
            {
                list = new List<byte[]>();
            }

            list.Add(value);
        }

        #endregion // List helpers
    }
}
