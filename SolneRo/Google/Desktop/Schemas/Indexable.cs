/*
 * Collects the properties of one document in a dictionary keyed by Google Desktop's property
 * names. On Send it creates an event for the plugin's component and the subclass's schema, copies
 * every collected property into it and sends it. Most properties have setters only; URI and
 * Content can be read back because Send checks both. Setting a property again overwrites the
 * earlier value, so each name goes into the event once.
 */
using System;
using System.Collections.Generic;
using GoogleDesktopAPI;

namespace SolneRo.Google.Desktop.Schemas
{
    /// <summary>
    /// A document for Google Desktop's index: the properties that are set are sent as one event of
    /// the schema, for the plugin's component.
    /// </summary>
    public abstract class Indexable
    {
        public enum ContentTypes
        {
            TextHTML
        }

        public enum ThumbnailFormats
        {
            ImageJpeg
        }

        public enum EventFlags
        {
            None = 0
        }

        /// <summary>
        /// These arrays are indexed by the enum values, so each member's position must match its
        /// MIME string: TextHTML is 0 and gives text/html, ImageJpeg is 0 and gives image/jpeg.
        /// </summary>
        private static readonly string[] contentMimeTypes = { "text/html" };
        private static readonly string[] thumbnailMimeTypes = { "image/jpeg" };

        private Plugin plugin;
        private string schemaName;
        private Dictionary<string, object> properties = new Dictionary<string, object>();

        protected Indexable(Plugin plugin, string schemaName)
        {
            this.plugin = plugin;
            this.schemaName = schemaName;
        }

        public string URI
        {
            get { return (string)GetProperty("uri"); }
            // Setting null stores a null entry, which the getter returns as null, so Send treats
            // it as not set.
            set { properties["uri"] = value; }
        }

        public string Content
        {
            get { return (string)GetProperty("content"); }
            set { properties["content"] = value; }
        }

        public ContentTypes ContentType
        {
            set { properties["format"] = contentMimeTypes[(int)value]; }
        }

        public long NativeSize
        {
            set { properties["native_size"] = value; }
        }

        public DateTime LastModified
        {
            set { properties["last_modified_time"] = value; }
        }

        public string Title
        {
            set { properties["title"] = value; }
        }

        public byte[] Thumbnail
        {
            set { properties["thumbnail"] = value; }
        }

        public ThumbnailFormats ThumbnailFormat
        {
            set { properties["thumbnail_format"] = thumbnailMimeTypes[(int)value]; }
        }

        /// <summary>
        /// Throws PropertyNotSetException, naming the property, when URI or Content is not set.
        /// A COM error of Google Desktop passes up as a COMException.
        /// </summary>
        public void Send(EventFlags flags)
        {
            if (URI == null)
            {
                throw new PropertyNotSetException("URI");
            }
            if (Content == null)
            {
                throw new PropertyNotSetException("Content");
            }
            // Both checks run before the event is created, so a missing URI or Content stops the
            // send before any COM call is made.
            GoogleDesktopEvent desktopEvent = new GoogleDesktopEventFactory().CreateEvent(plugin.ComponentGuid, schemaName);
            foreach (KeyValuePair<string, object> property in properties)
            {
                desktopEvent.AddProperty(property.Key, property.Value);
            }
            desktopEvent.Send((int)flags);
        }

        private object GetProperty(string name)
        {
            // TryGetValue leaves value null when the name is absent, so an unset property reads as
            // null rather than throwing KeyNotFoundException.
            object value;
            properties.TryGetValue(name, out value);
            return value;
        }
    }
}
