using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Components.Communication.Configuration;
using Lab.Desktop.Domain.Components.Communication.Primitives;

namespace Opc.Ua.Edge.Translator.ProtocolDrivers
{
    /// <summary>
    /// What the polling window needs from a device's values: one walk over the file collects every line any
    /// value needs, and the document is parsed once only if a structured value is configured at all.
    /// </summary>
    internal sealed class FileReadRequests
    {
        private readonly HashSet<int> _rowNumbers = new HashSet<int>();
        private readonly HashSet<FileKeyRequest> _keys = new HashSet<FileKeyRequest>();
        private readonly HashSet<string> _contains = new HashSet<string>(StringComparer.Ordinal);

        public IReadOnlySet<int> RowNumbers => _rowNumbers;
        public IReadOnlySet<FileKeyRequest> Keys => _keys;
        public IReadOnlySet<string> Contains => _contains;
        public bool NeedsDocument { get; private set; }
        public bool NeedsLines { get; private set; }

        /// <summary>
        /// Records one value. Returns whether the value is one the requests did not hold yet.
        /// </summary>
        public bool Add(FileTagAddress address, FileContentFormat format)
        {
            // Each branch reports a change only the first time it sets a flag or adds a request,
            // so re-adding the same address returns false.
            ArgumentNullException.ThrowIfNull(address);
            bool changed = false;
            switch (address.Source)
            {
                case FileTagSource.WholeFile:
                    changed = !NeedsDocument;
                    NeedsDocument = true;
                    break;
                // Whether Lines needs the parsed document depends on the device's format, while
                // File1 uses the format carried by its own address.
                case FileTagSource.Lines:
                    if (format is FileContentFormat.Json or FileContentFormat.Xml)
                    {
                        changed = !NeedsDocument;
                        NeedsDocument = true;
                    }
                    else
                    {
                        changed = !NeedsLines;
                        NeedsLines = true;
                    }
                    break;
                case FileTagSource.Value:
                    if (address.Format is FileContentFormat.Json or FileContentFormat.Xml)
                    {
                        changed = !NeedsDocument;
                        NeedsDocument = true;
                    }
                    else
                    {
                        // The line flag is set before the selector is added, so a row or key
                        // request always comes with NeedsLines.
                        changed = !NeedsLines;
                        NeedsLines = true;
                        switch (address.Row)
                        {
                            case FileRowSelector.Number:
                                changed |= _rowNumbers.Add(address.RowNumber);
                                break;
                            case FileRowSelector.Matching:
                                // Only delimited rows are picked by key column; a text line is
                                // matched by containing the text.
                                if (address.Format != FileContentFormat.Text)
                                {
                                    changed |= _keys.Add(new FileKeyRequest(address.KeyColumnName, address.KeyColumnNumber, address.MatchText));
                                }
                                else
                                {
                                    // Contains is ordinal, so the same text differing in case is
                                    // collected twice.
                                    changed |= _contains.Add(address.MatchText);
                                }
                                break;
                        }
                    }
                    break;
            }
            return changed;
        }
    }
}
