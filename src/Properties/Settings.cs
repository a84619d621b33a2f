/*
 * Gives typed access to user-scoped settings through ApplicationSettingsBase, and each property
 * reads or writes the entry stored under its own name. A single shared instance, wrapped by
 * Synchronized, is exposed as Default.
 */
using System.Configuration;

namespace StokesUI.Properties
{
    /// <summary>
    /// The user's settings, kept between runs in the user's configuration file once Save is
    /// called.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized returns a wrapper whose members can be used from several threads.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        public string DefaultCOMPort
        {
            get { return (string)this["DefaultCOMPort"]; }
            set { this["DefaultCOMPort"] = value; }
        }

        [UserScopedSetting]
        public string DefaultSaveDirectory
        {
            get { return (string)this["DefaultSaveDirectory"]; }
            set { this["DefaultSaveDirectory"] = value; }
        }

        /// <summary>
        /// In degrees of orientation; the main window doubles it and converts it to radians before
        /// rotating Q and U.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double ReferenceAngle
        {
            get { return (double)this["ReferenceAngle"]; }
            set { this["ReferenceAngle"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ReferenceDirection
        {
            get { return (bool)this["ReferenceDirection"]; }
            set { this["ReferenceDirection"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ReferenceCPLSign
        {
            get { return (bool)this["ReferenceCPLSign"]; }
            set { this["ReferenceCPLSign"] = value; }
        }

        /// <summary>
        /// Copied into the IvP view's HSP when the main window starts.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("2000")]
        public int HighSetPoint
        {
            get { return (int)this["HighSetPoint"]; }
            set { this["HighSetPoint"] = value; }
        }
    }
}
