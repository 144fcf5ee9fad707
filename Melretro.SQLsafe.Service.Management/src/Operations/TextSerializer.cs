using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Contracts;

namespace Operations
{
    internal sealed class TextSerializer
    {
        private readonly StringBuilder m_body;
        private readonly StringWriter m_writer;
        private readonly Dictionary<Type, ReportSection> m_substitutions;

        public TextSerializer()
        {
            m_body = new StringBuilder();
            m_writer = new StringWriter();
            m_substitutions = new Dictionary<Type, ReportSection>();
        }

        /// <summary>
        /// The text of the report's message: its sections' text in their order. Each section can
        /// then be found by its type (<see cref="Find{T}"/>).
        /// </summary>
        public string Serialize(ReportGroup report)
        {
            foreach (ReportSection section in report.Sections)
            {
                m_substitutions[section.GetType()] = section;
                section.Write(m_writer);
            }
            m_body.Append(m_writer.ToString());
            return m_body.ToString();
        }

        /// <summary>The section of the given type of the serialized report; null when it has none.</summary>
        public T Find<T>() where T : ReportSection
        {
            ReportSection section;
            return m_substitutions.TryGetValue(typeof(T), out section) ? (T)section : null;
        }
    }
}
