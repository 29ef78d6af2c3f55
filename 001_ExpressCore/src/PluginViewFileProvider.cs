/*
 * Serves plugin views to ASP.NET Core through IFileProvider, reading each view's text from
 * PluginView.LoadView instead of from disk. GetFileInfo builds a PluginViewFileInfo, which loads
 * the view in its constructor and UTF-8 encodes its content. It then stamps the view's
 * LastRequested time and saves it. Watch hands out a PluginViewChangeToken that reloads the view
 * on every HasChanged poll. The token reports a change when LastModified is later than that stamp.
 * Directory listings are never offered, and change callbacks are never pushed.
 */
using Express_Core.Models;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System;
using System.IO;
using System.Text;

namespace Express_Core
{
    public class PluginViewFileProvider : IFileProvider
    {
        /// <summary>
        /// Always reports no directory; only single files are resolved.
        /// </summary>
        public IDirectoryContents GetDirectoryContents(string subpath)
        {
            return new NotFoundDirectoryContents();
        }

        public IFileInfo GetFileInfo(string subpath)
        {
            var fileInfo = new PluginViewFileInfo(subpath);

            // A missing view or a failed load leaves Exists false, so the framework receives the
            // standard not-found object instead.
            if (!fileInfo.Exists)
            {
                return new NotFoundFileInfo(subpath);
            }

            return fileInfo;
        }

        /// <summary>
        /// The filter is passed on unchanged and later used by the token as the view path for
        /// LoadView.
        /// </summary>
        public IChangeToken Watch(string filter)
        {
            return new PluginViewChangeToken(filter);
        }
    }

    public class PluginViewFileInfo : IFileInfo
    {
        private string _viewPath;
        private byte[] _viewContent;
        private DateTimeOffset _lastModified;
        private bool _exists;

        /// <summary>
        /// The view is loaded once here, so this object reflects the view as it was when it was
        /// built.
        /// </summary>
        public PluginViewFileInfo(string viewPath)
        {
            _viewPath = viewPath;
            GetView(viewPath);
        }

        public bool Exists
        {
            get { return _exists; }
        }

        public bool IsDirectory
        {
            get { return false; }
        }

        public DateTimeOffset LastModified
        {
            get { return _lastModified; }
        }

        /// <summary>
        /// Equals the byte count of the encoded content. _viewContent is set only when the view
        /// exists, so this and CreateReadStream depend on Exists being true.
        /// </summary>
        public long Length
        {
            get
            {
                long length;
                using (var stream = new MemoryStream(_viewContent))
                {
                    length = stream.Length;
                }
                return length;
            }
        }

        public string Name
        {
            get { return Path.GetFileName(_viewPath); }
        }

        /// <summary>
        /// Null tells the framework that no file on disk backs this entry.
        /// </summary>
        public string PhysicalPath
        {
            get { return null; }
        }        

        /// <summary>
        /// Each call wraps the same byte array in a new stream, so the content can be read more
        /// than once.
        /// </summary>
        public Stream CreateReadStream()
        {
            return new MemoryStream(_viewContent);
        }

        /// <summary>
        /// Stamping LastRequested and saving is what lets PluginViewChangeToken tell a later edit
        /// apart from the copy already served.
        /// </summary>
        private void GetView(string viewPath)
        {
            try
            {
                var v = PluginView.LoadView(viewPath);
                _exists = v != null;
                if (_exists)
                {
                    _viewContent = Encoding.UTF8.GetBytes(v.Content);
                    _lastModified = v.LastModified;
                    v.LastRequested = DateTime.UtcNow;
                    v.Save();
                }

            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; if LoadView itself threw, _exists stays
                // false.
                ex.Log("PluginViewFileInfo.GetView failed | View: " + viewPath);
            }
        }
    }

    public class PluginViewChangeToken : IChangeToken
    {
        private string _viewPath;

        public PluginViewChangeToken(string viewPath)
        {
            _viewPath = viewPath;
        }

        /// <summary>
        /// False means the framework polls HasChanged rather than waiting for a callback.
        /// </summary>
        public bool ActiveChangeCallbacks
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Reloads the view on every check. A view served at 10:00 and edited at 10:05 gives true.
        /// A view never served (LastRequested still DateTime.MinValue), a missing view or a load
        /// error gives false.
        /// </summary>
        public bool HasChanged
        {
            get
            {
                try
                {
                    var v = PluginView.LoadView(_viewPath);
                    if (v != null && v.LastRequested > DateTime.MinValue)
                    {
                        return v.LastModified > v.LastRequested;
                    }

                    return false;
                }
                catch (Exception)
                {
                    return false;
                }

            }
        }

        /// <summary>
        /// No callbacks are ever raised, so a shared no-op disposable is returned.
        /// </summary>
        public IDisposable RegisterChangeCallback(Action<object> callback, object state)
        {
            return EmptyDisposable.Instance;
        }
    }

    internal class EmptyDisposable : IDisposable
    {
        public static EmptyDisposable Instance { get; } = new EmptyDisposable();
        private EmptyDisposable()
        {
        }
        public void Dispose()
        {
        }
    }
}
