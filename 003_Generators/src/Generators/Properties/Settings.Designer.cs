namespace Generators.Properties {

    /// <summary>
    /// User settings: the application version they were saved by, and the main window's place.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string App_Version {
            get { return ((string)(this["App_Version"])); }
            set { this["App_Version"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double MainWindow_Top {
            get { return ((double)(this["MainWindow_Top"])); }
            set { this["MainWindow_Top"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public double MainWindow_Left {
            get { return ((double)(this["MainWindow_Left"])); }
            set { this["MainWindow_Left"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1024")]
        public double MainWindow_Width {
            get { return ((double)(this["MainWindow_Width"])); }
            set { this["MainWindow_Width"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("768")]
        public double MainWindow_Height {
            get { return ((double)(this["MainWindow_Height"])); }
            set { this["MainWindow_Height"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MainWindow_Maximized {
            get { return ((bool)(this["MainWindow_Maximized"])); }
            set { this["MainWindow_Maximized"] = value; }
        }
    }
}
