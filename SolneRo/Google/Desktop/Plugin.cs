/*
 * Identifies a Google Desktop component by GUID, name and description, and registers or
 * unregisters it through GoogleDesktopRegistrar. Registration is a start and finish exchange whose
 * COM failures become a false result. Unregistering instead rethrows a COM failure as
 * GoogleDesktopException, so the caller can read its error code. Indexable reads ComponentGuid to
 * address its events to this component.
 */
using System;
using System.Runtime.InteropServices;
using GoogleDesktopAPI;

namespace SolneRo.Google.Desktop
{
    /// <summary>
    /// A component of Google Desktop, known to it by its GUID, under which documents are indexed.
    /// </summary>
    public class Plugin
    {
        private string name;
        private string description;
        private string componentGuid;

        public Plugin(string name, string description, string componentGuid)
        {
            this.name = name;
            this.description = description;
            this.componentGuid = componentGuid;
        }

        public string ComponentGuid
        {
            get { return componentGuid; }
        }

        /// <summary>
        /// Returns false when Google Desktop refuses the registration.
        /// </summary>
        public bool Register()
        {
            try
            {
                GoogleDesktopRegistrar registrar = new GoogleDesktopRegistrar();
                // The description is passed as alternating name and value entries, here a Title
                // pair and a Description pair.
                registrar.StartComponentRegistration(componentGuid,
                    new object[] { "Title", name, "Description", description });
                registrar.FinishComponentRegistration();
                return true;
            }
            catch (COMException)
            {
                // Any COM failure, an already registered GUID among them, yields false and its
                // error code is dropped.
                return false;
            }
        }

        public void Unregister()
        {
            try
            {
                new GoogleDesktopRegistrar().UnregisterComponent(componentGuid);
            }
            catch (COMException e)
            {
                throw new GoogleDesktopException(e);
            }
        }
    }
}
