using System.Collections.Specialized;
using System.Configuration;

namespace DTMServer.Properties
{
    /// <summary>
    /// User settings: Slaves holds one "systemTag,address[,name]" entry per device.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings DefaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return DefaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("<?xml version=\"1.0\" encoding=\"utf-16\"?><ArrayOfString xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" />")]
        public StringCollection Slaves
        {
            get { return (StringCollection)this["Slaves"]; }
            set { this["Slaves"] = value; }
        }

        public override void Save()
        {
            // Slaves is changed in place; Mono saves a setting only once it has been assigned.
            Slaves = Slaves;
            base.Save();
        }
    }
}
