// Stand-in for Android's content classes of Xamarin's Mono.Android: Uris, intents, bundles, the
// content resolver (serving the rows its host side registers), documents and media providers,
// external storage as a folder of this machine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }

        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        public string Scheme => text.Contains(":") ? text.Substring(0, text.IndexOf(':')) : null;

        string Hierarchy => text.Substring(text.IndexOf(':') + 1).Split('?', '#')[0];

        public string Authority
        {
            get
            {
                string h = Hierarchy;
                if (!h.StartsWith("//")) return null;
                h = h.Substring(2);
                int slash = h.IndexOf('/');
                return slash < 0 ? h : h.Substring(0, slash);
            }
        }

        public string Path
        {
            get
            {
                string h = Hierarchy;
                if (h.StartsWith("//")) h = h.Length > 2 + Authority.Length ? h.Substring(2 + Authority.Length) : "";
                return System.Uri.UnescapeDataString(h);
            }
        }

        public IList<string> PathSegments =>
            Hierarchy.Substring(Hierarchy.StartsWith("//") ? 2 + Authority.Length : 0)
                .Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(System.Uri.UnescapeDataString).ToList();

        public override string ToString() => text;
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { Kitkat = 19 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This is always Kitkat (19) here. On a device it is the running system's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt = BuildVersionCodes.Kitkat;
        }
    }

    public static class Environment
    {
        /// <summary>The device's external storage: a folder of this machine that the host side sets.</summary>
        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Android.App.Device.StorageRoot);
    }

    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutInt(string key, int value) => values[key] = value;
        /// <summary>
        /// A value of another type throws InvalidCastException here. Android's Bundle logs a
        /// warning and returns 0.
        /// </summary>
        public int GetInt(string key) => values.TryGetValue(key, out object v) ? (int)v : 0;
        internal void Put(string key, object value) => values[key] = value;
        internal object Get(string key) => values.TryGetValue(key, out object v) ? v : null;
    }
}

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public ContentResolver ContentResolver { get; } = new ContentResolver();
    }

    public enum DialogButtonType { Positive = -1, Negative = -2 }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which) { Which = which; }
        public int Which { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        public Intent(string action) { Action = action; }
        public Intent(string action, Android.Net.Uri uri) { Action = action; Data = uri; }
        public Intent(Context packageContext, Type type) { Component = type; }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public Type Component { get; }
        public Android.OS.Bundle Extras { get; } = new Android.OS.Bundle();

        public Intent SetType(string type) { Type = type; return this; }
        public Intent PutExtra(string name, Java.Lang.Object value) { Extras.Put(name, value); return this; }
        public Java.Lang.Object GetParcelableExtra(string name) => Extras.Get(name) as Java.Lang.Object;
    }

    public static class ContentUris
    {
        public static Android.Net.Uri WithAppendedId(Android.Net.Uri contentUri, long id) => Android.Net.Uri.Parse(contentUri + "/" + id);
    }

    public class ContentResolver
    {
        /// <summary>Host side: the rows the device's providers serve, by content Uri.</summary>
        public static readonly Dictionary<string, List<Dictionary<string, string>>> Rows = new Dictionary<string, List<Dictionary<string, string>>>();

        public static void Register(string uri, Dictionary<string, string> row)
        {
            if (!Rows.ContainsKey(uri)) Rows[uri] = new List<Dictionary<string, string>>();
            Rows[uri].Add(row);
        }

        /// <summary>Serves the registered rows of the Uri; a selection "column=?" keeps the rows whose column is the argument. A null Uri throws, as on the device.</summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder)
        {
            if (uri == null) throw new ArgumentNullException(nameof(uri));
            if (!Rows.TryGetValue(uri.ToString(), out var rows)) return null;
            if (selection != null)
            {
                // Only a selection of the form "column=?" is understood, compared with the first
                // argument, and sortOrder is ignored. Android passes the selection, its arguments
                // and sortOrder to the provider.
                string column = selection.Split('=')[0].Trim();
                rows = rows.Where(r => r.TryGetValue(column, out string v) && v == selectionArgs[0]).ToList();
            }
            return new Android.Database.Cursor(rows, projection);
        }

        public System.IO.Stream OpenInputStream(Android.Net.Uri uri) => System.IO.File.OpenRead(PathOf(uri));

        internal string PathOf(Android.Net.Uri uri)
        {
            if (uri.Scheme == "file") return uri.Path;
            var cursor = Query(uri, null, null, null, null);
            if (cursor == null || !cursor.MoveToFirst()) throw new Java.IO.FileNotFoundException(uri.ToString());
            return cursor.GetString(cursor.GetColumnIndexOrThrow("_data"));
        }
    }
}

namespace Java.IO
{
    public class FileNotFoundException : System.IO.IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        bool MoveToFirst();
        int GetColumnIndex(string columnName);
        int GetColumnIndexOrThrow(string columnName);
        string GetString(int columnIndex);
        void Close();
    }

    class Cursor : ICursor
    {
        readonly List<Dictionary<string, string>> rows;
        readonly string[] columns;
        int position = -1;

        public Cursor(List<Dictionary<string, string>> rows, string[] projection)
        {
            this.rows = rows;
            columns = projection ?? rows.SelectMany(r => r.Keys).Distinct().ToArray();
        }

        public bool MoveToFirst() { position = 0; return rows.Count > 0; }
        public int GetColumnIndex(string columnName) => Array.IndexOf(columns, columnName);

        public int GetColumnIndexOrThrow(string columnName)
        {
            int index = GetColumnIndex(columnName);
            if (index < 0) throw new Java.Lang.IllegalArgumentException("column '" + columnName + "' does not exist");
            return index;
        }

        public string GetString(int columnIndex) => rows[position].TryGetValue(columns[columnIndex], out string v) ? v : null;
        public void Close() { }
    }
}

namespace Java.Lang
{
    public class IllegalArgumentException : System.ArgumentException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }
}

namespace Android.Provider
{
    public static class DocumentsContract
    {
        public static bool IsDocumentUri(Android.Content.Context context, Android.Net.Uri uri)
        {
            var segments = uri?.PathSegments;
            // The authority is not checked against the installed document providers, as Android
            // does. Only a two-segment "document/id" path counts.
            return uri?.Scheme == "content" && segments.Count == 2 && segments[0] == "document";
        }

        /// <summary>
        /// This returns the second path segment of any Uri that has one. Android throws
        /// IllegalArgumentException for a Uri that is not a document Uri.
        /// </summary>
        public static string GetDocumentId(Android.Net.Uri documentUri) => documentUri.PathSegments[1];
    }

    public static class MediaStore
    {
        public static class Images
        {
            public static class ImageColumns { public const string DisplayName = "_display_name"; }
            public static class Media { public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/images/media"); }
        }

        public static class Video
        {
            public static class Media { public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/video/media"); }
        }

        public static class Audio
        {
            public static class Media { public static Android.Net.Uri ExternalContentUri => Android.Net.Uri.Parse("content://media/external/audio/media"); }
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleSpinnerItem = 17367048;
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}
