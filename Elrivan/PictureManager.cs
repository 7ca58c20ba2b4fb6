/*
 * Speaker photos loaded in three tiers keyed by Speaker.Key: an in-memory cache, jpg files in
 * isolated storage under .photos, then a server download. LoadPictureFast returns a cached photo
 * or the placeholder. LoadPictureAsync answers at once from cache or placeholder, otherwise reads
 * the stored file on the thread pool and decodes it on the UI dispatcher. With no stored file, or
 * on any read error, it downloads, writes the file, decodes it and caches it. Failed keys are
 * remembered as broken and get the placeholder from then on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Elrivan.Ux.Model;

namespace Elrivan
{
  namespace Ux
  {
    /// <summary>
    /// Carries the caller's callback and the speaker key through the thread-pool work item and the
    /// WebClient user token.
    /// </summary>
    public class PictureManagerAsyncState
    {
      public PictureManager.LoadImageCallback Callback { get; set; }
      public string Key { get; set; }
    }

    public class PictureManager
    {
      private const string photoDir = ".photos";
      private object locker = new object ();
      /// <summary>
      /// Decoded photos by speaker key; every access in this class takes locker, since callers and
      /// dispatcher callbacks both reach it.
      /// </summary>
      private Dictionary<string, BitmapImage> speakerPhotos = new Dictionary<string, BitmapImage>();
      /// <summary>
      /// Keys whose download or save failed; no code in this class removes an entry.
      /// </summary>
      private Dictionary<string, bool> brokenPhotos = new Dictionary<string, bool> ();
      private Dispatcher dispatcher;
      public delegate void LoadImageCallback (BitmapImage image);
      private IsolatedStorageFile iso;
      private BitmapImage defaultSpeakerPhoto;

      public PictureManager (IsolatedStorageFile iso)
      {
        defaultSpeakerPhoto = new BitmapImage();
        // The placeholder is decoded once from the embedded asset and shared by every default
        // return.
        defaultSpeakerPhoto.SetSource (Application.GetResourceStream (new Uri ("/Elrivan;Component/Assets/nophoto.png", UriKind.Relative)).Stream);
        this.iso = iso;
      }

      /// <summary>
      /// Never starts a load; a speaker missing either name gets the placeholder without the cache
      /// being consulted.
      /// </summary>
      public BitmapImage LoadPictureFast (Speaker speaker)
      {
        BitmapImage photo;
        if (speaker != null && speaker.FirstName != null && speaker.LastName != null) {
          lock (locker) {
            if (speakerPhotos.TryGetValue (speaker.Key, out photo)) {
              return photo;
            }
          }
        }
        return defaultSpeakerPhoto;
      }

      public void LoadPictureAsync (Speaker speaker, LoadImageCallback callback)
      {
        // Incomplete speakers and known-broken keys get the placeholder synchronously, on the
        // caller's thread.
        if (speaker == null || speaker.FirstName == null || speaker.LastName == null || brokenPhotos.ContainsKey (speaker.Key)) {
          callback (defaultSpeakerPhoto);
          return;
        }
        lock (locker) {
          BitmapImage photo;
          if (speakerPhotos.TryGetValue (speaker.Key, out photo)) {
            callback (photo);
            return;
          }
        }
        // Captured on the first async load and reused by the worker thread; this needs RootVisual
        // to be set already.
        if (dispatcher == null) {
          dispatcher = ((FrameworkElement) Application.Current.RootVisual).Dispatcher;
        }

        PictureManagerAsyncState state = new PictureManagerAsyncState();
        state.Callback = callback;
        state.Key = speaker.Key;

        // Bundled into one state object because WaitCallback takes a single argument.
        ThreadPool.QueueUserWorkItem (new WaitCallback (LoadStoredPicture), state);
      }

      private void LoadStoredPicture (object p)
      {
        PictureManagerAsyncState state = p as PictureManagerAsyncState;
        // Opens its own user store here; the iso passed to the constructor is used only on the
        // download path.
        using (IsolatedStorageFile iso = IsolatedStorageFile.GetUserStoreForApplication()) {
          string fullpath = Path.Combine (photoDir, state.Key + ".jpg");
          if (iso.FileExists (fullpath)) {
            try {
              using (IsolatedStorageFileStream fs = new IsolatedStorageFileStream (fullpath, FileMode.Open, iso)) {
                byte[] bits = new byte[fs.Length];
                fs.Read (bits, 0, bits.Length);
                // The bytes are read off-thread, but the BitmapImage is created and cached on the
                // dispatcher thread, where the callback also runs.
                dispatcher.BeginInvoke (() =>
                {
                  BitmapImage photo = new BitmapImage ();
                  photo.SetSource (new MemoryStream (bits));
                  lock (locker) {
                    speakerPhotos[state.Key] = photo;
                  }
                  state.Callback (photo);
                });
                // Skips the download fallback; an exception in the try is swallowed and falls
                // through to it.
                return;
              }
            }
            catch (Exception) { }
          }
        }

        // Otherwise, asynchronously request the photo from the server
        dispatcher.BeginInvoke (() =>
        {
          // The download starts on the dispatcher thread.
          DownloadPicture (state);
        });
      }

      private void DownloadPicture (PictureManagerAsyncState state)
      {
        WebClient wc = new WebClient();
        wc.OpenReadCompleted += new OpenReadCompletedEventHandler (OnPictureDownloaded);
        // State is the user token, so OnPictureDownloaded can recover the key and callback.
        wc.OpenReadAsync (new Uri ("https://sync.conference.example/speakerPictures.aspx?speakerName=" + state.Key), state);
      }

      private void OnPictureDownloaded (object sender, OpenReadCompletedEventArgs e)
      {
        PictureManagerAsyncState state = e.UserState as PictureManagerAsyncState;
        if (e.Error == null) {
          try {
            // Locking iso serializes the create, write and reread of photo files across concurrent
            // downloads.
            lock (iso) {
              if (!iso.DirectoryExists (photoDir)) {
                iso.CreateDirectory (photoDir);
              }

              // FileMode.Create truncates any existing file; the response is copied in 1 KB chunks
              // until Read returns 0.
              using (IsolatedStorageFileStream fs = iso.OpenFile (Path.Combine (photoDir, state.Key + ".jpg"), FileMode.Create, FileAccess.Write, FileShare.Write)) {
                byte[] buffer = new byte[1024];
                while (true) {
                  int count = e.Result.Read (buffer, 0, buffer.Length);
                  if (count <= 0) {
                    break;
                  }
                  fs.Write (buffer, 0, count);
                }
              }

              // Decodes from the file just written, so the cached image and the stored file hold
              // the same bytes.
              using (IsolatedStorageFileStream fs = iso.OpenFile (Path.Combine (photoDir, state.Key + ".jpg"), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                BitmapImage photo = new BitmapImage ();
                photo.SetSource (fs);
                lock (locker) {
                  speakerPhotos[state.Key] = photo;
                }
                // The callback runs while iso is still locked and the file is still open.
                state.Callback (photo);
              }
              // Success skips the broken marking below. Any exception falls through to it, and
              // finally closes the response stream either way.
              return;
            }
          }
          catch {}
          finally { e.Result.Close (); }
        }

        // Failed to get the photo: mark it as broken and return the default picture
        brokenPhotos[state.Key] = true;
        // After this, every LoadPictureAsync call for the key returns the placeholder at once.
        state.Callback (defaultSpeakerPhoto);
      }
    }
  }
}
