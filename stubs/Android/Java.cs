// Stand-in for the Java.* classes of Xamarin's Mono.Android: Java.IO files and channels over
// real files of this machine.
using System;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub, whereas in Mono.Android disposing releases the Java object
        /// behind the wrapper.
        /// </summary>
        public virtual void Dispose() { }
    }

    public interface ICharSequence
    {
        char CharAt(int index);
        int Length();
    }

    public class String : Object, ICharSequence
    {
        readonly string value;
        public String(string value) { this.value = value; }
        public char CharAt(int index) => value[index];
        public int Length() => value.Length;
        public override string ToString() => value;
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public string Path { get; }
        public File(string path) { Path = path.Length > 1 ? path.TrimEnd('/') : path; }
        public File(string parent, string child) : this(parent + "/" + child) { }
        public File(File parent, string child) : this(parent.Path, child) { }

        public string AbsolutePath => Path.StartsWith("/") ? Path : System.IO.Path.Combine(Environment.CurrentDirectory, Path);
        public string Name => Path.Substring(Path.LastIndexOf('/') + 1);
        public bool IsDirectory => System.IO.Directory.Exists(AbsolutePath);
        public bool Exists() => IsDirectory || System.IO.File.Exists(AbsolutePath);

        public bool Mkdirs()
        {
            if (Exists()) return false;
            System.IO.Directory.CreateDirectory(AbsolutePath);
            return true;
        }

        public bool CreateNewFile()
        {
            if (Exists()) return false;
            System.IO.File.Create(AbsolutePath).Close();
            return true;
        }

        public bool Delete()
        {
            if (IsDirectory)
            {
                if (System.IO.Directory.EnumerateFileSystemEntries(AbsolutePath).GetEnumerator().MoveNext()) return false;
                System.IO.Directory.Delete(AbsolutePath);
                return true;
            }
            if (!Exists()) return false;
            System.IO.File.Delete(AbsolutePath);
            return true;
        }

        public File[] ListFiles()
        {
            if (!IsDirectory) return null;
            // Entries come back as absolute paths even when this file's path is relative, unlike
            // Java, which builds each entry from this file's own path and the entry name.
            return Array.ConvertAll(System.IO.Directory.GetFileSystemEntries(AbsolutePath), p => new File(p));
        }

        public override string ToString() => Path;
    }

    public class Writer : Java.Lang.Object
    {
        protected System.IO.TextWriter writer;
        public void Write(string text) => writer.Write(text);
        public void Close() => writer.Close();
    }

    public class FileWriter : Writer
    {
        public FileWriter(File file) { writer = new System.IO.StreamWriter(file.AbsolutePath, false); }
    }

    public class Reader : Java.Lang.Object
    {
        protected internal System.IO.TextReader reader;
        public void Close() => reader.Close();
    }

    public class FileReader : Reader
    {
        public FileReader(File file) { reader = new System.IO.StreamReader(file.AbsolutePath); }
    }

    public class BufferedReader : Reader
    {
        public BufferedReader(Reader source) { reader = source.reader; }
        public string ReadLine() => reader.ReadLine();
    }

    public class FileInputStream : Java.Lang.Object
    {
        public Java.Nio.Channels.FileChannel Channel { get; }
        public FileInputStream(File file) { Channel = new Java.Nio.Channels.FileChannel(System.IO.File.OpenRead(file.AbsolutePath)); }
    }

    public class FileOutputStream : Java.Lang.Object
    {
        public Java.Nio.Channels.FileChannel Channel { get; }
        public FileOutputStream(File file) { Channel = new Java.Nio.Channels.FileChannel(System.IO.File.Create(file.AbsolutePath)); }
    }
}

namespace Java.Nio.Channels
{
    public class FileChannel : Java.Lang.Object
    {
        readonly System.IO.FileStream stream;
        public FileChannel(System.IO.FileStream stream) { this.stream = stream; }
        public long Size() => stream.Length;

        public long TransferTo(long position, long count, FileChannel target)
        {
            // Moves this channel's position to the start of the range and leaves it after the
            // bytes read, unlike Java's transferTo, which does not change this channel's position.
            stream.Position = position;
            byte[] buffer = new byte[81920];
            long done = 0;
            int n;
            while (done < count && (n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, count - done))) > 0)
            {
                target.stream.Write(buffer, 0, n);
                done += n;
            }
            return done;
        }

        public void Close() => stream.Close();
    }
}
