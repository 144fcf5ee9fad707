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
    }
}
