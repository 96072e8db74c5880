/*
 * Holds named string settings read from one XML file per instance. The constructor only stores the
 * path. InitializeConfigManager must run before GetValue finds anything, and FinishConfigManager
 * drops the table again, after which every lookup gives null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace CPDev.SADlg
{
    /// <summary>Settings read from an XML file: &lt;CONFIG&gt;&lt;ITEM name="…" value="…"/&gt;&lt;/CONFIG&gt;</summary>
    public class ConfigManager
    {
        // Read-only settings beside the executable
        public static ConfigManager ROM = new ConfigManager(Path.Combine(AppContext.BaseDirectory, "STComp05.rom.xml"));
        // Settings of the user
        public static ConfigManager DefaultUsr = new ConfigManager(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CPDev", "STComp05.usr.xml"));

        private String FileName;
        private Dictionary<String, String> Items;

        public ConfigManager(String FileName)
        {
            this.FileName = FileName;
        }

        public void InitializeConfigManager()
        {
            Items = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            // A missing file leaves an empty table instead of failing, but a file that exists and
            // does not parse makes Load throw out of this method.
            if (!File.Exists(FileName))
                return;
            XmlDocument doc = new XmlDocument();
            doc.Load(FileName);
            // A name that occurs twice, even in another letter case, keeps the value of its last
            // ITEM.
            foreach (XmlElement it in doc.SelectNodes("/CONFIG/ITEM"))
                Items[it.GetAttribute("name")] = it.GetAttribute("value");
        }

        public void FinishConfigManager()
        {
            Items = null;
        }

        // The value of a setting, null when it is not set
        public String GetValue(String Name)
        {
            String Value = null;
            if (Items != null)
                Items.TryGetValue(Name, out Value);
            return Value;
        }
    }
}
