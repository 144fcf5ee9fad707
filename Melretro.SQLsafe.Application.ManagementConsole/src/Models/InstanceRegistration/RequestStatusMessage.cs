/*
 * Holds one immutable pair of message text and number. ToString shows the text followed by the
 * number; for example, text Timeout with number 0 gives "Timeout (#0)".
 */
using System;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	[Serializable]
	public sealed class RequestStatusMessage
	{
		private readonly string text;
		private readonly int number;

		internal RequestStatusMessage( string text )
		{}

		internal RequestStatusMessage( string text, int number )
			: this( text )
		{
			// Null text is rejected, but empty text is allowed at this point.
			ArgumentHelper.AssertNotNull( text, "text" );

			this.text = text;
			this.number = number;
		}

		public string Text
		{
			get
			{
				return text;
			}
		}

		public int Number
		{
			get
			{
				return number;
			}
		}

		public override string ToString()
		{
			return String.Format( "{0} (#{1})", text, number );
		}
	}
}
