/*
 * Holds file bytes, content type and name, set once in the constructor and read-only afterward;
 * the constructor takes fileName first.
 */
namespace Vallalin.Common.ApiModels
{
    public class VallalinFile
    {
        public byte[] Content { get; }
        public string ContentType { get; }
        public string FileName { get; }

        public VallalinFile(string fileName, byte[] content, string contentType)
        {
            Content = content;
            ContentType = contentType;
            FileName = fileName;
        }
    }
}
