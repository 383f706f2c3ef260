/*
 * Builds an indented XML document in memory and hands it out as raw bytes or as a Base64 string.
 * The constructor opens the document. Callers then nest WriteStartElement, WriteAttributeString
 * and WriteEndElement calls, and Finish closes everything and captures the bytes. Both save
 * methods throw until Finish has run.
 */
using System;
using System.IO;
using System.Xml;

namespace TACLibrary
{
    public class MyXmlWriter
    {
        private MemoryStream _stream;
        private XmlTextWriter _writer;
        private byte[] _bytes;

        public MyXmlWriter()
        {
            _stream = new MemoryStream();
            _writer = new XmlTextWriter(_stream, null);
            _writer.Formatting = Formatting.Indented;
            _writer.WriteStartDocument();
        }

        public void SaveToStream(Stream destStream)
        {
            if (_bytes == null)
            {
                throw new Exception("Cannot save to stream because writer has not finish writing.");
            }
            destStream.Write(_bytes, 0, _bytes.Length);
        }

        public string SaveAsBase64String()
        {
            if (_bytes == null)
            {
                throw new Exception("Cannot save to stream because writer has not finish writing.");
            }
            return Convert.ToBase64String(_bytes);
        }

        public void WriteStartElement(string name)
        {
            _writer.WriteStartElement(name);
        }

        public void WriteEndElement()
        {
            _writer.WriteEndElement();
        }

        public void WriteAttributeString(string name, string value)
        {
            _writer.WriteAttributeString(name, value);
        }

        /// <summary>
        /// Runs only once, because later calls see _bytes already set and do nothing. It also sets
        /// the writer to null, so every element and attribute call must come before it.
        /// </summary>
        public void Finish()
        {
            if (_bytes == null)
            {
                _writer.WriteEndDocument();
                _writer.Close();
                _stream.Close();
                // MemoryStream.ToArray still returns the content after the stream is closed, so
                // the bytes are copied after closing has flushed the writer.
                _bytes = _stream.ToArray();

                _writer = null;
                _stream = null;
            }
        }
    }
}
