/*
 * Passes one string between processes through a named 1024-byte shared memory block. A writer
 * calls MappedFileCreate and then MappedFileWriteString, which serializes the string with
 * BinaryFormatter at the start of the view. A reader calls MappedFileOpenForRead and then
 * MappedFileReadString, which deserializes it from the same place. Each write or read rewinds the
 * view, so the next one starts at offset 0.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace MSer2Ofd
{
    class MappedFileIPC
    {
        private const int MMF_MAX_SIZE = 1024;
        private const int MMF_VIEW_SIZE = 1024;

        private MemoryMappedFile mmf;
        private MemoryMappedViewStream mmvStream;

        public void MappedFileCreate (String name)
        {
            this.mmf = MemoryMappedFile.CreateOrOpen (name, MMF_MAX_SIZE, MemoryMappedFileAccess.ReadWrite);
            this.mmvStream = this.mmf.CreateViewStream (0, MMF_VIEW_SIZE);
        }

        public void MappedFileWriteString (string message)
        {
            if (this.mmf == null) return;

            //Writing data to a Memory Mapped File
            BinaryFormatter bf = new BinaryFormatter ();
            // A message whose serialized form exceeds the 1024-byte view cannot be written.
            bf.Serialize (this.mmvStream, message);

            // Rewinding puts the next write at offset 0, over the previous message.
            this.mmvStream.Seek (0, SeekOrigin.Begin);
        }
        public void MappedFileOpenForRead (String name)
        {
            try
            {
                this.mmf = MemoryMappedFile.OpenExisting (name);
                this.mmvStream = this.mmf.CreateViewStream (0, MMF_VIEW_SIZE);
            }
            catch
            {
                // If no block with this name exists, mmf becomes null, and later reads return an
                // empty string.
                this.mmf = null;
                return;
            }
        }

        public void MappedFileReadString (out string message)
        {
            message = string.Empty;

            if (this.mmf == null) return;

            BinaryFormatter bf = new BinaryFormatter ();
            // The binder refuses every type it is asked to resolve, so only payloads that need no
            // type lookup, such as a plain string, deserialize; any other payload raises
            // SerializationException.
            bf.Binder = new NoTypeBinder ();

            //Reading data from a Memory Mapped File
            byte [] buffer = new byte [MMF_VIEW_SIZE];
            if (this.mmvStream.CanRead)
            {
                // The whole view is read, so the serialized string must begin at offset 0.
                this.mmvStream.Read (buffer, 0, MMF_VIEW_SIZE);
                message = (string)bf.Deserialize (new MemoryStream (buffer));
                this.mmvStream.Seek (0, SeekOrigin.Begin);
            }
            return;
        }

        private sealed class NoTypeBinder : SerializationBinder
        {
            public override Type BindToType (String assemblyName, String typeName)
            {
                throw new SerializationException (String.Format ("Type not allowed : {0}", typeName));
            }
        }
    }
}
