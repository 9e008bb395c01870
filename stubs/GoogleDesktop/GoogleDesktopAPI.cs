// Stand-in for Google Desktop's indexing COM API (registrar, event factory and event), which needs
// Google Desktop on Windows. It keeps its state in LocalApplicationData/GoogleDesktopStandIn: each
// registered component as components/<guid>.txt with its description pairs, and each event sent
// as events/eventNNNNN.txt, one "name=value" line a property, with a byte[] property as a file
// beside it. Its errors are COMExceptions with Google Desktop's HRESULTs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GoogleDesktopAPI
{
    internal static class StandInState
    {
        public const int E_COMPONENT_NOT_REGISTERED = unchecked((int)0x80040002);
        public const int E_COMPONENT_ALREADY_REGISTERED = unchecked((int)0x8004000E);

        public static string Folder(string name)
        {
            string folder = Path.Combine(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GoogleDesktopStandIn"), name);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string ComponentFile(string componentGuid)
        {
            return Path.Combine(Folder("components"), componentGuid + ".txt");
        }

        public static void CheckRegistered(string componentGuid)
        {
            if (!File.Exists(ComponentFile(componentGuid)))
            {
                throw new COMException("Component " + componentGuid + " is not registered.", E_COMPONENT_NOT_REGISTERED);
            }
        }
    }

    public class GoogleDesktopRegistrar
    {
        private string pendingGuid;
        private object[] pendingDescription;

        /// <summary>
        /// componentDescription holds name and value pairs, such as "Title", "Briderex".
        /// </summary>
        public void StartComponentRegistration(string componentGuid, object[] componentDescription)
        {
            if (File.Exists(StandInState.ComponentFile(componentGuid)))
            {
                throw new COMException("Component " + componentGuid + " is already registered.",
                    StandInState.E_COMPONENT_ALREADY_REGISTERED);
            }
            pendingGuid = componentGuid;
            pendingDescription = componentDescription;
        }

        public void FinishComponentRegistration()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i + 1 < pendingDescription.Length; i += 2)
            {
                text.AppendLine(pendingDescription[i] + "=" + pendingDescription[i + 1]);
            }
            File.WriteAllText(StandInState.ComponentFile(pendingGuid), text.ToString());
        }

        public void UnregisterComponent(string componentGuid)
        {
            StandInState.CheckRegistered(componentGuid);
            File.Delete(StandInState.ComponentFile(componentGuid));
        }
    }

    public class GoogleDesktopEventFactory
    {
        public GoogleDesktopEvent CreateEvent(string componentGuid, string schemaName)
        {
            StandInState.CheckRegistered(componentGuid);
            return new GoogleDesktopEvent(componentGuid, schemaName);
        }
    }

    public class GoogleDesktopEvent
    {
        private readonly List<KeyValuePair<string, object>> properties = new List<KeyValuePair<string, object>>();

        internal GoogleDesktopEvent(string componentGuid, string schemaName)
        {
            properties.Add(new KeyValuePair<string, object>("component", componentGuid));
            properties.Add(new KeyValuePair<string, object>("schema", schemaName));
        }

        public void AddProperty(string name, object value)
        {
            properties.Add(new KeyValuePair<string, object>(name, value));
        }

        public void Send(int eventFlags)
        {
            string folder = StandInState.Folder("events");
            string eventName = string.Format("event{0:D5}", Directory.GetFiles(folder, "*.txt").Length + 1);
            StringBuilder text = new StringBuilder();
            text.AppendLine("flags=" + eventFlags);
            foreach (KeyValuePair<string, object> property in properties)
            {
                object value = property.Value;
                if (value is byte[])
                {
                    string fileName = eventName + "." + property.Key;
                    File.WriteAllBytes(Path.Combine(folder, fileName), (byte[])value);
                    value = fileName;
                }
                text.AppendLine(property.Key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            File.WriteAllText(Path.Combine(folder, eventName + ".txt"), text.ToString());
        }
    }
}
