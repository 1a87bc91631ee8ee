/*
 * Static helpers for files and pictures on Android. They launch system pickers, turn a picker
 * result back into a name, path, File or Bitmap, read and write text, and create, copy or delete
 * files and folders. Pick* methods only start an ActionGetContent intent with a MIME type and one
 * PICK_* request code. The caller's OnActivityResult matches that code and passes the result
 * Intent to the *FromIntent helpers. GetFilePathFromURI maps Uris to paths by provider authority,
 * reading _data through GetURIDataColumn.
 */
using System;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Graphics;
using Android.Net;
using Android.OS;
using Android.Provider;
using Java.IO;
using Java.Nio.Channels;

namespace CustomControls.AldevanLib
{
    public static class AldevanFile
    {
        public const string DalvaLixFolderName = "VelnoTor";
        /// <summary>
        /// These are request codes for StartActivityForResult. They must stay distinct from each
        /// other and from any other code the same activity or fragment uses, or OnActivityResult
        /// cannot tell the results apart.
        /// </summary>
        public const int APP_SPECIFIC_REQUEST_CODE = 200;
        public const int PICK_VIDEO = 6;
        public const int PICK_PDF = 5;
        public const int PICK_FILE = 4;
        public const int PICK_PHOTO = 3;
        public const int PICK_TEXT = 2;

        /// <summary>
        /// The Fragment overloads deliver the result to that fragment's OnActivityResult. The
        /// Activity overloads deliver it to the activity's.
        /// </summary>
        public static void PickPDFFileFromDevice(Android.App.Fragment frag)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("application/pdf");
            frag.StartActivityForResult(intent, PICK_PDF);
        }

