using System.Configuration;

namespace IBU4.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("iOS 4.0")]
        public string Version { get { return (string)this["Version"]; } set { this["Version"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastBackup { get { return (string)this["LastBackup"]; } set { this["LastBackup"] = value; } }

        [UserScopedSetting, DefaultSettingValue("http://files.backup-utility.example/files/elements.xml")]
        public string ElementsUrl { get { return (string)this["ElementsUrl"]; } set { this["ElementsUrl"] = value; } }

        // The item boxes of the settings panel
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb0 { get { return (bool)this["cb0"]; } set { this["cb0"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb1 { get { return (bool)this["cb1"]; } set { this["cb1"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb2 { get { return (bool)this["cb2"]; } set { this["cb2"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb3 { get { return (bool)this["cb3"]; } set { this["cb3"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb4 { get { return (bool)this["cb4"]; } set { this["cb4"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb5 { get { return (bool)this["cb5"]; } set { this["cb5"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb6 { get { return (bool)this["cb6"]; } set { this["cb6"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb7 { get { return (bool)this["cb7"]; } set { this["cb7"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb8 { get { return (bool)this["cb8"]; } set { this["cb8"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb9 { get { return (bool)this["cb9"]; } set { this["cb9"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb10 { get { return (bool)this["cb10"]; } set { this["cb10"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb11 { get { return (bool)this["cb11"]; } set { this["cb11"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb12 { get { return (bool)this["cb12"]; } set { this["cb12"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb13 { get { return (bool)this["cb13"]; } set { this["cb13"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb14 { get { return (bool)this["cb14"]; } set { this["cb14"] = value; } }
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool cb15 { get { return (bool)this["cb15"]; } set { this["cb15"] = value; } }
    }
}
