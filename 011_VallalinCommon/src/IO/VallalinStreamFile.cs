/*
 * Pairs a file name with a stream of its content; both are set once, in the constructor.
 */
using System.IO;

namespace Vallalin.Common.IO
{
    public class VallalinStreamFile
    {
        public Stream Content { get; }
        public string FileName { get; }

        public VallalinStreamFile(string fileName, Stream content)
        {
            Content = content;
            FileName = fileName;
        }
    }
}