        /// <summary>
        /// type and ext are joined with "/" into a MIME type: ("image", "png") gives "image/png",
        /// and ("*", "*") accepts any file. The result comes back under PICK_FILE.
        /// </summary>
        public static void PickFileFromDevice(Android.App.Fragment frag, string type, string ext)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType(type + "/" + ext);
            frag.StartActivityForResult(intent, PICK_FILE);
        }

        public static void PickVideoFromDevice(Android.App.Fragment frag)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("video/*");
            frag.StartActivityForResult(intent, PICK_VIDEO);
        }

        public static void PickVideoFromDevice(Android.App.Activity act)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("video/*");
            act.StartActivityForResult(intent, PICK_VIDEO);
        }

        public static void PickImageFromDevice(Android.App.Fragment frag)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("image/*");
            frag.StartActivityForResult(intent, PICK_PHOTO);
        }

        public static void PickImageFromDevice(Android.App.Activity act)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("image/*");
            act.StartActivityForResult(intent, PICK_PHOTO);
        }

        public static void PickTextFileFromDevice(Android.App.Fragment frag)
        {
            Intent intent = new Intent(Intent.ActionGetContent);
            intent.SetType("text/*");
            frag.StartActivityForResult(intent, PICK_TEXT);
        }

        /// <summary>
        /// FileWriter encodes with the platform default charset. The writer is closed and disposed
        /// in finally, so the handle is released even when Write throws, and the exception still
        /// reaches the caller.
        /// </summary>
        public static void WriteTextToFile(Java.IO.File file, string text)
        {
            // Any existing content is overwritten, not appended.
            FileWriter writer = new FileWriter(file);
            try
            {
                writer.Write(text);
            }
            finally
            {
                writer.Close();
                writer.Dispose();
            }
        }

        /// <summary>
        /// Rebuilds the text with "\n" after every line, including the last. ReadLine accepts "\n",
        /// "\r" and "\r\n" as line ends, so "a\r\nb" comes back as "a\nb\n", and an empty file
        /// gives "". Both readers are closed in finally, buffered one first.
        /// </summary>
        public static string GetTextFromFile(Java.IO.File file)
        {
            string finalText = "";
            string tempText = "";
            FileReader reader = new FileReader(file);
            BufferedReader bufReader = new BufferedReader(reader);
            try
            {
                tempText = bufReader.ReadLine();
                while (tempText != null)
                {
                    finalText += tempText + "\n";
                    tempText = bufReader.ReadLine();
                }
            }
            finally
            {
                bufReader.Close();
                bufReader.Dispose();
                reader.Close();
                reader.Dispose();
            }
            return finalText;
        }

        public static Java.IO.File GetAppFolder(Activity activity)
        {
            // GetExternalFilesDir(null) gives the app's own root folder on external storage, which
            // the system removes together with the app.
            return activity.GetExternalFilesDir(null);
        }

        /// <summary>
        /// Returns tempFolderName under the app folder and leaves any contents in place. When the
        /// folder is absent, Mkdirs creates it and any missing parents. RecreateTempFolder is the
        /// variant that empties it.
        /// </summary>
        public static Java.IO.File GetTempFolder(Activity activity, string tempFolderName)
        {
            Java.IO.File folder = GetAppFolder(activity);
            Java.IO.File tempFile = new Java.IO.File(folder.AbsolutePath, tempFolderName);
            if (tempFile.Exists())
            {
                return tempFile;
            }
            else
            {
                tempFile.Mkdirs();
                return tempFile;
            }
        }

        public static void LaunchFile(Activity activity, string path)
        {
            global::Android.Net.Uri uriForFile = global::Android.Net.Uri.FromFile(new Java.IO.File(path));
            Intent intent = new Intent(Intent.ActionView, uriForFile);
            activity.StartActivity(intent);
        }

        /// <summary>
        /// Always yields an empty tempFolderName folder: an existing one is deleted with everything
        /// inside it, then made again.
        /// </summary>
        public static Java.IO.File RecreateTempFolder(Activity activity, string tempFolderName)
        {
            Java.IO.File folder = GetAppFolder(activity);
            Java.IO.File tempFile = new Java.IO.File(folder.AbsolutePath, tempFolderName);
            if (tempFile.Exists())
            {
                DeleteFileAndFolder(tempFile);
                tempFile.Mkdirs();
                return tempFile;
            }
            else
            {
                tempFile.Mkdirs();
                return tempFile;
            }
        }

        /// <summary>
        /// Recycle frees the pixel memory, after which the bitmap can no longer be drawn. Because
        /// bitmap is passed by ref, the caller's variable is nulled too. A null bitmap is skipped,
        /// so a second call does nothing.
        /// </summary>
        public static void ReleaseBitmapMemory(ref Bitmap bitmap)
        {
            if (bitmap != null)
            {
                bitmap.Recycle();
                bitmap = null;
            }
        }

        /// <summary>
        /// DecodeFile returns null when the file is missing or is not a decodable image.
        /// </summary>
        public static Bitmap GetBitmapFromFile(string filePath)
        {
            return BitmapFactory.DecodeFile(filePath);
        }

        public static Bitmap GetBitmapFromFile(Java.IO.File file)
        {
            return BitmapFactory.DecodeFile(file.AbsolutePath);
        }

        public static Bitmap GetBitmapFromIntent(Activity activity, Intent data)
        {
            System.IO.Stream imageStream = activity.ContentResolver.OpenInputStream(data.Data);
            Bitmap bitmap = BitmapFactory.DecodeStream(imageStream);
            imageStream.Dispose();
            return bitmap;
        }

        /// <summary>
        /// Deletes depth first, because File.Delete only removes empty directories. For a/b/c.txt
        /// the order is c.txt, then b, then a. A plain file skips the loop and is deleted directly.
        /// </summary>
        public static void DeleteFileAndFolder(Java.IO.File fileOrDirectory)
        {
            if (fileOrDirectory.IsDirectory)
            {
                foreach (Java.IO.File child in fileOrDirectory.ListFiles())
                {
                    DeleteFileAndFolder(child);
                }
            }
            fileOrDirectory.Delete();
        }

        public static string GetFilenameFromIntent(Activity activity, Intent data)
        {
            Android.Net.Uri uri = data.Data;
            string uriString = uri.ToString();
            Java.IO.File myFile = new Java.IO.File(uriString);
            string displayName = null;

            if (uriString.StartsWith("content://"))
            {
                ICursor cursor = null;
                try
                {
                    cursor = activity.ContentResolver.Query(uri, null, null, null, null);
                    if (cursor != null && cursor.MoveToFirst())
                    {
                        displayName = cursor.GetString(cursor.GetColumnIndex(MediaStore.Images.ImageColumns.DisplayName));
                    }
                }
                finally
                {
                    // The cursor is closed here even if reading the column throws.
                    if (cursor != null)
                        cursor.Close();
                }
            }
            else if (uriString.StartsWith("file://"))
            {
                displayName = myFile.Name;
            }
            return displayName;
        }

        public static Java.IO.File GetFileFromIntent(Activity activity, Intent data)
        {
            Android.Net.Uri uri = data.Data;
            // Null when no path can be found for the Uri.
            string path = GetFilePathFromURI(activity, uri);
            return path == null ? null : new Java.IO.File(path);
        }

        public static Java.IO.File GetExternalStorageFolder()
        {
            return Android.OS.Environment.ExternalStorageDirectory;
        }

        /// <summary>
        /// Returns foldername directly under the shared external storage root, creating it when
        /// absent.
        /// </summary>
        public static Java.IO.File GetFolderInExternalStorageFolder(string foldername)
        {
            Java.IO.File driveFile = GetExternalStorageFolder();
            Java.IO.File folder = new Java.IO.File(driveFile, foldername);
            if (folder.Exists())
            {
                return folder;
            }
            else
            {
                folder.Mkdirs();
                return folder;
            }
        }

        /// <summary>
        /// Makes sure both folder and file exist, then returns the file. An existing file keeps its
        /// content. Otherwise an empty file is created, along with the folder if needed.
        /// CreateNewFile can throw an IOException, which reaches the caller.
        /// </summary>
        public static Java.IO.File GetFileInFolder(Java.IO.File folder, string filename)
        {
            if (folder.Exists())
            {
                Java.IO.File file = new Java.IO.File(folder, filename);
                if (file.Exists())
                {
                    return file;
                }
                else
                {
                    file.CreateNewFile();
                    return file;
                }
            }
            else
            {
                folder.Mkdirs();
                Java.IO.File file = new Java.IO.File(folder, filename);
                file.CreateNewFile();
                return file;
            }
        }

        /// <summary>
        /// Deletes folder/filename only when both exist; a missing folder or file does nothing.
        /// </summary>
        public static void DeleteFileInFolder(Java.IO.File folder, string filename)
        {
            if (folder.Exists())
            {
                Java.IO.File file = new Java.IO.File(folder, filename);
                if (file.Exists())
                {
                    file.Delete();
                }
            }
        }

        /// <summary>
        /// Opens a .NET FileStream on the absolute path with the caller's mode and access; the
        /// caller owns and disposes the stream.
        /// </summary>
        public static System.IO.Stream GetFileStream(Java.IO.File file, System.IO.FileMode mode, System.IO.FileAccess access)
        {
            return new System.IO.FileStream(file.AbsolutePath, mode, access);
        }

        public static string GetFileExtension(string fileName)
        {
            // The result includes the dot: "clip.mp4" gives ".mp4". A name with no dot gives "".
            int dot = fileName.LastIndexOf('.');
            return dot < 0 ? "" : fileName.Substring(dot);
        }

        /// <summary>
        /// FileOutputStream creates the destination or truncates an existing one, so its old
        /// content is replaced.
        /// </summary>
        public static void CopyFile(Java.IO.File source, Java.IO.File destination)
        {
            // The destination is opened inside the try block, so the source is closed even when
            // that open fails.
            FileChannel inChannel =  (new FileInputStream(source)).Channel;
            FileChannel outChannel = null;
            try
            {
                outChannel = (new FileOutputStream(destination)).Channel;
                // Copies the whole source, from offset 0 to Size(), in one transfer. Any exception
                // inside this block is passed on to the caller once both channels are closed.
                inChannel.TransferTo(0, inChannel.Size(), outChannel);
            }
            finally
            {
                if (inChannel != null)
                    inChannel.Close();
                if (outChannel != null)
                    outChannel.Close();
            }
        }

        /// <summary>
        /// Holds the write and read external storage permission names in one array, the form that
        /// permission checks and requests take.
        /// </summary>
        public static string[] PermissionsStorage =
        {
            Android.Manifest.Permission.WriteExternalStorage,
            Android.Manifest.Permission.ReadExternalStorage
        };

        /// <summary>
        /// Turns a Uri into a file system path, or null. On KitKat and later, document Uris are
        /// routed by authority. Other content Uris query _data, and file Uris return their own
        /// path. For example, the document id "primary:DCIM/a.jpg" becomes the storage root plus
        /// "/DCIM/a.jpg". A document from any other provider falls through to the final null.
        /// </summary>
        public static string GetFilePathFromURI(Context context, Android.Net.Uri uri)
        {
            // DocumentProvider
            if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && DocumentsContract.IsDocumentUri(context, uri))
            {
                // ExternalStorageProvider
                if (IsURIExternalStorageDocument(uri))
                {
                    string docId = DocumentsContract.GetDocumentId(uri);
                    string[] split = docId.Split(new char[] { ':' });
                    string type = split[0];

                    // ToLower lets "Primary" match too. Ids naming any other volume fall through
                    // to null.
                    if ("primary".Equals(type.ToLower()))
                    {
                        return Android.OS.Environment.ExternalStorageDirectory + "/" + split[1];
                    }
                }
                // DownloadsProvider
                else if (IsURIDownloadsDocument(uri))
                {
                    string id = DocumentsContract.GetDocumentId(uri);
                    // A "raw:" id holds the path itself. Other Downloads document ids are looked up
                    // as numbers; an id that is no number (such as "msf:12") gives no path.
                    if (id.StartsWith("raw:"))
                        return id.Substring(4);
                    long number;
                    if (!long.TryParse(id, out number))
                        return null;
                    Android.Net.Uri contentUri = ContentUris.WithAppendedId(Android.Net.Uri.Parse("content://downloads/public_downloads"), number);

                    return GetURIDataColumn(context, contentUri, null, null);
                }
                // MediaProvider
                else if (IsURIMediaDocument(uri))
                {
                    string docId = DocumentsContract.GetDocumentId(uri);
                    string[] split = docId.Split(new char[] { ':' });
                    string type = split[0];

                    Android.Net.Uri contentUri = null;
                    // A type other than image, video or audio gives no path.
                    if ("image".Equals(type))
                    {
                        contentUri = MediaStore.Images.Media.ExternalContentUri;
                    }
                    else if ("video".Equals(type))
                    {
                        contentUri = MediaStore.Video.Media.ExternalContentUri;
                    }
                    else if ("audio".Equals(type))
                    {
                        contentUri = MediaStore.Audio.Media.ExternalContentUri;
                    }
                    else
                    {
                        return null;
                    }

                    // For "image:45", split[1] is "45", matched against _id in the Images table.
                    // The ? placeholder keeps the id out of the query text.
                    string selection = "_id=?";
                    string[] selectionArgs = new string[] {
                        split[1]
                    };

                    return GetURIDataColumn(context, contentUri, selection, selectionArgs);
                }
            }
            // MediaStore 
            else if ("content".Equals(uri.Scheme.ToLower()))
            {
                // Any other content Uri is asked for _data directly. Providers without that column
                // make GetURIDataColumn throw.
                return GetURIDataColumn(context, uri, null, null);
            }
            // File
            else if ("file".Equals(uri.Scheme.ToLower()))
            {
                return uri.Path;
            }
            return null;
        }

        /// <summary>
        /// Queries uri for the _data column alone and returns its value from the first row. A null
        /// cursor or no rows gives null, and a provider without _data makes GetColumnIndexOrThrow
        /// throw. The finally block closes the cursor even after the return inside try.
        /// </summary>
        public static string GetURIDataColumn(Context context, Android.Net.Uri uri, string selection, string[] selectionArgs)
        {
            ICursor cursor = null;
            string column = "_data";
            string[] projection = {
		                column
	        };

            try
            {
                cursor = context.ContentResolver.Query(uri, projection, selection, selectionArgs, null);
                if (cursor != null && cursor.MoveToFirst())
                {
                    int index = cursor.GetColumnIndexOrThrow(column);
                    return cursor.GetString(index);
                }
            }
            finally
            {
                if (cursor != null)
                    cursor.Close();
            }
            return null;
        }

        /// <summary>
        /// The literal sits on the left of Equals, so a Uri with a null authority gives false
        /// instead of throwing. The same holds for the two checks below.
        /// </summary>
        public static bool IsURIExternalStorageDocument(Android.Net.Uri uri)
        {
            return "com.android.externalstorage.documents".Equals(uri.Authority);
        }

        public static bool IsURIDownloadsDocument(Android.Net.Uri uri)
        {
            return "com.android.providers.downloads.documents".Equals(uri.Authority);
        }

        public static bool IsURIMediaDocument(Android.Net.Uri uri)
        {
            return "com.android.providers.media.documents".Equals(uri.Authority);
        }
    }
}
