// Stand-in for the HttpMultipartParser package, which the registry does not serve: parses a
// multipart/form-data body, whose first line names the boundary, into its file parts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace HttpMultipartParser
{
    public class FilePart
    {
        public FilePart(string fileName, Stream data)
        {
            FileName = fileName;
            Data = data;
        }

        public string FileName { get; }
        public Stream Data { get; }
    }

    public class MultipartFormDataParser
    {
        public List<FilePart> Files { get; } = new List<FilePart>();

        public static MultipartFormDataParser Parse(Stream stream)
        {
            var body = new MemoryStream();
            stream.CopyTo(body);
            byte[] data = body.ToArray();

            int lineEnd = IndexOf(data, Encoding.ASCII.GetBytes("\r\n"), 0);
            if (lineEnd <= 2 || data[0] != '-' || data[1] != '-')
                throw new InvalidDataException("No multipart boundary at the start of the body");
            byte[] delimiter = Encoding.ASCII.GetBytes("\r\n" + Encoding.ASCII.GetString(data, 0, lineEnd));
            byte[] headerEnd = Encoding.ASCII.GetBytes("\r\n\r\n");

            var parser = new MultipartFormDataParser();
            int pos = lineEnd + 2;
            while (true)
            {
                int next = IndexOf(data, delimiter, pos);
                if (next < 0)
                    throw new InvalidDataException("The multipart body has no closing boundary");
                int headersEnd = IndexOf(data, headerEnd, pos);
                if (headersEnd < 0 || headersEnd > next)
                    throw new InvalidDataException("A multipart section has no headers");
                string headers = Encoding.UTF8.GetString(data, pos, headersEnd - pos);
                string fileName = Parameter(headers, "filename");
                // Sections without a filename are dropped here, unlike HttpMultipartParser, which
                // keeps them in its Parameters list.
                if (fileName != null)
                {
                    int start = headersEnd + headerEnd.Length;
                    parser.Files.Add(new FilePart(fileName, new MemoryStream(data, start, next - start, false)));
                }
                pos = next + delimiter.Length;
                if (pos + 2 <= data.Length && data[pos] == '-' && data[pos + 1] == '-')
                    return parser;
                pos += 2;
            }
        }

        /// <summary>A parameter of the Content-Disposition header, quoted or not.</summary>
        static string Parameter(string headers, string name)
        {
            var match = Regex.Match(headers, "[;\\s]" + name + "=(?:\"([^\"]*)\"|([^;\\r\\n]*))", RegexOptions.IgnoreCase);
            return match.Success ? (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value.Trim()) : null;
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            int at = data.AsSpan(from).IndexOf(pattern);
            return at < 0 ? -1 : from + at;
        }
    }
}
