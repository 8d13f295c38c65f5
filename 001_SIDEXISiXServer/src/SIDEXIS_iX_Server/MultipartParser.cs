using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SIDEXIS_iX_Server
{
    /// <summary>
    /// A form field of a multipart/form-data body that is not the file.
    /// </summary>
    public class MyContent
    {
        public string PropertyName { get; set; }
        public string StringData { get; set; }
    }

    /// <summary>
    /// Parses a multipart/form-data body: the file part gives Filename and FileContents, the other
    /// fields become MyContents unless only the file is wanted.
    /// </summary>
    public class MultipartParser : IDisposable
    {
        // Latin-1 maps every byte to one char, so string positions are byte positions.
        private static readonly Encoding _bytes = Encoding.GetEncoding(28591);

        public bool Success { get; private set; }
        public string Filename { get; private set; }
        public byte[] FileContents { get; private set; }
        public List<MyContent> MyContents { get; private set; }

        public MultipartParser(Stream stream, bool onlyFile)
        {
            MyContents = new List<MyContent>();
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            string body = _bytes.GetString(memory.ToArray());

            int lineEnd = body.IndexOf("\r\n", StringComparison.Ordinal);
            if (lineEnd <= 0)
                return;
            string delimiter = "\r\n" + body.Substring(0, lineEnd);
            int start = lineEnd + 2;
            int next;
            while ((next = body.IndexOf(delimiter, start, StringComparison.Ordinal)) >= 0)
            {
                string part = body.Substring(start, next - start);
                start = next + delimiter.Length + 2;
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0)
                    continue;
                string headers = part.Substring(0, headerEnd);
                string content = part.Substring(headerEnd + 4);
                string filename = HeaderValue(headers, "filename");
                if (filename != null)
                {
                    Filename = filename;
                    FileContents = _bytes.GetBytes(content);
                    Success = true;
                }
                else if (!onlyFile)
                {
                    MyContents.Add(new MyContent { PropertyName = HeaderValue(headers, "name"), StringData = Utf8(content) });
                }
            }
        }

        private static string HeaderValue(string headers, string name)
        {
            string key = " " + name + "=\"";
            int index = headers.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
                return null;
            index += key.Length;
            return Utf8(headers.Substring(index, headers.IndexOf('"', index) - index));
        }

        /// <summary>
        /// The UTF-8 text of a stretch of the body.
        /// </summary>
        private static string Utf8(string bytes)
        {
            return Encoding.UTF8.GetString(_bytes.GetBytes(bytes));
        }

        public void Dispose()
        {
            FileContents = null;
            MyContents.Clear();
        }
    }
}
