using System;
using System.Collections.Generic;
using System.Text;
using Melretro.SQLsafe.Shared.Application.CommandLine.ObjectModel;
using Melretro.SQLsafe.Infrastructure.NetworkBrowser.Browsers;

namespace Melretro.SQLsafe.Shared.Application.CommandLine
{
    public sealed partial class CliValidator
    {
        /// <summary>
        /// A message when the first value of the argument is shorter than <paramref name="minLength"/>.
        /// </summary>
        private static IList<string> GetMessages_MustBeOfMinLength(CommandLineArgument argument, int minLength)
        {
            if (argument.Value.Length < minLength)
                return new string[] { string.Format("Value for {0} must be at least {1} character{2} long.", argument.Name, minLength, minLength == 1 ? string.Empty : "s") };

            return CliValidator.emptyList;
        }

        /// <summary>
        /// A message unless the first value of the argument is a whole number greater than zero.
        /// </summary>
        private static IList<string> GetMessages_MustBeUlongWithValue(CommandLineArgument argument)
        {
            ulong value;
            if (!ulong.TryParse(argument.Value, out value) || value == 0)
                return new string[] { string.Format("Value for {0} must be a positive number.", argument.Name) };

            return CliValidator.emptyList;
        }

        /// <summary>
        /// A message when <paramref name="token"/> is given without any of <paramref name="requiredTokens"/>
        /// (for example an option that only some actions accept).
        /// </summary>
        private IList<string> GetMessages_MustUse_If(CommandLineArgumentToken token, params CommandLineArgumentToken[] requiredTokens)
        {
            if (!args.Contains(token))
                return CliValidator.emptyList;

            foreach (CommandLineArgumentToken required in requiredTokens)
            {
                if (args.Contains(required))
                    return CliValidator.emptyList;
            }

            StringBuilder list = new StringBuilder();
            for (int i = 0; i < requiredTokens.Length; i++)
            {
                if (i > 0)
                    list.Append(i == requiredTokens.Length - 1 ? " or " : ", ");
                list.Append(requiredTokens[i].Name);
            }
            return new string[] { string.Format("{0} can only be used with {1}.", token.Name, list) };
        }

        /// <summary>
        /// Looks up the availability group that <paramref name="server"/> belongs to or listens for.
        /// No network browser is available to this library, so no server is known as a group server
        /// or listener and the result is always null.
        /// </summary>
        private static AGInfo GetAGInformation(string server)
        {
            return null;
        }
    }
}
