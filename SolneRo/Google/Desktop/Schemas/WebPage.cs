using System;

namespace SolneRo.Google.Desktop.Schemas
{
    /// <summary>
    /// A document of Google Desktop's web page schema.
    /// </summary>
    public class WebPage : Indexable
    {
        public WebPage(Plugin plugin)
            : base(plugin, "Google.Desktop.WebPage")
        {
        }
    }
}
