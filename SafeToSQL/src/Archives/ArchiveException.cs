/*
 * Defines an internal serializable exception type for archive errors, built on the shared
 * application exception base.
 */
using System;
using System.Runtime.Serialization;
using Melretro.SQLsafe.Shared;

namespace Archives
{
	[Serializable]
	internal class ArchiveException : SQLsafeApplicationException
	{
		internal ArchiveException()
		{
		}

		internal ArchiveException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
