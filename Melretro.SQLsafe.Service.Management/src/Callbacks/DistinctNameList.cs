/*
 * Keeps a list of names with duplicates removed, ignoring case, and writes it as a report section
 * with one name per line. The constructor runs the filter once. Write then prints the stored
 * result, and can be called any number of times.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Contracts;

namespace Callbacks
{
    internal sealed class DistinctNameList : ReportSection
    {
        private readonly IEnumerable<string> m_names;

        public DistinctNameList(IEnumerable<string> directories)
        {
            // Copying the lazy iterator into a list runs the filter once, here. Each Write then
            // reuses the stored result instead of filtering the source again.
            m_names = new List<string>(DistinctNames(directories));
        }

        /// <summary>Writes each name on a line of its own.</summary>
        public override void Write(TextWriter writer)
        {
            foreach (string name in m_names)
                writer.WriteLine(name);
        }

        private static IEnumerable<string> DistinctNames(IEnumerable<string> source)
        {
            // Only the first spelling of a name is kept. For "Disk", "DISK", "Log", the output is
            // "Disk", "Log".
            Dictionary<string, string> seenNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string currentName in source)
            {
                if (seenNames.ContainsKey(currentName))
                    continue;
                seenNames.Add(currentName, currentName);
                yield return currentName;
            }
        }
    }
}
