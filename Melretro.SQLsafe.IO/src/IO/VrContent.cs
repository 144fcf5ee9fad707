/*
 * Describes where pieces of backup stripe data sit, by stripe offset and length, backup file id
 * and offset, and a relative offset, and writes them to a stream through VrContentMapper. Content
 * nests three levels: VrDBLKContent holds VrStreamContent entries, which hold plain VrContent
 * entries. Each Write emits its header, the shared location fields, a child count, and then every
 * child in list order, so a reader must consume the same order. VrContentFixups gathers content
 * and extent fixups and can merge in another instance's lists.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Melretro.SQLsafe.IO
{
    /// <summary>
    /// The amount of data that must be staged to the client is a function of the number of 
    /// bktagents.
    /// </summary>
    public class VrContent
    {
        #region NetContent Serialized

        /// <summary>
        /// Defaults to UInt32.MaxValue, which IsEyeCatcherSet treats as unset; streamLength uses
        /// UInt64.MaxValue the same way.
        /// </summary>
        private uint eyecatcher;

        private ulong streamLength;

        // the base class represents a strip run. clients will want to recover from multiple
        // stripe runs when a stripe file was corrupt or is removed. 
        // the offset of this buffer
        private ulong stripeOffset;
        // the size of this buffer
        private ulong stripeLength;
        /// <summary> Open backup file index </summary>
        private byte bkpFileId;
        /// <summary> Backup File Offset of the Data Buffer. The acutal offset in the backup file where the data
        /// resides. When pushing to client, this offset will not reflect that replacements were made</summary>
        private ulong bkpFileOffset;
        /// <summary>
        /// Set only through the constructor, since it has no setter.
        /// </summary>
        private uint relativeOffset;
        #endregion

        #region constructors
        public VrContent(ulong StripeOffset, ulong StripeLength, byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
        {
            this.stripeOffset = StripeOffset;
            this.stripeLength = StripeLength;
            this.bkpFileId = BkpFileId;
            this.bkpFileOffset = BkpFileOffset;
            this.relativeOffset = RelativeOffset;

            this.eyecatcher = UInt32.MaxValue;
            this.streamLength = UInt64.MaxValue;
        }
        #endregion

        public uint EyeCatcher { get { return this.eyecatcher; } set { this.eyecatcher = value; } }
        public bool IsEyeCatcherSet { get { return this.eyecatcher != UInt32.MaxValue; } }

        public ulong StreamLength { get { return this.streamLength; } set { this.streamLength = value; } }
        public bool IsStreamLengthSet { get { return this.streamLength != UInt64.MaxValue; } }

        public byte BkpFileId     { get { return this.bkpFileId;     } set { this.bkpFileId     = value; } }
        public ulong BkpFileOffset  { get { return this.bkpFileOffset;  } set { this.bkpFileOffset  = value; } }
        public uint RelativeOffset { get { return this.relativeOffset; } }

        #region VrContent Serialization

        /// <summary>
        /// Writes the five location fields in a fixed order: stripe offset, stripe length, backup
        /// file id, backup file offset, relative offset. Eyecatcher and stream length are not
        /// written here; the subclasses write them first.
        /// </summary>
        public virtual void Write(Stream stream)
        {   
            VrContentMapper.Write(stream, this.stripeOffset);
            VrContentMapper.Write(stream, this.stripeLength);

            // bkpFileId and bkpFileOffset MUST be serialized for prestage.
            VrContentMapper.Write(stream, this.bkpFileId);
            VrContentMapper.Write(stream, this.bkpFileOffset);
            VrContentMapper.Write(stream, this.relativeOffset);
        }

        #endregion // VrContent Serialization
    }

    /// <summary>
    /// Content with child VrContent entries. The child list is created on the first Add, Contents
    /// access or Write.
    /// </summary>
    public class VrStreamContent : VrContent
    {
        private List<VrContent> contents;
        public VrStreamContent(ulong StripeOffset, ulong StripeLength, byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
            : base(StripeOffset, StripeLength, BkpFileId, BkpFileOffset, RelativeOffset)
        {
        }

        public void Add(VrContent content)
        {
            if (null == this.contents)
            {
                this.contents = new List<VrContent>();
            }

            this.contents.Add(content);
        }

        public List<VrContent> Contents
        {
            get 
            {
                if (null == this.contents)
                {
                    this.contents = new List<VrContent>();
                }

                return this.contents; 
            }
        }


        #region VrContent Serialization

        /// <summary>
        /// Layout is eyecatcher, stream length, the base fields, the child count as int, then each
        /// child's own Write output. Unset header fields are written as their MaxValue sentinels.
        /// </summary>
        public override void Write(Stream stream)
        {
            // eyecatcher, stream length duplicated here because serialization format assumes dqlks is only child, so do it manually here.
            VrContentMapper.Write(stream, this.EyeCatcher);
            VrContentMapper.Write(stream, this.StreamLength);

            base.Write(stream);

            if (null == this.contents)
            {
                this.contents = new List<VrContent>();
            }
            
            VrContentMapper.Write(stream, this.contents.Count);
            for (int i = 0; i < this.contents.Count; ++i)
            {   
                this.contents[i].Write(stream);
            }
        }

        #endregion // VrContent Serialization
    }

    /// <summary>
    /// Collects content and extent fixups tied to one VrContentMapper; both lists are created on
    /// demand.
    /// </summary>
    public class VrContentFixups
    {
        public VrContentFixups(VrContentMapper contentMapper)
        {
            this.contentMapper = contentMapper;
        }

        /// <summary>
        /// Copies the other instance's entries onto the end of this one's lists; null or empty
        /// input adds nothing. Entries are shared by reference, not cloned, and the mapper of value
        /// is not taken over.
        /// </summary>
        public void Append(VrContentFixups value)
        {
            if (null == value)
            {
                return;
            }

            if (value.HasContentFixups)
            {
                if (null == value.contentFixups)
                {
                    value.contentFixups = new List<VrContent>();
                }

                if (null == this.contentFixups)
                {
                    this.contentFixups = new List<VrContent>();
                }

                this.contentFixups.AddRange(value.contentFixups);
            }

            if (value.HasExtentFixups)
            {
                if (null == value.extentFixups)
                {
                    value.extentFixups = new List<XB_EMap>();
                }

                if (null == this.extentFixups)
                {
                    this.extentFixups = new List<XB_EMap>();
                }

                this.extentFixups.AddRange(value.extentFixups);
            }
        }

        public List<VrContent> ContentFixups
        {
            get
            {
                if (null == this.contentFixups)
                {
                    this.contentFixups = new List<VrContent>();
                }

                return this.contentFixups;
            }
        }

        /// <summary>
        /// Unlike ContentFixups, this does not create the list, so checking it leaves the instance
        /// unchanged.
        /// </summary>
        public bool HasContentFixups { get { return null != this.contentFixups && this.contentFixups.Count > 0; } }


        public List<XB_EMap> ExtentFixups
        {
            get
            {
                if (null == this.extentFixups)
                {
                    this.extentFixups = new List<XB_EMap>();
                }

                return this.extentFixups;
            }
        }

        public bool HasExtentFixups { get { return null != this.extentFixups && this.extentFixups.Count > 0; } }

        public VrContentMapper ContentMapper
        {
            get { return this.contentMapper; }
        }
        private VrContentMapper contentMapper;

        // We always wish to initialize state as a side-effect of ambient access, so we create caches for access on-demand.
        private List<VrContent> contentFixups;
        private List<XB_EMap> extentFixups;
    }

    /// <summary>
    /// Top level of the nesting, holding VrStreamContent children.
    /// </summary>
    public class VrDBLKContent : VrContent
    {
        private List<VrStreamContent> contents;
        public VrDBLKContent(ulong StripeOffset, ulong StripeLength, byte BkpFileId, ulong BkpFileOffset, uint RelativeOffset)
            : base(StripeOffset, StripeLength, BkpFileId, BkpFileOffset, RelativeOffset)
        {
        }

        public void Add(VrStreamContent content)
        {
            if (null == this.contents)
            {
                this.contents = new List<VrStreamContent>();
            }

            this.contents.Add(content);
        }

        public List<VrStreamContent> Contents
        {
            get
            {
                if (null == this.contents)
                {
                    this.contents = new List<VrStreamContent>();
                }

                return this.contents;
            }
        }

        /// <summary>
        /// Returns null when there are no children; unlike Contents, it does not create the list.
        /// </summary>
        public VrStreamContent Last
        {
            get
            {
                if (null != this.contents && this.contents.Count > 0)
                {
                    return this.contents[this.contents.Count - 1];
                }

                return null;
            }
        }


        #region VrContent Serialization

        /// <summary>
        /// Same as VrStreamContent.Write except that no stream length is written: eyecatcher, base
        /// fields, child count, then each child stream with its own header.
        /// </summary>
        public override void Write(Stream stream)
        {
            VrContentMapper.Write(stream, this.EyeCatcher);

            base.Write(stream);

            if (null == this.contents)
            {
                this.contents = new List<VrStreamContent>();
            }

            VrContentMapper.Write(stream, this.contents.Count);
            for (int i = 0; i < this.contents.Count; ++i)
            {
                this.contents[i].Write(stream);
            }
        }

        #endregion // VrContent Serialization
    }
}
