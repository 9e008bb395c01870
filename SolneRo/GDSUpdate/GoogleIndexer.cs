/*
 * Sends file entries to Google Desktop Search as web-page documents through one shared plugin
 * object. The plugin is built from resource strings and a fixed component GUID, first in the
 * static constructor and again lazily if the field is ever null. IndexFile turns a FileDetails
 * into a document with an encoded URI, an HTML summary, size, date, title and optional thumbnail.
 * It keeps retrying while the indexing service is unavailable or paused. Register and Unregister
 * pass straight through to the plugin.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web;
using SolneRo.GDSUtilities;
using GD = SolneRo.Google.Desktop;
using SolneRo.GDSUpdate.Properties;

namespace SolneRo.GDSUpdate {
    public static class GoogleIndexer {

        private static GD.Plugin briderexPlugin = null;
        private static string pluginName;
        private static string pluginDescription;
        private static string componentGuid = "{63DD35FD-5358-43f2-9B63-A4AD43F8B3C2}";
        
        static GoogleIndexer() {
            pluginName = Properties.Resources.PluginNameForGDS;
            pluginDescription = Properties.Resources.PluginDescriptionForGDS;
            if(briderexPlugin == null) {
                briderexPlugin = new GD.Plugin(
                    pluginName,
                    pluginDescription,
                    componentGuid);
            }
        }

        /// <summary>
        /// Reassigns the name and description from resources on every access, but they take effect
        /// only when a new plugin is built.
        /// </summary>
        private static GD.Plugin BriderexPlugin {
            get {
                pluginName = Properties.Resources.PluginNameForGDS;
                pluginDescription = Properties.Resources.PluginDescriptionForGDS;
                if(briderexPlugin == null) {
                    briderexPlugin = new GD.Plugin(
                        pluginName,
                        pluginDescription,
                        componentGuid);
                }
                return briderexPlugin;
            }
        }

        /// <summary>
        /// Retries until Send succeeds, with no cap on attempts: end-of-stream waits 500 ms, a
        /// paused indexer waits 15 s, and any other COM error is rethrown. Exceptions of other
        /// types, such as a failure to parse the size or date, propagate on the first attempt.
        /// </summary>
        public static void IndexFile(FileDetails fileDetails) {
            
            bool done = false;
            while (!done) {
                try {
                    GD.Schemas.WebPage newDocument = new GD.Schemas.WebPage(BriderexPlugin);
                    string urlEncodedFilename = HttpUtility.UrlEncode(fileDetails.Name);
                    newDocument.URI =
                        fileDetails.Protocol + "://d/" + urlEncodedFilename +
                        "?" + fileDetails.MetaInfoQuery;
                    newDocument.Content =
                        "<font face=\"Arial\" size=\"smaller\">" +
                        "<b>" + Properties.Resources.PluginIndexLeadMessage + "</b><br><br>" +
                        fileDetails.MetaInfoContent + Environment.NewLine +
                        "<b>File Name:</b> " + HttpUtility.UrlDecode(urlEncodedFilename) +
                        "</font>";
                    newDocument.ContentType = GD.Schemas.Indexable.ContentTypes.TextHTML;
                    newDocument.NativeSize = Convert.ToInt64(fileDetails.Size);
                    // DateTime.Parse uses the current culture, so DateModified must be in a form
                    // that culture accepts.
                    newDocument.LastModified = DateTime.Parse(fileDetails.DateModified);
                    newDocument.Title = fileDetails.Name;

                    if(fileDetails.ThumbnailToBeIncluded) {
                        newDocument.Thumbnail = fileDetails.GetThumbnail();
                        newDocument.ThumbnailFormat = fileDetails.GetThumbnailFormat();
                    }
                
                    newDocument.Send(GD.Schemas.Indexable.EventFlags.None);
                    done = true;
                } catch (EndOfStreamException) {        // Indexing service not up
    				Thread.Sleep(500);
                    continue;
                } catch(COMException e) {
                    // Wrapping the COMException exposes its error as GoogleErrorCode, so it can be
                    // compared with the paused code.
                    GD.GoogleDesktopException googleException = new GD.GoogleDesktopException(e);
                    if(googleException.GoogleErrorCode ==
                            GD.GoogleDesktopException.GoogleErrorCodes.S_INDEXING_PAUSED) {
                        Thread.Sleep(15000);
                    } else {
                        throw e;
                    }
                }
            }
        }

        public static bool Register() {
            return BriderexPlugin.Register();
        }

        public static void Unregister() {
            BriderexPlugin.Unregister();
        }

    }
}
