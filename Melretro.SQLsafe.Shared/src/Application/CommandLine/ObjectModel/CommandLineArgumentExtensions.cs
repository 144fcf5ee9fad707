using System;
using System.Globalization;

namespace Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel
{
	/// <summary>
	/// Helpers for reading parsed arguments.
	/// </summary>
	public static class CommandLineArgumentExtensions
	{
		/// <summary>Names that stand for the computer the command runs on.</summary>
		private static readonly string[] localhostNames = { "localhost", ".", "(local)", "127.0.0.1" };

		/// <summary>
		/// Converts the first value of <paramref name="arg"/> to <typeparamref name="T"/>: an enum member
		/// name or number (ignoring case), or any other convertible type.
		/// </summary>
		/// <exception cref="ArgumentException">The value does not convert.</exception>
		public static T ValueAs<T>(this CommandLineArgument arg)
		{
			ArgumentHelper.AssertNotNull(arg, "arg");
			string value = arg.Value.Trim();

			if (typeof(T).IsEnum)
				return (T)Enum.Parse(typeof(T), value, true);

			try
			{
				return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
			}
			catch (Exception e)
			{
				if (e is FormatException || e is InvalidCastException || e is OverflowException)
					throw new ArgumentException(string.Format("Value for {0} is not a valid {1}.", arg.Name, typeof(T).Name), e);
				throw;
			}
		}

		/// <summary>
		/// Replaces a server name that stands for this computer (localhost, ".", "(local)", 127.0.0.1)
		/// in <paramref name="arg"/> with the computer's name, keeping any \instance or ,port after it,
		/// so the name still means the same computer when the command runs elsewhere.
		/// </summary>
		public static void ReplaceLocalhost(this CommandLineArgumentCollection args, CommandLineArgument arg)
		{
			ArgumentHelper.AssertNotNull(args, "args");
			ArgumentHelper.AssertNotNull(arg, "arg");

			for (int i = 0; i < arg.Values.Count; i++)
			{
				string value = arg.Values[i];
				if (string.IsNullOrEmpty(value))
					continue;

				int end = value.IndexOfAny(new[] { '\\', ',' });
				string host = (end < 0 ? value : value.Substring(0, end)).Trim();
				foreach (string name in localhostNames)
				{
					if (string.Compare(host, name, StringComparison.OrdinalIgnoreCase) == 0)
					{
						arg.Values[i] = Environment.MachineName + (end < 0 ? string.Empty : value.Substring(end));
						break;
					}
				}
			}
		}
	}
}
